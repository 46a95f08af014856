/*
 * Checks that holsters get ids and names from where they sit on the body, that layouts keyed by
 * old ids are rekeyed, and how the editor's "Now At" and the holster list describe positions.
 * Everything runs through Host scripts. The checks read the echoed command output, the listings
 * and the saved layout files.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>Holsters named by where they sit on the body.</summary>
    public class NamingTests
    {
        [Fact]
        public void LevelLoadGivesLocationIdsAndNames()
        {
            var host = new Host();
            var output = host.Run("wait 1\nholsters\n");
            Assert.Contains("[Custom Holsters] Holster names: Left Hip, Right Hip, Left Back, Right Back, Ammo Pouch", output);
            foreach (var line in new[] { "LeftHip \"Left Hip\"", "RightHip \"Right Hip\"", "LeftBack \"Left Back\"", "RightBack \"Right Back\"", "AmmoPouch \"Ammo Pouch\"" })
                Assert.Contains("\n" + line + " at ", host.After("holsters"));
        }

        [Fact]
        public void OldIdLayoutIsRekeyedOnLoadAndSaved()
        {
            var host = new Host();
            Directory.CreateDirectory(host.Layouts);
            // SideLf and BackRt are old ids, and RightBack already holds an entry under the new
            // id.
            File.WriteAllText(Path.Combine(host.Layouts, "Default.json"),
                "{\"Holsters\":{\"SideLf\":{\"Moved\":true,\"Position\":{\"x\":-0.3}},\"BackRt\":{\"Label\":\"Old\"},\"RightBack\":{\"Label\":\"Kept\"}}}");
            File.WriteAllText(Path.Combine(host.Layouts, "Other.json"), "{\"Holsters\":{\"SideRt\":{\"Label\":\"Sidearm\"}}}");
            host.Run("wait 1\nholsters\n8\n7\n2\nholsters\n");
            // SideLf's moved x -0.3 carries over to LeftHip.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.300, 0.980, 0.000)", host.Output);
            Assert.Contains("RightBack \"Kept\"", host.Output);
            Assert.Contains("RightHip \"Sidearm\"", host.After("holsters"));
            var saved = host.Layout("Default");
            // The rekeyed entry is written back under LeftHip. BackRt stays as it is, and the
            // existing RightBack entry keeps its label.
            Assert.Contains("\"LeftHip\": {\n      \"Moved\": true", saved.Replace("\r", ""));
            Assert.DoesNotContain("SideLf", saved);
            Assert.Contains("\"BackRt\"", saved);
            // Other.json is rekeyed and saved too once it is loaded (8, 7, 2).
            Assert.Contains("\"RightHip\"", host.Layout("Other"));
            Assert.DoesNotContain("SideRt", host.Layout("Other"));
        }

        [Fact]
        public void HolsterListHintsTheLocationOfRenamedHolsters()
        {
            var host = new Host();
            // Back from the rename page returns to the editor, so 3 steps to Right Hip and 4 opens
            // the Choose list.
            host.Run("wait 1\n3\n9 = -60\n5\n2 = Pistol\n3\nback\n3\n5\n2 = right hip\n3\nback\n4\n");
            Assert.Contains("6. Now At: Floating Left", host.After("9 = -60"));
            var list = host.After("4");
            Assert.Contains("1. Pistol (Floating Left)\n", list);
            // The entry renamed "right hip" is listed without a hint.
            Assert.Contains("2. right hip\n", list);
        }

        [Fact]
        public void NowAtNamesWhereTheHolsterIs()
        {
            // Left Hip's sliders (cm from the hips): each move, and the place the editor then shows.
            var steps = new (string Move, string At)[]
            {
                ("11 = 15", "Left Hip"), ("9 = -4", "Front Belt"), ("9 = -6", "Left Front Hip"), ("9 = 6", "Right Front Hip"),
                ("11 = -15", "Right Lower Back"), ("9 = -4", "Lower Back"), ("10 = 30", "Back Center"), ("11 = 15", "Chest"),
                ("9 = -9", "Chest Left"), ("11 = -15", "Left Back"), ("9 = -15", null), ("10 = 45", "Left Shoulder"),
                ("9 = 0", null), ("11 = 0", null), ("10 = 60", "Head"), ("10 = 40", null), ("9 = -28", "Left Upper Arm"),
                ("10 = 0", "Left Forearm"), ("9 = -9", null), ("10 = -20", "Left Thigh"), ("10 = -90", null), ("11 = 10", "Left Foot"),
                ("9 = -60", "Floating Left"), ("9 = 0", null), ("11 = 60", "Floating In Front"), ("11 = -60", "Floating Behind"),
                ("11 = 0", null), ("10 = 110", "Floating Overhead")
            };
            var host = new Host();
            // All moves go into one script, and each Now At line is checked in the output between
            // that move's echo and the next command's. A null place means the step only sets up
            // the next one.
            var output = host.Run("wait 1\n3\n" + string.Concat(steps.Select(s => s.Move + "\n")));
            int at = output.IndexOf("> 3\n");
            foreach (var (move, place) in steps)
            {
                // Searching from just after the previous match makes repeated moves, such as "9 =
                // -4", find their own occurrence.
                at = output.IndexOf("> " + move + "\n", at + 1);
                int next = output.IndexOf("\n> ", at + 1);
                // The last move has no following command, so its chunk runs to the end of the
                // output.
                if (place != null) Assert.Contains("6. Now At: " + place + "\n", output.Substring(at, (next < 0 ? output.Length : next) - at));
            }
        }

        [Fact]
        public void SideDeadZoneGrowsWithAvatarHeight()
        {
            var host = new Host();
            // Twice the height, with Scale With Avatar Height off so the slider is in exact metres: 6 cm off centre is now inside the band.
            host.Run("wait 1\navatar Big 3.52\nwait 1\n6\n3\nback\n3\n11 = 15\n9 = -6\n");
            Assert.Contains("6. Now At: Front Belt\n", host.After("9 = -6"));
        }
    }
}
