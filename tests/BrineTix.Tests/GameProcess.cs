using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrineTix.Tests
{
    /// <summary>
    /// Runs the game as a player starts it (BrineTix/Start.cs on the engine stand-in's player), in its own data
    /// folder, with typed commands on its standard input; returns what it printed.
    /// </summary>
    public sealed class GameProcess : IDisposable
    {
        public readonly string DataPath = Directory.CreateTempSubdirectory("brinetix-").FullName;
        public string Log { get; private set; } = "";

        /// <summary>Points the game at a server the way its development build keeps the address.</summary>
        public GameProcess PointAt(string url)
        {
            File.WriteAllText(Path.Combine(DataPath, "PlayerPrefs.json"), "{\"ints\":{},\"strings\":{\"accounts.endpoint\":\"" + url + "\"}}");
            return this;
        }

        public string Play(string commands, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BrineTix.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            using var game = Process.Start(info);
            var log = new StringBuilder();
            game.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            game.BeginErrorReadLine();
            var output = game.StandardOutput.ReadToEndAsync();
            game.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
            game.StandardInput.Close();
            if (!game.WaitForExit(180000)) { game.Kill(true); throw new TimeoutException("the game did not quit:\n" + log); }
            game.WaitForExit();
            lock (log) Log = log.ToString();
            return output.Result;
        }

        /// <summary>The screens printed by the `screen` commands, in order.</summary>
        public static string[] Screens(string output) => output.Split("\n---\n");

        public void Dispose()
        {
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
