/*
 * Drives the mod's lifecycle from MelonLoader callbacks. Initialization sets up settings, layouts
 * and level hooks, and each level load or local avatar switch goes through ScheduleSetup.
 * ScheduleSetup restarts a single coroutine that waits for the rig to settle, rescans or
 * rebaselines the holster slots, calibrates anchors, measures the avatar and applies that avatar's
 * layout. Level unload flushes pending saves and clears the registry, queue and anchor state. Each
 * frame, OnUpdate polls the Fusion lobby state every half second, catches a replaced rig and ticks
 * the applier with queue processing, while the fixed and late updates tick it without the queue.
 */
using System;
using System.Collections;
using BoneLib;
using BoneLib.Notifications;
using CustomHolsters.Compat;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using CustomHolsters.Menu;
using CustomHolsters.Preview;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(CustomHolsters.Core), "Custom Holsters", "1.2.0", "Custom Holsters")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace CustomHolsters
{
    /// <summary>
    /// Custom Holsters 1.2.0 — move every holster on your rig, add holsters, share layouts inside
    /// Fusion, and re-fit them after avatar changes, all managed from a BoneMenu page.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Log reads through Instance, so logging works only after OnInitializeMelon has set it.
        /// </summary>
        public static Core Instance { get; private set; }
        public static MelonLogger.Instance Log => Instance.LoggerInstance;

        /// <summary>
        /// Handle of the running SetupRoutine, or null when none runs; OnUpdate checks for null so
        /// it does not schedule a setup while one is pending.
        /// </summary>
        private object _setupRoutine;
        /// <summary>
        /// Real time after which OnUpdate next polls the lobby state; _wasInLobby keeps the last
        /// polled value so only a change triggers a resync.
        /// </summary>
        private float _nextLobbyCheck;
        private bool _wasInLobby;

        public override void OnInitializeMelon()
        {
            Instance = this;
            Settings.Init();
            LayoutManager.Init();
            BoneLib.Hooking.OnLevelLoaded += OnLevelLoaded;
            BoneLib.Hooking.OnLevelUnloaded += OnLevelUnloaded;
            // Each layout switch re-syncs the added holsters to the newly active layout.
            LayoutManager.LayoutSwitched += ExtraHolsters.Sync;
            Log.Msg("Custom Holsters 1.2.0 loaded. Layouts: " + LayoutManager.LayoutDir);
        }

        /// <summary>
        /// Fusion sharing needs this mod's Harmony instance; the menu built here is built again on
        /// every level load.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            FusionCompat.Init();
            FusionShare.Init(HarmonyInstance);
            BuildMenuSafe();
        }

        /// <summary>
        /// Build errors are logged and not rethrown, so a failed menu does not stop initialization
        /// or level loading.
        /// </summary>
        private static void BuildMenuSafe()
        {
            try { HolsterMenu.Build(); }
            catch (Exception ex) { Log.Error("Failed to build BoneMenu page: " + ex); }
        }

        private void OnLevelLoaded(LevelInfo info)
        {
            BuildMenuSafe();
            ScheduleSetup(avatarChanged: false);
        }

        private void OnLevelUnloaded()
        {
            // Pending saves are written before any state is cleared; the registry is cleared with
            // restore false, so slots are not moved back to vanilla.
            LayoutManager.FlushPendingSave();
            AvatarPreview.Destroy();
            HolsterApplier.ClearQueue();
            HolsterRegistry.Clear(restore: false);
            AnchorResolver.Clear();
        }

        /// <summary>Called by the SwitchAvatar patch after a new avatar has been instantiated.</summary>
        internal static void OnLocalAvatarSwitched()
        {
            if (Instance != null) Instance.ScheduleSetup(avatarChanged: true);
        }

        /// <summary>
        /// Stopping the running routine first means only the latest request runs; a level load
        /// followed quickly by an avatar switch leaves just the avatarChanged true routine.
        /// </summary>
        public void ScheduleSetup(bool avatarChanged)
        {
            if (_setupRoutine != null) MelonCoroutines.Stop(_setupRoutine);
            _setupRoutine = MelonCoroutines.Start(SetupRoutine(avatarChanged));
        }

        private IEnumerator SetupRoutine(bool avatarChanged)
        {
            HolsterApplier.Suspended = true;   // parked items must not fall during the switch
            // Waits three frames and then about 0.35 s of real time; realtimeSinceStartup keeps
            // the wait independent of time scale.
            for (int i = 0; i < 3; i++) yield return null;

            // let everything settle (SwitchAvatar can finish across several frames)
            float until = Time.realtimeSinceStartup + 0.35f;
            while (Time.realtimeSinceStartup < until) yield return null;

            var rig = BoneLib.Player.RigManager;
            // The early exit must still clear Suspended and the handle, or the applier stays
            // suspended and later setups are blocked.
            if (rig == null) { HolsterApplier.Suspended = false; _setupRoutine = null; yield break; }

            try
            {
                // A different rig gets a full scan; the same rig after an avatar switch gets its
                // baseline rebuilt in place instead.
                if (HolsterRegistry.Rig != rig)
                    HolsterRegistry.Scan(rig);
                else
                {
                    // put every holster back where the new vanilla avatar had it so the fresh baseline has no leftovers.
                    foreach (var s in HolsterRegistry.Slots)
                        if (s.IsValid && s.Overridden) s.RestoreVanilla();
                    // A SetBodySlot failure is ignored so the vanilla positions are still
                    // recaptured.
                    try
                    {
                        if (rig.avatar != null && rig.physicsRig != null)
                            rig.physicsRig.SetBodySlot(rig.avatar);
                    }
                    catch (Exception) { }
                    HolsterRegistry.RecaptureVanilla();
                }

                AnchorResolver.Calibrate(rig);

                // Location names are assigned once per registry; the layout is saved right away
                // only when Migrate reports a change.
                if (!HolsterRegistry.NamesAssigned)
                {
                    HolsterRegistry.AssignLocationNames();
                    // restore renamed slots to the active layout, and take their names into the format
                    if (HolsterRegistry.Migrate(LayoutManager.Current))
                        LayoutManager.Save();
                }

                // Empty defaults let setup continue if the crate lookup throws; the title falls
                // back to the barcode when there is no crate.
                string barcode = "";
                string title = "";
                try
                {
                    barcode = rig.AvatarCrate.Barcode.ID;
                    title = rig.AvatarCrate.Crate != null ? rig.AvatarCrate.Crate.Title : barcode;
                }
                catch (Exception) { }

                // Inactive children are searched too; without an Animator, Measure receives a null
                // bone lookup.
                Animator animator = rig.avatar != null ? rig.avatar.GetComponentInChildren<Animator>(true) : null;
                BodyFit.Measure(rig.avatar, animator != null ? animator.GetBoneTransform : null, AnchorResolver.AvatarScale, title);
                LayoutManager.OnAvatarChanged(barcode, title);
                ExtraHolsters.Sync();
                HolsterApplier.OnLayoutReplaced();

                // Only avatar switches show the fit popup, never level loads.
                if (avatarChanged) AnnounceFit(title);
            }
            catch (Exception ex)
            {
                Log.Error("Holster setup failed: " + ex);
            }
            finally
            {
                // The finally block resumes the applier even when setup throws.
                HolsterApplier.Suspended = false;
            }

            // The menu and preview refresh also run after a failed setup.
            HolsterMenu.OnRigReady();
            if (AvatarPreview.IsVisible) AvatarPreview.Rebuild();
            _setupRoutine = null;
        }

        private static void AnnounceFit(string title)
        {
            // No popup when it or the mod is disabled, or when no slot is moved; e.g. 3 moved
            // slots on avatar "Ford" with fitting active give "Fitted 3 holsters to Ford (1.80
            // m)".
            if (!Settings.NotifyAvatarFit.Value || !Settings.Enabled.Value) return;
            if (LayoutManager.Current == null) return;

            int moved = 0;
            foreach (var slot in HolsterRegistry.Slots)
            {
                var p = LayoutManager.Current.Get(slot.Id);
                if (p != null && p.Moved) moved++;
            }
            if (moved == 0) return;

            // "Fitted" when BodyFit fitting is active, otherwise "Scaled".
            string what = BodyFit.FitActive ? "Fitted " : "Scaled ";
            HolsterMenu.Notify(
                $"{what}{moved} holster{(moved == 1 ? "" : "s")} to {(string.IsNullOrEmpty(title) ? "this avatar" : title)}"
                + $" ({BodyFit.AvatarHeight:0.00} m)", false, 2.5f);
        }

        public override void OnUpdate()
        {
            float now = Time.realtimeSinceStartup;

            if (now >= _nextLobbyCheck)
            {
                _nextLobbyCheck = now + 0.5f;
                bool inLobby = FusionCompat.InLobby;
                // On joining or leaving a lobby, every slot's NetHidden flag is reset, then the
                // extras and the layout are applied again.
                if (inLobby != _wasInLobby)
                {
                    _wasInLobby = inLobby;
                    foreach (var s in HolsterRegistry.Slots) s.NetHidden = false;
                    ExtraHolsters.Sync();
                    HolsterApplier.OnLayoutReplaced();
                }
            }

            var rig = BoneLib.Player.RigManager;
            // Catches a rig replaced without a level load; the null handle check keeps a running
            // setup from being restarted.
            if (rig != null && rig != HolsterRegistry.Rig && _setupRoutine == null)
            {
                HolsterRegistry.Clear(false);
                ScheduleSetup(false);
            }

            // Only this per-frame call passes processQueue true. The fixed and late calls pass false.
            HolsterApplier.Tick(processQueue: true);
            LayoutManager.Tick();
            HolsterMenu.Tick();
        }

        public override void OnFixedUpdate()
        {
            // Fixed-step ticks re-apply positions without processing the queue.
            HolsterApplier.Tick(processQueue: false);
        }

        public override void OnLateUpdate()
        {
            HolsterApplier.Tick(processQueue: false);   // re-apply after the game laid the rig out
            AvatarPreview.Tick();
        }

        public override void OnApplicationQuit()
        {
            // Writes any pending layout save before the game exits.
            LayoutManager.FlushPendingSave();
        }
    }
}
