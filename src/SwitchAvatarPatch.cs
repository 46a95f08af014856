using System;
using BoneLib;
using CustomHolsters.Holsters;
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace CustomHolsters
{
    /// <summary>
    /// Fires after the local player switches avatar, so the holsters are re-fitted to the new avatar.
    /// </summary>
    [HarmonyPatch(typeof(RigManager), nameof(RigManager.SwitchAvatar))]
    internal static class SwitchAvatarPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RigManager __instance)
        {
            try
            {
                // Other rigs also run SwitchAvatar. Only the local player's rig triggers a refit,
                // and errors never reach the game's switch.
                if (__instance != null && __instance == BoneLib.Player.RigManager)
                    Core.OnLocalAvatarSwitched();
            }
            catch (Exception) { }
        }
    }
}
