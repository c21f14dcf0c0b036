// Stand-in for the game's server (the real one can't be had): the content host's files from the folder Program.Content.
// Skeleton left by the HTTP developer (issue 14) for the content developer (issue 16) to fill.
using Microsoft.AspNetCore.Builder;

namespace BrineTix.Server
{
    static partial class ContentHost
    {
        public static void Map(WebApplication app) { }
    }
}
