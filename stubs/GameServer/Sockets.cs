// Stand-in for the game's server (the real one can't be had): the match socket "/" and the notify socket "/notify".
// Skeleton left by the HTTP developer (issue 14) for the sockets developer (issue 15) to fill.
using Microsoft.AspNetCore.Builder;

namespace BrineTix.Server
{
    static partial class Sockets
    {
        public static void Map(WebApplication app) { }
    }
}
