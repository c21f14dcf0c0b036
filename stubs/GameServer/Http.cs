// Stand-in for the game's server (the real one can't be had): the HTTP paths the client calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrineTix.Server
{
    static partial class Http
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/health", () => Results.Content(UnityEngine.JsonUtility.ToJson(new AccountReply { status = "ok", apiVersion = 1 }), "application/json"));
        }
    }
}
