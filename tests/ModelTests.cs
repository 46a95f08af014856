/*
 * Runs holster-model behaviour the way a player would, through Host scripts, and reads the holster
 * listings. Lists splits the output at each echoed `holsters` command, so index 0 is everything
 * before the first listing. The tests cover a container whose receivers are merged, restoring
 * after the master switch, grab radius as a product of per-holster and global factors, held items
 * following a moved holster, and adding and removing extra holsters.
 */
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>The holster model, run from the host as a player would.</summary>
    public class ModelTests
    {
        [Fact]
        public void ScanMergesTheReceiversOfOneContainer()
        {
            var host = new Host();
            // Right Back is one holster with two receivers, listed as "0.120/0.120". Of three
            // items put in, the second still fits and the third finds it full.
            host.Run("wait 1\nholsters\nitem RightBack\nitem RightBack\nitem RightBack\n");
            Assert.Contains("RightBack \"Right Back\" at (0.120, 1.360, -0.160) | trigger 0.120/0.120", host.Output);
            Assert.Contains("AmmoPouch \"Ammo Pouch\" at (-0.100, 0.960, 0.130) | trigger 0.120\n", host.Output);
            Assert.Contains("Gun 2 put into RightBack", host.Output);
            Assert.Contains("RightBack is full", host.Output);
        }

        /// <summary>The output after each `holsters` command, listing first.</summary>
        private static string[] Lists(Host host) => host.Output.Split("> holsters\n");

        [Fact]
        public void MovedHolsterStaysPlacedAndTheSwitchRestoresVanilla()
        {
            var host = new Host();
            // Left Hip is nudged up 1 cm, a pistol holster is added, and the global grab radius is
            // set to 2 before the master switch goes off and then on.
            host.Run("wait 1\n3\n10 +\nback\n4\n2\nback\n10\n1 = 2\nback\nwait 1\nholsters\n1\nwait 0.5\nholsters\n1\nwait 0.5\nholsters\n");
            var l = Lists(host);
            // The base radius of 0.12 times 2 gives 0.24.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.960, 0.020) | trigger 0.240", l[1]);
            Assert.Contains("Added1 \"Pistol Holster\" at (0.000, 0.980, 0.150) | trigger 0.240", l[1]);
            // With the switch off, the vanilla spot and radius return and added holsters are gone.
            // With it on again, both are restored.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.950, 0.020) | trigger 0.120", l[2]);
            Assert.DoesNotContain("Added1", l[2]);
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.960, 0.020) | trigger 0.240", l[3]);
            Assert.Contains("Added1 \"Pistol Holster\" at (0.000, 0.980, 0.150) | trigger 0.240", l[3]);
        }

        [Fact]
        public void GrabRadiusIsHolsterTimesGlobalClampedAndReset()
        {
            var host = new Host();
            // Left Hip gets 1.5 and, after stepping back to Ammo Pouch, Ammo Pouch gets 2, all
            // under a global factor of 2. The global factor then drops to 0.1, and the editor
            // reopens on Ammo Pouch, whose factor is set to 0.1.
            host.Run("wait 1\n3\n15 = 1.5\n2\n15 = 2\nback\n10\n1 = 2\nholsters\n1 = 0.1\nback\n3\n15 = 0.1\nholsters\nback\n10\n8\nholsters\n");
            var l = Lists(host);
            // 0.12 × 1.5 × 2 = 0.36, Right Hip 0.12 × 1 × 2 = 0.24, Ammo Pouch 0.12 × 2 × 2 =
            // 0.48.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.950, 0.020) | trigger 0.360", l[1]);
            Assert.Contains("RightHip \"Right Hip\" at (0.170, 0.950, 0.020) | trigger 0.240", l[1]);
            Assert.Contains("AmmoPouch \"Ammo Pouch\" at (-0.100, 0.960, 0.130) | trigger 0.480", l[1]);
            // Unclamped, 0.12 × 0.1 × 0.1 would be 0.0012, so the 0.006 shows a lower bound taking
            // hold. Left Hip's 0.12 × 1.5 × 0.1 = 0.018 is not clamped.
            Assert.Contains("AmmoPouch \"Ammo Pouch\" at (-0.100, 0.960, 0.130) | trigger 0.006", l[2]);
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.950, 0.020) | trigger 0.018", l[2]);
            Assert.Contains("[Popup] Grab radii reset", l[2]);
            // Page 10's option 8 resets every radius, so both receivers of Right Back are 0.12
            // again.
            Assert.Contains("AmmoPouch \"Ammo Pouch\" at (-0.100, 0.960, 0.130) | trigger 0.120", l[3]);
            Assert.Contains("RightBack \"Right Back\" at (0.120, 1.360, -0.160) | trigger 0.120/0.120", l[3]);
        }

        [Fact]
        public void HeldItemFollowsAMovedHolsterUnlessReseatIsOff()
        {
            var host = new Host();
            // Gun 1 goes into Left Hip, then Left Hip is nudged up. Re-seat is then turned off
            // (page 10, 2) and Left Hip is nudged again.
            host.Run("wait 1\nitem LeftHip\n3\n10 +\nwait 0.5\nholsters\nback\n10\n2\nback\n3\n10 +\nwait 0.5\nholsters\n");
            var l = Lists(host);
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.960, 0.020) holds Gun 1 at (-0.170, 0.960, 0.020)", l[1]);
            Assert.Contains("2. [ ] Re-seat Holstered Items", l[1]);
            // The holster reaches 0.97 but the gun stays at 0.96, so with re-seat off the item is
            // left behind.
            Assert.Contains("LeftHip \"Left Hip\" at (-0.170, 0.970, 0.020) holds Gun 1 at (-0.170, 0.960, 0.020)", l[2]);
        }

        [Fact]
        public void AddedHolstersAreCopiesThatTakeItems()
        {
            var host = new Host();
            // Adding before the level is refused. Entries 2 and 3 then add a pistol at Front Belt
            // and a gun holster at Back Center, and the gun goes into the latter. In the editor,
            // Left Hip is chosen and entry 20 adds a copy, named "Pistol Holster 2" because the
            // name is taken.
            var output = host.Run("4\n2\nwait 1\n2\nback\n4\n3\nitem Added2\nback\n3\n4\n1\n20\nholsters\n");
            Assert.Contains("> 2\n[Popup !] Load into a level first.", output);
            Assert.Contains("[Popup] Added 'Pistol Holster' at Front Belt. Move or rename it here.", output);
            Assert.Contains("[Popup] Added 'Gun Holster' at Back Center. Move or rename it here.", output);
            Assert.Contains("[Popup] Added 'Pistol Holster 2' at Left Hip. Move or rename it here.", output);
            var list = Lists(host)[1];
            Assert.Contains("Added1 \"Pistol Holster\" at (0.000, 0.980, 0.150) | trigger 0.120", list);
            Assert.Contains("Added2 \"Gun Holster\" at (0.000, 1.340, -0.150) holds Gun 1 at (0.000, 1.340, -0.150) | trigger 0.120", list);
            Assert.Contains("Added3 \"Pistol Holster 2\" at (-0.110, 0.950, 0.020) | trigger 0.120", list);
        }

        [Fact]
        public void AddedHolstersAreRemovedOneOrAll()
        {
            var host = new Host();
            // Remove (6) is refused while a vanilla holster is selected. After two holsters are
            // added, 6 removes the selected one, Gun Holster with its item, and 7 removes the one
            // left.
            var output = host.Run("wait 1\n4\n6\n2\nback\n4\n3\nitem Added2\nback\n4\n6\nyes\nholsters\n7\nyes\nholsters\nscene\n");
            Assert.Contains("[Popup !] Select an added holster (+) in the Holster Editor first", output);
            var l = Lists(host);
            Assert.Contains("[Popup] Removed 'Gun Holster'", l[0]);
            Assert.Contains("Added1 \"Pistol Holster\"", l[1]);
            Assert.DoesNotContain("Added2", l[1]);
            Assert.Contains("[Popup] Removed 1 added holster(s)", l[1]);
            Assert.DoesNotContain("Added", l[2]);
            // Removing them all leaves an empty Extras map in the saved layout.
            Assert.Contains("\"Extras\": {}", host.Layout("Default"));
        }
    }
}
