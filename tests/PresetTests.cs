/*
 * Drives a fresh Host through a script of newline-separated console inputs, then checks the popups
 * it printed, holster positions and saved layout JSON. Some checks read the whole Output and
 * others read host.After of one input. Layout text is passed through Flat before matching.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>Quick Place, pre-made loadouts and the added holsters' default spots.</summary>
    public class PresetTests
    {
        /// <summary>
        /// Removes every whitespace character, so {"x": 0} becomes {"x":0}. Spaces inside string
        /// values go too, so names with spaces can't be matched in flattened text.
        /// </summary>
        private static string Flat(string json) => Regex.Replace(json, @"\s", "");

        [Fact]
        public void QuickPlaceMovesTheHolsterAndTakesTheAngleOfTheSpotsHolster()
        {
            // Right Hip turns Left Hip like the right hip holster; Front Belt names none, so it keeps that angle.
            var host = new Host();
            host.Run("wait 1\n3\n16\n1\n2\n5\nholsters\n");
            Assert.Contains("[Popup] Left Hip -> Right Hip", host.Output);
            Assert.Contains("[Popup] Left Hip -> Front Belt", host.After("5"));
            // This is the same point where an added Pistol Holster starts at Front Belt, so Quick
            // Place put Left Hip exactly on that spot.
            Assert.Equal(new[] { 0f, 0.98f, 0.15f }, host.Position("LeftHip"));
            // The saved entry holds z 0.15 from the Hips anchor rather than the height 0.98, and
            // its Rotation is the angle taken from Right Hip.
            Assert.Contains("\"LeftHip\":{\"Moved\":true,\"Anchor\":\"Hips\",\"Position\":{\"x\":0,\"y\":0,\"z\":0.15},\"Rotation\":{\"x\":-10,\"y\":0,\"z\":-5}", Flat(host.Layout("Default")));
        }

        [Fact]
        public void LoadoutMakesANewLayoutEachRun()
        {
            var host = new Host();
            host.Run("wait 1\n5\n6\nyes\nwait 0.5\nholsters\n6\nyes\n");
            Assert.Contains("[Popup] Loaded 'Spy'. Fine-tune it in the Holster Editor.", host.Output);
            // Running the loadout again gives a numbered name instead of replacing Spy.
            Assert.Contains("[Popup] Loaded 'Spy 2'.", host.After("6"));
            Assert.Contains("RightHip \"Hidden Pistol\"", host.Output);
            Assert.Equal(new[] { 0f, 1.02f, -0.15f }, host.Position("RightHip"));
            Assert.Equal(new[] { -0.1f, 0.96f, 0.13f }, host.Position("LeftHip"));
            Assert.Contains("Added1 \"Ankle Gun\"", host.Output);
            Assert.Contains("Added2 \"Sleeve Gun\"", host.Output);
            var spy = Flat(host.Layout("Spy"));
            Assert.Contains("\"Added1\":{\"Moved\":true,\"Anchor\":\"LeftShin\",\"Position\":{\"x\":-0.07,\"y\":-0.22,\"z\":0}", spy);
            Assert.Contains("\"Added2\":{\"Moved\":true,\"Anchor\":\"LeftForearm\"", spy);
            Assert.True(File.Exists(Path.Combine(host.Layouts, "Spy 2.json")));
            // The Default layout still records no moved holster after both loadouts.
            Assert.DoesNotContain("Moved", host.Layout("Default"));
        }

        [Fact]
        public void LoadoutThatAddsHolstersIsRefusedWhileAddedHolstersAreBlocked()
        {
            // Enabled off blocks added holsters: Spy (+2) makes nothing, Gunslinger adds none and is made.
            var host = new Host();
            host.Run("wait 1\n1\n5\n6\nyes\n2\nyes\n");
            Assert.Contains("[Popup !] This loadout adds holsters, which are off right now: mod disabled.", host.After("6"));
            // A refused loadout saves no layout file.
            Assert.False(File.Exists(Path.Combine(host.Layouts, "Spy.json")));
            Assert.Contains("[Popup] Loaded 'Gunslinger'", host.After("2"));
        }

        [Fact]
        public void AddedHolstersStartAtTheirKindsSpotAndResetSendsThemBack()
        {
            var host = new Host();
            host.Run("wait 1\n4\n2\nback\n4\n3\n9 +\n22\nholsters\n");
            Assert.Contains("[Popup] Added 'Pistol Holster' at Front Belt.", host.Output);
            Assert.Contains("[Popup] Added 'Gun Holster' at Back Center.", host.Output);
            // Reading only output after the 22 input keeps the earlier Added popups from matching.
            // Added2 ends back on its Back Center point.
            Assert.Contains("[Popup] Gun Holster moved back to its default spot", host.After("22"));
            Assert.Equal(new[] { 0f, 0.98f, 0.15f }, host.Position("Added1"));
            Assert.Equal(new[] { 0f, 1.34f, -0.15f }, host.Position("Added2"));
        }
    }
}
