using System.Collections;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using CustomHolsters.Compat;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using CustomHolsters.Menu;
using CustomHolsters.Preview;
using UnityEngine;

namespace CustomHolsters
{
    /// <summary>
    /// Custom Holsters - reposition any holster on an avatar, layout by layout.
    ///
    /// This mod re-applies a per-avatar layout every time an avatar comes up.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Holds the running setup coroutine so a new request stops the old one; null means no
        /// setup is in flight.
        /// </summary>
        private object _setupRoutine;

        public static Core Instance { get; private set; }
        /// <summary>
        /// Only valid after OnInitializeMelon has set Instance; earlier use throws.
        /// </summary>
        public static MelonLogger.Instance Log => Instance.LoggerInstance;

        public override void OnInitializeMelon()
        {
            Instance = this;
            Settings.Init();
            LayoutManager.Init();

            // Subscribed once here; the handlers live for the life of the mod.
            Hooking.OnLevelLoaded += OnLevelLoaded;
            Hooking.OnLevelUnloaded += OnLevelUnloaded;

            Log.Msg($"Custom Holsters 1.0.1 loaded. " +
                    $"Layouts: {LayoutManager.LayoutDir}");
        }

        public override void OnLateInitializeMelon()
        {
            // Runs after every mod has initialised, so the compat check can see whether Fusion is
            // loaded.
            FusionCompat.Init();
            BuildMenuSafe();
        }

        private static void BuildMenuSafe()
        {
            // A menu failure is logged and swallowed so it can never stop the mod from loading or
            // a level from starting.
            try { HolsterMenu.Build(); }
            catch (System.Exception ex) { Log.Error($"Failed to build BoneMenu page: {ex}"); }
        }

        // ------------------------------------------------------------ lifecycle

        void OnLevelLoaded(LevelInfo info)
        {
            // BoneMenu's page is re-created for every level.
            BuildMenuSafe();

            // The rig exists by the time this runs; the avatar takes a couple more frames.
            ScheduleSetup(false);
        }

        void OnLevelUnloaded()
        {
            // Flushed before the registry is cleared so a pending edit is written while its layout
            // is still current.
            LayoutManager.FlushPendingSave();
            AvatarPreview.Destroy();
            HolsterApplier.ClearQueue();
            // The rig dies with the level; any live reference is now garbage.
            HolsterRegistry.Clear(restoreVanilla: false);
            AnchorResolver.Clear();
        }

        /// <summary>Called when the local rig's avatar is SWITCHED mid-session (see SwitchAvatarPatch).</summary>
        internal static void OnLocalAvatarSwitched()
        {
            // Instance is null before initialisation; a switch that early is ignored.
            if (Instance != null)
                Instance.ScheduleSetup(avatarChanged: true);
        }

        /// <summary>Waits for the rig to settle, captures vanilla state and applies the
        /// active layout for the current avatar.</summary>
        public void ScheduleSetup(bool avatarChanged)
        {
            // Restarting instead of queueing means only the latest avatar is set up; rapid
            // switches collapse into one run.
            if (_setupRoutine != null)
                MelonCoroutines.Stop(_setupRoutine);
            _setupRoutine = MelonCoroutines.Start(SetupRoutine(avatarChanged));
        }

        IEnumerator SetupRoutine(bool avatarChanged)
        {
            // Applying is held off while the rig is half-built; every exit path below must clear
            // this flag again.
            HolsterApplier.Suspended = true;

            // Let the rig finish assembling its avatar and body.
            for (int i = 0; i < 3; i++)
                yield return null;
            // A real-time wait of 0.35 s on top of three frames, so it holds even when time scale
            // is zero or paused.
            float until = Time.realtimeSinceStartup + 0.35f;
            while (Time.realtimeSinceStartup < until)
                yield return null;

            RigManager rig = Player.RigManager;
            // No rig yet: unsuspend and give up; OnUpdate schedules again once a rig appears.
            if (rig == null)
            {
                HolsterApplier.Suspended = false;
                _setupRoutine = null;
                yield break;
            }

            try
            {
                // A different rig means every cached holster reference is stale, so the registry
                // is rebuilt from scratch.
                if (HolsterRegistry.Rig != rig)
                {
                    HolsterRegistry.Scan(rig);
                }
                else
                {
                    // Same rig: return everything to vanilla so the new avatar is measured
                    // against the body as the game built it, not against our previous edit.
                    foreach (var slot in HolsterRegistry.Slots)
                        if (slot.IsValid && slot.Overridden)
                            slot.RestoreVanilla();

                    // Re-bind the rig's body slots to the avatar they now serve.
                    try
                    {
                        // Both checks guard against the rig being torn down during the wait above.
                        if (rig.avatar != null && rig.physicsRig != null)
                            rig.physicsRig.SetBodySlot(rig.avatar);
                    }
                    catch (System.Exception) { /* never fatal */ }

                    // Must follow RestoreVanilla and SetBodySlot, or the "vanilla" pose captured
                    // would be our own previous edit.
                    HolsterRegistry.RecaptureVanilla();
                }

                // Anchors are calibrated after vanilla capture and before the layout is chosen,
                // since placements resolve against them.
                AnchorResolver.Calibrate(rig);

                // Names and migration run once per registry; a migrated layout is saved at once so
                // the change is not lost.
                if (!HolsterRegistry.NamesAssigned)
                {
                    HolsterRegistry.AssignLocationNames();
                    if (HolsterRegistry.Migrate(LayoutManager.Current))
                        LayoutManager.Save();
                }

                // Now know which avatar this is.
                string barcode = "";
                string title = "";
                try
                {
                    // Any failure leaves barcode and title as empty strings, which LayoutManager
                    // receives unchanged.
                    barcode = rig.AvatarCrate.Barcode.ID;
                    title = rig.AvatarCrate.Crate != null ? rig.AvatarCrate.Crate.Title : barcode;
                }
                catch (System.Exception) { }

                LayoutManager.OnAvatarChanged(barcode, title);
                // Called even when the layout did not change, because the rig's holsters were just
                // reset to vanilla.
                HolsterApplier.OnLayoutReplaced();
            }
            catch (System.Exception ex)
            {
                Log.Error($"Holster setup failed: {ex}");
            }

            // Reached after both success and a caught failure, so the applier is never left
            // suspended.
            HolsterApplier.Suspended = false;
            HolsterMenu.OnRigReady();

            // The preview copies the avatar's meshes and bones, so it must be rebuilt for the new
            // body.
            if (AvatarPreview.IsVisible)
                AvatarPreview.Rebuild();
            _setupRoutine = null;
        }

        // ------------------------------------------------------------ main loop

        public override void OnUpdate()
        {
            // The rig can change without OnLevelLoaded ever firing. Catch it here instead.
            RigManager rig = Player.RigManager;
            // Skipped while a setup is running, which itself may be waiting on this same rig.
            if (rig != null && rig != HolsterRegistry.Rig && _setupRoutine == null)
            {
                // The old rig is gone, so nothing is restored onto it.
                HolsterRegistry.Clear(restoreVanilla: false);
                ScheduleSetup(avatarChanged: false);
            }

            HolsterApplier.Tick(isUpdate: true);
            LayoutManager.Tick();
            HolsterMenu.Tick();
        }

        public override void OnFixedUpdate()
        {
            // Ticked in both FixedUpdate and LateUpdate so a pose the game resets in physics or
            // animation is applied again before render.
            HolsterApplier.Tick(isUpdate: false);
        }

        public override void OnLateUpdate()
        {
            HolsterApplier.Tick(isUpdate: false);
            AvatarPreview.Tick();
        }

        public override void OnApplicationQuit()
        {
            // Quitting does not unload the level, so the pending save is flushed here as well.
            LayoutManager.FlushPendingSave();
        }
    }

    /// <summary>
    /// Detects a local avatar switch. Postfixed so it fires once the switch returns.
    /// </summary>
    [HarmonyPatch(typeof(RigManager), nameof(RigManager.SwitchAvatar))]
    internal static class SwitchAvatarPatch
    {
        /// <summary>
        /// Postfix runs after SwitchAvatar returns, once the new avatar is in place.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(RigManager __instance)
        {
            try
            {
                // Remote players' rigs also switch avatars; only the local one triggers setup.
                if (__instance != null && __instance == Player.RigManager)
                    Core.OnLocalAvatarSwitched();
            }
            catch (System.Exception) { }
        }
    }
}
