// Stand-in for the multiplayer mod (Fusion): a mod the loader registers, a lobby the host joins
// and leaves, the slot messages it sends when the game's receivers take in or let go of an item
// (it hears of them by patching the receiver, as a mod does), and the stream of held items' poses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0", "Fusion stand-in")]

namespace LabFusion
{
    public class FusionMod : MelonMod { }

    public static class Lobby
    {
        public static bool InLobby { get; private set; }

        /// <summary>What was sent to the lobby, oldest first, until the host reads it.</summary>
        public static readonly List<string> Sent = new List<string>();

        /// <summary>Each streamed item's last pose and when it was sent.</summary>
        public static readonly Dictionary<string, (Vector3 Position, float Time)> Streamed = new Dictionary<string, (Vector3, float)>();

        public static void Join()
        {
            InLobby = true;
            Sent.Add("joined a lobby");
        }

        public static void Leave()
        {
            InLobby = false;
            Streamed.Clear();
            Sent.Add("left the lobby");
        }
    }

    public static class SlotMessages
    {
        /// <summary>Tells the lobby that a holster took in (or let go of) an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Send(InventorySlotReceiver receiver, InteractableHost item, bool inserted)
        {
            if (!Lobby.InLobby) return;
            string holster = receiver.transform.parent != null ? receiver.transform.parent.name : receiver.name;
            Lobby.Sent.Add((inserted ? "slot insert: " : "slot remove: ") + item.name + (inserted ? " into " : " from ") + holster);
        }
    }

    public static class ItemStream
    {
        /// <summary>Streams an item's pose like an item held in the hand.</summary>
        public static void Send(InteractableHost item, Vector3 position, Quaternion rotation)
        {
            if (Lobby.InLobby) Lobby.Streamed[item.name] = (position, Time.realtimeSinceStartup);
        }
    }

    [HarmonyPatch(typeof(InventorySlotReceiver), nameof(InventorySlotReceiver.InsertInSlot))]
    internal static class InsertPatch
    {
        private static void Postfix(InventorySlotReceiver __instance, InteractableHost host)
        {
            if (host != null && __instance._weaponHost == host) SlotMessages.Send(__instance, host, true);
        }
    }

    [HarmonyPatch(typeof(InventorySlotReceiver), nameof(InventorySlotReceiver.DropWeapon))]
    internal static class DropPatch
    {
        private static void Prefix(InventorySlotReceiver __instance)
        {
            if (__instance._weaponHost != null) SlotMessages.Send(__instance, __instance._weaponHost, false);
        }
    }
}
