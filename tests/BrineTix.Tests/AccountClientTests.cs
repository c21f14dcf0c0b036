using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrineTix.Core;
using UnityEngine;
using Xunit;

namespace BrineTix.Tests
{
    /// <summary>
    /// AccountClient's rules, on a component added as GameApp adds it; the sign-in replies through the game itself,
    /// since coroutines waiting on a request only advance in the engine stand-in's player loop.
    /// </summary>
    [Collection("game statics")]
    public sealed class AccountClientTests
    {
        /// <summary>The engine stand-in keeps preferences and credentials under this folder; set before it reads it.</summary>
        [ModuleInitializer]
        internal static void KeepDataAside() =>
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Directory.CreateTempSubdirectory("brinetix-tests-").FullName);

        static AccountClient NewClient() => new GameObject("GameApp").AddComponent<AccountClient>();

        static IEnumerable<string> StoredSecrets(string data) =>
            Directory.GetFiles(Path.Combine(data, "accounts"), "*.json")
                .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
                .Select(e => e.TryGetProperty("guestSecret", out var s) ? s.GetString() : "")
                .Where(s => !string.IsNullOrEmpty(s));

        /// <summary>A development build takes a plain address, less its trailing slash; userinfo, query, fragment
        /// and other schemes are refused and leave the endpoint as it was; "" is offline.</summary>
        [Fact]
        public void EndpointTakesOnlyAPlainAddress()
        {
            var account = NewClient();
            Assert.True(account.SetEndpoint("http://127.0.0.1:8788/"));
            Assert.Equal("http://127.0.0.1:8788", account.Endpoint);
            foreach (var refused in new[] { "http://user:secret@127.0.0.1:8788", "http://127.0.0.1:8788/?server=1", "http://127.0.0.1:8788/#top", "ftp://127.0.0.1:8788" })
            {
                Assert.False(account.SetEndpoint(refused), refused);
                Assert.Equal("http://127.0.0.1:8788", account.Endpoint);
            }
            Assert.True(account.SetEndpoint(""));
            Assert.Equal("", account.Endpoint);
        }

        /// <summary>Offline, a guest still gets a secret of 32 random bytes in hex, kept in the credential store
        /// where the next client on that endpoint finds it.</summary>
        [Fact]
        public void OfflineGuestKeepsAHexSecret()
        {
            var account = NewClient();
            Assert.True(account.SetEndpoint(""));
            string refusal = "no answer";
            Assert.True(account.SignInGuest("Tester", error => refusal = error));
            Assert.Null(refusal);
            Assert.Matches("^[0-9A-F]{64}$", StoredSecrets(Application.persistentDataPath).Single());
            var next = NewClient();
            next.SetEndpoint("");
            Assert.True(next.KeptGuestKey);
        }

        /// <summary>
        /// A 409 reaches the guest form and drops the fresh secret, so the next try sends a new one; a 401 shows
        /// its error and marks the client as needing a sign-in, so a third try sends nothing.
        /// </summary>
        [Fact]
        public void RefusedGuestShowsTheErrorAndKeepsNoNewIdentity()
        {
            var (screens, sent, _) = PlayGuest("click submitGuest; until Name taken; screen; click submitGuest; until Key refused; screen; click submitGuest; wait 2",
                (409, "{\"error\":\"Name taken in the test\"}"), (401, "{\"error\":\"Key refused in the test\"}"));
            Assert.Equal(new[] { "Name taken in the test", "Key refused in the test" },
                screens.Take(2).Select(s => Regex.Match(s, "Label #guestError \"([^\"]*)\"").Groups[1].Value));
            Assert.Equal(2, sent.Count);
            Assert.NotEqual(sent[0], sent[1]);
        }

        /// <summary>A server failure is not the player's fault: the secret sent is kept in the store for a later try.</summary>
        [Fact]
        public void ServerFailureKeepsTheGuestSecret()
        {
            var (_, sent, stored) = PlayGuest("click submitGuest; until Tutorial skip", (503, "{}"));
            Assert.Equal(Assert.Single(sent), Assert.Single(stored));
        }

        /// <summary>
        /// Runs the game (its first start: language, privacy, guest form with a nickname, then <paramref name="commands"/>)
        /// against a server on a free loopback port that answers the guest sign-ins with <paramref name="replies"/> in
        /// turn, the last one repeated. Returns the screens printed, the guest secrets sent and the secrets then stored.
        /// </summary>
        static (string[] screens, List<string> sent, string[] stored) PlayGuest(string commands, params (int status, string body)[] replies)
        {
            BalanceAssetLibrary.Reload();
            var health = JsonSerializer.Serialize(new { status = "ok", apiVersion = 1, rulesKey = BalanceAssetLibrary.BuiltIn.rulesKey, balanceVersion = Balance.Version });
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var sent = new List<string>();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await server.GetContextAsync(); } catch { return; }
                    var path = context.Request.Url.AbsolutePath;
                    (int status, string body) reply = (404, "{}");
                    if (path == "/health") reply = (200, health);
                    else if (path == "/api/auth/guest")
                    {
                        using var reader = new StreamReader(context.Request.InputStream);
                        lock (sent)
                        {
                            sent.Add(JsonDocument.Parse(reader.ReadToEnd()).RootElement.GetProperty("guestSecret").GetString());
                            reply = replies[Math.Min(sent.Count, replies.Length) - 1];
                        }
                    }
                    context.Response.StatusCode = reply.status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.body));
                    context.Response.Close();
                }
            });
            using var game = new GameProcess().PointAt($"http://127.0.0.1:{port}");
            var output = game.Play("click confirmLanguage; click consentPrivacy; click consentContinue; "
                + "click chooseGuest; type guestNickname Tester; " + commands);
            server.Stop();
            Assert.DoesNotContain("no such element", output);
            lock (sent) return (GameProcess.Screens(output), sent.ToList(), StoredSecrets(game.DataPath).ToArray());
        }
    }
}
