/*
 * Drives the mod with scripted commands through a Host and checks the printed output, the layout
 * JSON files and the preferences file for saving, name collisions, loading, the default layout,
 * delete fallbacks, the folder link, auto-save timing and the sanitizing of a hand-written layout.
 * A script is newline-separated commands: a bare number picks a menu entry, "n = v" sets one,
 * "wait s" lets time pass and "back" leaves a page. Live keeps one host process running so files
 * can be read between batches. It relies on the host answering the unknown command "sync" with a
 * marker line once every earlier command has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using CustomHolsters.Layouts;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>The Layouts page, auto-save, and the layout rules under it.</summary>
    public class LayoutTests
    {
        // From the main page: Layouts is 8; on it 3 is the name, 4 Save, 5 Save As New, 6 New Vanilla,
        // 7 Load Layout..., 8 Use As Default, 12 Auto-Save Edits, 13 Delete, 14 Open Layouts Folder.
        private const string Move = "wait 1\n3\n9 = 5\nback\n";

        [Fact]
        public void SaveSaveAsNewAndNewVanillaLayout()
        {
            var host = new Host();
            // Auto-Save off, so only Save writes the edit; "Spy." is sanitized to the taken "Spy".
            host.Run("wait 1\n8\n12\nback\n3\n9 = 5\nback\n8\n4\n3 = Spy\n5\n3 = Spy.\n5\n3 = Spy\n6\nholsters\n");
            Assert.Contains("\"Moved\": true", host.Layout("Default"));
            Assert.Contains("[Popup] Saved as 'Spy'", host.Output);
            Assert.Contains("\"Moved\": true", host.Layout("Spy"));
            Assert.Contains("[Popup] Saved as 'Spy 2'", host.Output);
            Assert.Contains("[Popup] Created 'Spy 3'", host.Output);
            Assert.Contains("1. Active: Spy 3", host.After("6"));
            Assert.Contains("\"Holsters\": {}", host.Layout("Spy 3"));
            // New Vanilla starts from vanilla placements, so Left Hip is back at -0.17 even though
            // the moved layout was saved under two names.
            Assert.Equal(new[] { -0.17f, 0.95f, 0.02f }, host.Position("LeftHip"));
        }

        [Fact]
        public void LoadLayoutSwitchesAndUseAsDefaultSticks()
        {
            var host = new Host();
            // After the move, a vanilla "Other" is created and becomes active, then Load Layout
            // opens, whose list starts with Default before Other.
            host.Run(Move + "8\n3 = Other\n6\n7\n1\nholsters\n2\nback\n8\n");
            Assert.StartsWith("> 7\n== Load Layout... ==\n1. Default\n2. Other\n", host.After("7"));
            Assert.Contains("[Popup] Loaded 'Default'", host.Output);
            // Left Hip at 0.05 after loading Default shows that the Move edit had already been
            // written into Default before the switch to Other.
            Assert.Equal(new[] { 0.05f, 0.95f, 0.02f }, host.Position("LeftHip"));
            Assert.Contains("[Popup] 'Other' is now the default", host.Output);
            Assert.Contains("1. Active: Other (default)", host.After("8"));
            // Use As Default is kept in MelonPreferences.cfg, so it outlasts the session.
            Assert.Contains("DefaultLayout = \"Other\"", File.ReadAllText(Path.Combine(host.UserData, "MelonPreferences.cfg")));
        }

        [Fact]
        public void DeleteFallsBackToDefaultThenFirstLeftThenANewDefault()
        {
            var host = new Host();
            host.Run("wait 1\n8\n3 = B\n6\n3 = A\n6\n13\nno\n13\nyes\n13\nyes\n13\nyes\n");
            var output = host.Output.Replace("\r", "");
            // A kept after "no"; deleting A loads the default; deleting the default loads the first
            // left (A is gone, so B) and makes it the default; deleting B leaves a new "Default".
            Assert.StartsWith("> no\n== Layouts ==\n1. Active: A\n", host.After("no"));
            Assert.Contains("[Popup] Deleted 'A'\n== Layouts ==\n1. Active: Default (default)", output);
            Assert.Contains("[Popup] Deleted 'Default'\n== Layouts ==\n1. Active: B (default)", output);
            Assert.Contains("[Popup] Deleted 'B'\n== Layouts ==\n1. Active: Default (default)", output);
            // Only the file names are compared, so the test does not depend on where the layouts
            // folder lives.
            Assert.Equal(new[] { "Default.json" }, Array.ConvertAll(Directory.GetFiles(host.Layouts), Path.GetFileName));
        }

        [Fact]
        public void DeleteTakesTheLayoutTheDialogNamedWhenAnAvatarSwitchChangedTheCurrent()
        {
            var host = new Host();
            // The delete dialog opens for A, then an avatar switch and a second of waiting pass
            // before "yes", and A is still the one removed.
            host.Run("wait 1\n8\n3 = A\n6\n13\navatar Other 1.76\nwait 1\nyes\n");
            Assert.Contains("[Popup] Deleted 'A'\n== Layouts ==\n1. Active: Default (default)", host.Output.Replace("\r", ""));
            Assert.Equal(new[] { "Default.json" }, Array.ConvertAll(Directory.GetFiles(host.Layouts), Path.GetFileName));
        }

        [Fact]
        public void OpenLayoutsFolderPrintsTheFileAddress()
        {
            var host = new Host();
            host.Run("8\n14\n");
            Assert.Contains("[OpenURL] file:///" + host.Layouts.Replace('\\', '/'), host.Output);
        }

        [Fact]
        public void AutoSaveWritesOneAndAHalfSecondsAfterTheLastEditAndOnLevel()
        {
            using var live = new Live();
            // Each edit pushes the write to 1.5 s after itself.
            live.Send(Move + "3\n9 = 10\nwait 1\n9 = 20\nwait 1.4");
            Assert.DoesNotContain("\"Moved\"", live.Host.Layout("Default"));
            // 1.4 + 0.2 = 1.6 s after the last edit passes the 1.5 s mark, so x 0.2 is on disk.
            live.Send("wait 0.2");
            Assert.Contains("\"x\": 0.2", live.Host.Layout("Default"));
            // No wait follows the edit here, so only the level load can have written x 0.3.
            live.Send("9 = 30\nlevel");
            Assert.Contains("\"x\": 0.3", live.Host.Layout("Default"));
            // With Auto-Save off, only Save writes.
            live.Send("wait 1\nback\n8\n12\nback\n3\n9 = 40\nwait 3");
            Assert.Contains("\"x\": 0.3", live.Host.Layout("Default"));
            live.Send("back\n8\n4");
            Assert.Contains("\"x\": 0.4", live.Host.Layout("Default"));
        }

        [Fact]
        public void PendingEditIsWrittenOnQuit()
        {
            var host = new Host();
            // Quit comes right after the edit, with no time for the timer, so the write can only
            // have come from quitting.
            host.Run(Move + "quit\n");
            Assert.Contains("\"Moved\": true", host.Layout("Default"));
        }

        [Fact]
        public void SanitizeNameReplacesForbiddenCharactersTrimsAndCuts()
        {
            // Spaces and dots at both ends are trimmed and "/" becomes "_".
            Assert.Equal("a_b", LayoutManager.SanitizeName(" .a/b. "));
            // A name that is empty after trimming falls back to "Layout", whether it was blanks or
            // only dots.
            Assert.Equal("Layout", LayoutManager.SanitizeName("  "));
            Assert.Equal("Layout", LayoutManager.SanitizeName(" ... "));
            // A 60-character name is cut to 48.
            Assert.Equal(new string('x', 48), LayoutManager.SanitizeName(new string('x', 60)));
        }

        [Fact]
        public void ALayoutFileWithBadValuesLoadsSanitized()
        {
            var host = new Host();
            Directory.CreateDirectory(host.Layouts);
            // Every value here is out of range or malformed: negative global radius, unknown
            // anchor number, oversized grab radius, a label with quotes and tabs, a blank label, a
            // null extra, and an extra with a padded kind and a blank name.
            File.WriteAllText(Path.Combine(host.Layouts, "Default.json"), "{ \"GlobalGrabRadius\": -2, \"Holsters\": { \"LeftHip\": { \"Moved\": true, \"Anchor\": 99,"
                + " \"GrabRadius\": 9, \"Label\": \" \\\"My\\\"\\t\\tGun \", \"Fit\": { \"W\": 0 } }, \"RightHip\": { \"Label\": \" \\t \" } },"
                + " \"Extras\": { \"Added1\": null, \"Added2\": { \"Kind\": \" Rifle \", \"Name\": \" \" } } }");
            // The file is loaded on entering the level, then Save (8, 4) writes back the sanitized
            // form for inspection.
            host.Run("wait 1\nholsters\n8\n4\n");
            var json = host.Layout("Default");
            // -2 becomes 1. Anchor 99 becomes Hips, radius 9 is held at 5, and the label loses its
            // quotes and collapses to "My Gun". RightHip, which held only a blank label, is
            // dropped, and so is the null Added1.
            Assert.Contains("\"GlobalGrabRadius\": 1,", json);
            Assert.Contains("\"Anchor\": \"Hips\"", json);
            Assert.Contains("\"GrabRadius\": 5", json);
            Assert.Contains("\"Label\": \"My Gun\"", json);
            Assert.DoesNotContain("RightHip", json);
            Assert.DoesNotContain("Added1", json);
            Assert.Contains("\"Kind\": \"LongGun\",\n      \"Name\": \"Gun Holster\"", json.Replace("\r", ""));
            Assert.Contains("Added2 \"Gun Holster\"", host.Output);

            // Sanitize also works on an object built in code: a NaN radius becomes 1, and null
            // Holsters and Extras are replaced with empty collections.
            var layout = new HolsterLayout { GlobalGrabRadius = float.NaN, Holsters = null, Extras = null };
            layout.Sanitize();
            Assert.Equal(1f, layout.GlobalGrabRadius);
            Assert.NotNull(layout.Holsters);
            Assert.NotNull(layout.Extras);
        }

        /// <summary>The host kept running, so a layout file can be read between commands.</summary>
        private sealed class Live : IDisposable
        {
            public readonly Host Host = new Host();
            private readonly Process _process;

            public Live()
            {
                // Start returns the still-running host process whose standard input and output the
                // class drives.
                _process = Host.Start();
            }

            /// <summary>Sends the commands and waits until the host has run them.</summary>
            public void Send(string commands)
            {
                // The trailing sync is answered only after everything before it has run, so
                // reading up to its reply makes Send block until the batch is done.
                _process.StandardInput.Write(commands + "\nsync\n");
                _process.StandardInput.Flush();
                string line;
                // Also stops on null, which means end of stream, so a host that exits early cannot
                // hang the loop.
                while ((line = _process.StandardOutput.ReadLine()) != null && line != "unknown command: sync") { }
            }

            public void Dispose()
            {
                // Closing input ends the script. Output is then drained so the process is not
                // stuck writing to a full pipe while the test waits up to 60 s for it to exit.
                _process.StandardInput.Close();
                _process.StandardOutput.ReadToEnd();
                _process.WaitForExit(60000);
            }
        }
    }
}
