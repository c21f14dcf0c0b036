using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BrineTix.Tests
{
    /// <summary>
    /// Runs the server stand-in (stubs/GameServer) as its start command does, on a free loopback port, with the
    /// settings given; keeps what it prints (email codes) and calls its paths as a second player's client would.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        readonly Process server;
        readonly List<string> lines = new List<string>();
        static readonly HttpClient Client = new HttpClient();
        public readonly string Url;

        public ServerProcess(params string[] settings)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            info.ArgumentList.Add("--urls");
            info.ArgumentList.Add(Url);
            foreach (var s in settings) info.ArgumentList.Add(s);
            server = Process.Start(info);
            server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            server.ErrorDataReceived += (_, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            for (var tries = 0; ; tries++)
            {
                try { if (Client.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) when (tries < 120 && !server.HasExited) { }
                if (tries >= 120 || server.HasExited) throw new InvalidOperationException("the server did not start:\n" + string.Join("\n", Lines));
                Thread.Sleep(500);
            }
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>The last code the server "mailed" to this address.</summary>
        public string EmailCode(string address) =>
            Lines.Last(l => l.StartsWith("email code for " + address + ": ", StringComparison.Ordinal)).Split(": ")[1];

        /// <summary>A path of the server with the token's account: GET without a body, POST with one; the reply's JSON.</summary>
        public JsonElement Call(string path, string token, object body = null)
        {
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Url + path);
            if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var text = Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            return JsonDocument.Parse(text).RootElement.Clone();
        }

        /// <summary>A new guest account made over HTTP, as another player's client signs in; its token.</summary>
        public string Guest(string nickname) =>
            Call("/api/auth/guest", null, new { nickname, guestSecret = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray()) })
                .GetProperty("token").GetString();

        public void Dispose()
        {
            try { server.Kill(true); server.WaitForExit(); } catch (InvalidOperationException) { }
            server.Dispose();
        }
    }
}
