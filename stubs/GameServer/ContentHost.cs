// Stand-in for the game's server (the real one can't be had): the content host. It serves the files of the folder
// Program.Content at the paths the client builds from its content base URL (ContentLocation.BaseUrl, which is this
// server's address): catalog_N.hash and catalog_N.bin, the bundles the catalog names, and the PC builds
// (pc/<channel>/latest.json, pc/versions/<version>/manifest.json, pc/files/<sha256>, pc/chunks/<sha256>). A Range
// header gets 206 with Content-Range (416 past the end), as the client's downloader resumes .part files in chunks.
// Any path the other routes answer wins over this one.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BrineTix.Server
{
    static partial class ContentHost
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/{**path}", (string path) =>
            {
                var root = Path.GetFullPath(Program.Content);
                var file = Path.GetFullPath(Path.Combine(root, path ?? ""));
                if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                    return Results.NotFound();
                var type = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json"
                    : file.EndsWith(".hash", StringComparison.OrdinalIgnoreCase) ? "text/plain" : "application/octet-stream";
                return Results.File(file, type, enableRangeProcessing: true);
            }).WithOrder(int.MaxValue);
        }
    }
}
