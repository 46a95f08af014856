/*
 * Starts the mod once in Boot, then calls its static parts directly: the Fusion share rules and a
 * failed patch, loadout steps, default anchors and location names. All tests share the one booted
 * state, so most of them put back the settings, layout entries, registry slots and calibration
 * they change.
 */
using CustomHolsters.Compat;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace CustomHolsters.Tests
{
    /// <summary>
    /// Rules no menu path reaches, checked in this process: the mod is started by hand (with the
    /// Fusion stand-in registered, so its patch can be made to fail) and the level loaded once.
    /// </summary>
    public class InProcessTests
    {
        /// <summary>
        /// Static, so the mod boots only once however many tests run. Every test calls Boot first.
        /// </summary>
        private static bool _booted;

        private static void Boot()
        {
            if (_booted) return;
            _booted = true;
            // Set before Core starts, so the mod's files go to the Host's user data folder.
            MelonEnvironment.UserDataDirectory = new Host().UserData;
            Loader.Load(typeof(LabFusion.FusionMod).Assembly);
            var core = new Core();
            // The mod isn't started by MelonLoader here, so its LoggerInstance is set by
            // reflection before OnInitializeMelon.
            typeof(MelonMod).GetProperty(nameof(MelonMod.LoggerInstance)).SetValue(core, new MelonLogger.Instance("test"));
            core.OnInitializeMelon();
            FusionCompat.Init();
            // A patch that can't be applied is logged; sharing stays off.
            FusionShare.Init(null);
            StandIn.Level.Load();
            // Lets the level's setup run before any test reads holsters or anchors.
            Loader.RunFor(1f);
        }

        [Fact]
        public void ShouldHideRulesAndAFailedPatch()
        {
            Boot();
            // Init(null) couldn't patch, so Patched stays false, and joining a lobby blocks extra
            // holsters with the stated reason.
            Assert.False(FusionShare.Patched);
            LabFusion.Lobby.Join();
            Assert.Equal("this Fusion version can't sync them", ExtraHolsters.BlockedReason);

            var moved = HolsterRegistry.Find("LeftHip");
            LayoutManager.Current.GetOrCreate("LeftHip").Moved = true;
            Assert.True(FusionShare.ShouldHide(moved));
            Assert.False(FusionShare.ShouldHide(HolsterRegistry.Find("RightHip")));
            // Only a moved vanilla holster is hidden. An unmoved one, or an extra slot with the
            // same Id, is not.
            Assert.False(FusionShare.ShouldHide(new HolsterSlot { Id = "LeftHip", IsExtra = true }));
            // Each setting, and then the lobby, is switched off one at a time and restored, since
            // later tests share this state.
            Settings.ShareWithEveryone.Value = false;
            Assert.False(FusionShare.ShouldHide(moved));
            Settings.ShareWithEveryone.Value = true;
            Settings.Enabled.Value = false;
            Assert.False(FusionShare.ShouldHide(moved));
            Settings.Enabled.Value = true;
            LabFusion.Lobby.Leave();
            Assert.False(FusionShare.ShouldHide(moved));
            // Removes the layout entry made above, so LeftHip counts as unmoved again.
            LayoutManager.Current.Holsters.Remove("LeftHip");
        }

        [Fact]
        public void LoadoutStepWithAnUnknownSpotOnlyRenamesAndStillCounts()
        {
            Boot();
            var loadout = new Loadout("Odd", "x").Move(HolsterRole.RightHip, "Nowhere", "Named");
            Assert.Equal("Odd", Loadouts.Apply(loadout, out int done, out int missed, out string error));
            // The step counts as done, not missed, and gives no error, although the holster isn't
            // moved.
            Assert.Equal((1, 0, null), (done, missed, error));
            var slot = HolsterRegistry.Find("RightHip");
            Assert.Equal("Named", slot.Name);
            Assert.False(LayoutManager.Current.Get("RightHip").Moved);
        }

        [Fact]
        public void DefaultAnchorIsATorsoAnchorEvenAtTheHead()
        {
            Boot();
            // Only the head position is used, and the slot is put exactly there.
            AnchorResolver.TryGetFrame(BodyAnchor.Head, out var head, out _);
            var slot = new HolsterSlot { Id = "AtHead", IsExtra = true, Target = new GameObject("AtHead").transform };
            slot.Target.position = head;
            Assert.Equal(BodyAnchor.UpperChest, HolsterApplier.DefaultAnchorFor(slot));
            // Destroyed so the extra object doesn't stay in the shared scene.
            Object.Destroy(slot.Target.gameObject);
        }

        [Fact]
        public void LocationNamesNumberRepeatsAndNeedCalibration()
        {
            Boot();
            var twin = new HolsterSlot { Id = "Twin", Target = new GameObject("Twin").transform };
            // Placed on LeftHip's vanilla spot, so naming gives it the same location plus a
            // number.
            twin.Target.position = HolsterRegistry.Find("LeftHip").VanillaWorldPosition;
            twin.CaptureVanilla();
            HolsterRegistry.Slots.Add(twin);
            HolsterRegistry.AssignLocationNames();
            // Removed right after naming, so other tests see the registry as before, while the
            // twin keeps the names it was given.
            HolsterRegistry.Slots.Remove(twin);
            Assert.Equal(("LeftHip2", "Left Hip 2"), (twin.Id, twin.DisplayName));

            // Without calibration no location name can be given. Calibrating again afterwards
            // restores the anchors for later tests.
            AnchorResolver.Clear();
            Assert.Null(LocationNamer.Describe(twin.VanillaWorldPosition));
            AnchorResolver.Calibrate(BoneLib.Player.RigManager);
        }
    }
}
