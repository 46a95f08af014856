/*
 * Runs menu scripts through a Host and checks popups, menu lines, holster listings, scene dumps
 * and the layout and preference files for renaming, the Holster Editor, place-at-hand, the preview
 * figure, resets and settings migration. At cuts the output into one chunk per echoed command and
 * returns the nth chunk whose first line is exactly that command, which ties each check to one
 * step of the script. Position reads a holster's three coordinates from a listing line so they can
 * be compared as numbers.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>The menu's rename page, editor, hand placement, preview, resets and settings migration.</summary>
    public class MenuTests
    {
        // Holster Editor (3 from the main page): 1 label, 2 previous, 3 next, 4 choose, 5 rename, 6 Now At,
        // 7 Attach To, 8 Step, 9-11 position, 12-14 rotation, 17/18 place at hand, 22 reset.
        private static readonly float[] LeftHip = { -0.17f, 0.95f, 0.02f };

        [Fact]
        public void RenameAppliesTypedNameRefusesBlankAndReturnsToAutomatic()
        {
            var host = new Host();
            // The first 3 on the rename page applies an empty name and is refused. "Side  Arm"
            // with a double space is applied as "Side Arm". Pressing 5 again on the rename page
            // goes back to the automatic name.
            host.Run("wait 1\n3\n5\n3\n2 = Side  Arm\n3\nholsters\n5\n");
            Assert.Contains("[Popup !] Type a name first", At(host, "3", 2));
            Assert.Contains("[Popup] Renamed to 'Side Arm'", At(host, "3", 3));
            Assert.Contains("LeftHip \"Side Arm\"", At(host, "holsters"));
            Assert.Contains("[Popup] Using automatic name 'Left Hip'", At(host, "5", 2));
            Assert.Contains("1. Renaming: Left Hip", At(host, "5", 2));
        }

        [Fact]
        public void QuickNameTakenGetsANumberAndResetAllNamesClearsThem()
        {
            var host = new Host();
            // Both holsters get the same quick name, so the second becomes "Pistol 2". The reset
            // on page 10 (9, yes) clears both, and the saved Holsters map ends empty because the
            // names were all it held.
            host.Run("wait 1\n3\n5\n4\n1\n6\n3\n5\n4\n1\nholsters\nback\nback\n10\n9\nyes\nholsters\n");
            Assert.Contains("LeftHip \"Pistol\"", At(host, "holsters"));
            Assert.Contains("RightHip \"Pistol 2\"", At(host, "holsters"));
            Assert.Contains("[Popup] Names reset", At(host, "yes"));
            Assert.Contains("LeftHip \"Left Hip\"", At(host, "holsters", 2));
            Assert.Contains("RightHip \"Right Hip\"", At(host, "holsters", 2));
            Assert.Contains("\"Holsters\": {}", host.Layout("Default"));
        }

        [Fact]
        public void EditorSelectsAndItsSlidersMoveTheHolster()
        {
            var host = new Host();
            // Next goes to Right Hip (2/5), previous to Left Hip (1/5), and previous again wraps
            // to Ammo Pouch (5/5). Choose 2 reselects Right Hip, then x is set to 30 cm, y is
            // nudged by the Normal 1 cm step (0.95 to 0.96) and roll is set to 90.
            host.Run("wait 1\n3\n3\n2\n2\n4\n2\n9 = 30\n10 +\n14 = 90\nholsters\nscene\n8\n9 +\n8\n8\n");
            Assert.Contains("1. Holster: Right Hip  (2/5)", At(host, "3", 2));
            Assert.Contains("1. Holster: Left Hip  (1/5)", At(host, "2"));
            Assert.Contains("1. Holster: Ammo Pouch  (5/5)", At(host, "2", 2));
            Assert.StartsWith("4\n== Choose Holster... ==\n1. Left Hip\n2. Right Hip\n", At(host, "4"));
            Assert.Contains("1. Holster: Right Hip  (2/5)", At(host, "2", 3));
            Assert.Equal(new[] { 0.3f, 0.96f, 0.02f }, Position(At(host, "holsters"), "RightHip"));
            // Roll 90 turns the strap on top of the holster to its side.
            Assert.Contains("SideRt (0.300, 0.960, 0.020)\n        Strap (0.250, 0.960, 0.020)", At(host, "scene"));
            // Step cycles Normal, Coarse, Fine and back to Normal. The nudge under Coarse adds 5
            // to 30, giving 35.
            Assert.Contains("8. Step: Coarse (5 cm / 15 deg)", At(host, "8"));
            Assert.Contains("9. Left / Right (cm) = 35.0", At(host, "9 +"));
            Assert.Contains("8. Step: Fine (0.5 cm / 1 deg)", At(host, "8", 2));
            Assert.Contains("8. Step: Normal (1 cm / 5 deg)", At(host, "8", 3));
            // The coarse nudge reached the file as 0.35 without an explicit Save.
            Assert.Contains("\"x\": 0.35", host.Layout("Default"));
        }

        [Fact]
        public void AttachToKeepsTheHolsterInPlaceAndResetReturnsIt()
        {
            var host = new Host();
            // Attach To picks Upper Chest (entry 4) after the move, and reset (22) puts Left Hip
            // back at vanilla.
            host.Run("wait 1\n3\n9 = 5\n7\n4\nholsters\n22\nholsters\n");
            Assert.Contains("7. Attach To: Upper Chest >", At(host, "4"));
            // The listing still shows 0.05 after changing the anchor, so re-attaching keeps the
            // holster where it was.
            Assert.Equal(new[] { 0.05f, 0.95f, 0.02f }, Position(At(host, "holsters"), "LeftHip"));
            Assert.Contains("[Popup] Left Hip reset to vanilla", At(host, "22"));
            Assert.Contains("6. Now At: Normal Spot", At(host, "22"));
            Assert.Equal(LeftHip, host.Position("LeftHip"));
        }

        [Fact]
        public void PlaceAtHandCountsDownThenPutsTheHolsterAtTheHand()
        {
            var host = new Host();
            // The countdown shows 3, 2 and 1 a second apart. At 2.9 s Left Hip has not moved, and
            // by 3.1 s it sits exactly at the left hand. Entry 18 then does the same with the
            // right hand.
            host.Run("wait 1\nhand left 0.3 1.2 0.4\nhand right -0.2 1.1 0.3\n3\n17\nwait 2.9\nholsters\nwait 0.2\nholsters\n3\n18\nwait 3.1\nholsters\n");
            Assert.Contains("[Popup] Hold your left hand where Left Hip should go... 3", At(host, "17"));
            Assert.Contains("should go... 2\n[Popup] Hold your left hand where Left Hip should go... 1\n== ", At(host, "wait 2.9"));
            Assert.Equal(LeftHip, Position(At(host, "holsters"), "LeftHip"));
            Assert.Contains("[Popup] Left Hip placed", At(host, "wait 0.2"));
            Assert.Equal(new[] { 0.3f, 1.2f, 0.4f }, Position(At(host, "holsters", 2), "LeftHip"));
            Assert.Equal(new[] { -0.2f, 1.1f, 0.3f }, host.Position("RightHip"));
        }

        [Fact]
        public void HandPlacementCopiesRotationOnlyWhenSet()
        {
            var host = new Host();
            // The first placement leaves pitch at -10. After page 10's option 3 is ticked, the
            // second placement reads pitch 0.
            host.Run("wait 1\nhand left 0.1 0.9 0.3\n3\n17\nwait 3.1\nback\n10\n3\nback\n3\n17\nwait 3.1\n");
            Assert.Contains("12. Pitch (deg) = -10.0", At(host, "wait 3.1"));
            Assert.Contains("[x] Hand Placement Copies Rotation", At(host, "3", 2));
            Assert.Contains("12. Pitch (deg) = 0.0", At(host, "wait 3.1", 2));
        }

        [Fact]
        public void PreviewShowsTheFigureWithMarkersAndHidingRemovesAll()
        {
            var host = new Host();
            // Asking for the preview before a level is refused. After the wait, 1 shows the figure
            // and the next 1 hides it.
            host.Run("7\n1\nwait 1\n1\nscene\n1\nscene\n");
            Assert.Contains("[Popup !] Load into a level with an avatar first.", At(host, "1"));
            var shown = At(host, "scene");
            Assert.Contains("\n[Custom Holsters] Preview (0.000, 1.340, 0.650)", shown);
            foreach (var id in new[] { "LeftHip", "RightHip", "LeftBack", "RightBack", "AmmoPouch" }) Assert.Contains("      Marker " + id + " (", shown);
            // The live gizmo rides on the selected real holster, Left Hip.
            Assert.Contains("        [Custom Holsters] Live Gizmo (-0.170, 0.950, 0.020)", shown);
            // Hiding leaves no object of the mod in the scene dump.
            Assert.DoesNotContain("[Custom Holsters]", At(host, "scene", 2));
        }

        [Fact]
        public void PreviewControlsTurnTiltSpinAndResizeTheFigure()
        {
            var host = new Host();
            // Each scene dump follows one preview control, so the Front Notch coordinates trace
            // the figure moving. Entry 12 still leaves exactly one Preview object. Size 1.2 (13)
            // puts Model at y 0.74, 0.6 below the preview root at 1.34. Entry 14 removes the live
            // gizmo.
            host.Run("wait 1\n7\n1\n3\nscene\n5\nscene\n7\nscene\n12\nscene\n10\nwait 1\n10\nscene\n13 = 1.2\nscene\n14\nscene\n");
            Assert.Contains("Front Notch (-0.035, 1.040, 0.520)", At(host, "scene"));
            Assert.Contains("Front Notch (-0.014, 1.015, 0.599)", At(host, "scene", 2));
            Assert.Contains("Front Notch (0.000, 1.040, 0.785)", At(host, "scene", 3));
            Assert.Single(Regex.Matches(At(host, "scene", 4), "Preview"));
            Assert.Contains("Front Notch (0.070, 1.040, 0.766)", At(host, "scene", 5));
            Assert.Contains("    Model (0.000, 0.740, 0.650)", At(host, "scene", 6));
            Assert.Contains("Live Gizmo", At(host, "scene", 6));
            Assert.DoesNotContain("Live Gizmo", At(host, "scene", 7));
        }

        [Fact]
        public void ResetsRescanAndTheMasterSwitch()
        {
            var host = new Host();
            // The master switch (1) goes off, then on. Page 10's option 7 is answered "no", then
            // "yes". Rescan (12) is checked before and after a wait. One holster is added, then
            // the full reset (10, yes) runs.
            host.Run("wait 1\n3\n9 = 5\n5\n2 = Foo\n3\nback\nback\n1\nholsters\n1\nholsters\n10\n7\nno\nholsters\n7\nyes\nholsters\n"
                + "back\n3\n9 = 5\nback\n10\n12\nholsters\nwait 1\nholsters\nback\n4\n2\nback\n10\n10\nyes\nholsters\n");
            float[] moved = { 0.05f, 0.95f, 0.02f };
            Assert.Equal(LeftHip, Position(At(host, "holsters"), "LeftHip"));
            Assert.Equal(moved, Position(At(host, "holsters", 2), "LeftHip"));
            // "no" leaves the move in place, and only "yes" returns Left Hip to vanilla.
            Assert.Equal(moved, Position(At(host, "holsters", 3), "LeftHip"));
            Assert.Equal(LeftHip, Position(At(host, "holsters", 4), "LeftHip"));
            // That reset keeps the custom name, unlike the full layout reset at the end.
            Assert.Contains("LeftHip \"Foo\"", At(host, "holsters", 4));
            // Rescan: no holsters during the setup's wait, then all found again, still moved.
            Assert.Equal("holsters", At(host, "holsters", 5));
            Assert.Contains("Found 5 holsters", At(host, "wait 1", 2));
            Assert.Equal(moved, Position(At(host, "holsters", 6), "LeftHip"));
            Assert.Contains("[Popup] Layout reset to vanilla", At(host, "yes", 2));
            // The full reset restores the position, the automatic name and drops the added
            // holster.
            Assert.Equal(LeftHip, Position(At(host, "holsters", 7), "LeftHip"));
            Assert.Contains("LeftHip \"Left Hip\"", At(host, "holsters", 7));
            Assert.DoesNotContain("Added1", At(host, "holsters", 7));
        }

        [Fact]
        public void OldSettingsTurnOnSharingOnceAndWriteVersion3()
        {
            // Sharing is stored off in both runs. Only the version 2 file is switched on by the
            // migration, and both runs leave ConfigVersion 3.
            foreach (var version in new[] { 2, 3 })
            {
                var host = new Host();
                Directory.CreateDirectory(host.UserData);
                string cfg = Path.Combine(host.UserData, "MelonPreferences.cfg");
                File.WriteAllText(cfg, "[CustomHolsters]\nShareWithEveryone = false\nConfigVersion = " + version + "\n");
                host.Run("9\n");
                Assert.Contains((version < 3 ? "[x]" : "[ ]") + " Everyone Sees My Holsters", host.Output);
                Assert.Contains("ConfigVersion = 3", File.ReadAllText(cfg));
            }
        }

        /// <summary>The output of the nth command of the script that is exactly this text.</summary>
        private static string At(Host host, string command, int nth = 1) =>
            host.Output.Replace("\r", "").Split("\n> ").Skip(1).Where(p => p.Split('\n')[0] == command).ElementAt(nth - 1);

        private static float[] Position(string text, string id)
        {
            // The multiline ^ and the space after the id make the match exact, so an id that is a
            // prefix of another id cannot match it.
            var m = Regex.Match(text, "^" + id + " \"[^\"]*\" at \\(([-\\d.]+), ([-\\d.]+), ([-\\d.]+)\\)", RegexOptions.Multiline);
            Assert.True(m.Success, id + " not in:\n" + text);
            // Invariant culture makes "." parse as the decimal point whatever the machine's
            // locale.
            return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
