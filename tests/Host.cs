using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>
    /// Runs the console host in its own process, as a player would: a script of commands on its
    /// input, a fresh UserData folder, and its whole output to read back.
    /// </summary>
    public sealed class Host
    {
        public string UserData { get; }
        public string Output { get; private set; } = "";

        public Host(string userData = null)
        {
            UserData = userData ?? Path.Combine(Path.GetTempPath(), "ch-test-" + Guid.NewGuid().ToString("N"));
        }

        public string Layouts => Path.Combine(UserData, "CustomHolsters", "Layouts");

        /// <summary>Runs the script (one command a line) and returns the output.</summary>
        public string Run(string script, params string[] args)
        {
            using var p = Start(args);
            p.StandardInput.Write(script.Replace("\r", ""));
            p.StandardInput.Close();
            Output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "host did not end");
            return Output;
        }

        /// <summary>Starts the host on this UserData folder, its input and output redirected.</summary>
        public Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "CustomHolsters.Host.dll"), "--userdata", UserData }) psi.ArgumentList.Add(a);
            foreach (var a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        /// <summary>The output after the echo of the last command that starts with this text.</summary>
        public string After(string command)
        {
            int i = Output.LastIndexOf("> " + command, StringComparison.Ordinal);
            Assert.True(i >= 0, "no command " + command + " in:\n" + Output);
            return Output.Substring(i);
        }

        /// <summary>What the nth run (1-based; -1 the last) of this exact command printed.</summary>
        public string Reply(string command, int nth = -1)
        {
            var replies = Output.Split("\n> ").Skip(1).Where(r => r.Split('\n')[0] == command).ToList();
            Assert.True(replies.Count >= Math.Abs(nth), "no run " + nth + " of " + command + " in:\n" + Output);
            return replies[nth > 0 ? nth - 1 : replies.Count + nth];
        }

        public string Layout(string name) => File.ReadAllText(Path.Combine(Layouts, name + ".json"));

        /// <summary>A holster's world position from the last `holsters` listing.</summary>
        public float[] Position(string id)
        {
            var m = Regex.Matches(Output, "^" + Regex.Escape(id) + " \"[^\"]*\" at \\(([-\\d.]+), ([-\\d.]+), ([-\\d.]+)\\)", RegexOptions.Multiline).LastOrDefault();
            Assert.True(m != null, "holster " + id + " not listed in:\n" + Output);
            return new[] { float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) };
        }
    }
}
