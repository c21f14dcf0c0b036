// Stand-in for the game's server (the real one can't be had): an ASP.NET Core minimal API answering the paths and
// sockets the client calls, with the game's own rules (BrineTix.Core) on the rule documents in 001_BrineTix/Resources.
// State is in memory. Start: dotnet GameServer.dll [settings]
//   --urls URL            where it listens (default http://127.0.0.1:8788, the client's development address)
//   --content PATH        the content host's folder (default: Content beside this binary)
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace BrineTix.Server
{
    static class Program
    {
        /// <summary>The content host's folder (--content).</summary>
        public static string Content = Path.Combine(AppContext.BaseDirectory, "Content");

        static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            Content = builder.Configuration["content"] ?? Content;
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) app.Urls.Add("http://127.0.0.1:8788");
            app.UseWebSockets();
            Http.Map(app);
            Sockets.Map(app);
            ContentHost.Map(app);
            app.Run();
        }
    }
}
