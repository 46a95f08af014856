using System;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace CustomHolsters.Compat;

// Lets other players see items where the holsters really are: Fusion is not told of insertions
// into holsters the mod moved or added, and those items are streamed like an item in the hand.
public static class FusionShare
{
    public static bool Patched { get; private set; }

    // How many holstered items the last UpdateBroadcast streamed.
    public static int BroadcastCount { get; private set; }

    public static void Init(Harmony harmony)
    {
        if (!FusionCompat.Loaded) return;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(LabFusion.SlotMessages), nameof(LabFusion.SlotMessages.Send)),
                prefix: new HarmonyMethod(typeof(FusionShare), nameof(SendPrefix)));
            Patched = true;
        }
        catch (Exception ex) { Core.Log.Warning("Couldn't hook Fusion's holster messages; sharing is off: " + ex.Message); }
    }

    // Returning false skips Fusion's message: an insertion into an added or hidden holster.
    private static bool SendPrefix(InventorySlotReceiver receiver, bool inserted)
    {
        if (!inserted) return true;
        var slot = HolsterRegistry.FindByReceiver(receiver);
        return slot == null || !slot.IsExtra && !ShouldHide(slot);
    }

    // In a lobby, with the mod on and sharing on, a built-in holster the layout moved is hidden.
    public static bool ShouldHide(HolsterSlot slot)
    {
        if (slot == null || slot.IsExtra || !FusionCompat.InLobby) return false;
        if (!Settings.Enabled.Value || !Settings.ShareWithEveryone.Value) return false;
        var p = LayoutManager.Current?.Get(slot.Id);
        return p != null && p.Moved;
    }

    public static void UpdateBroadcast()
    {
        int count = 0;
        if (Patched && FusionCompat.InLobby)
        {
            foreach (var slot in HolsterRegistry.Slots)
            {
                if (!slot.IsValid || !(slot.IsExtra ? Settings.ExtrasInFusion.Value : ShouldHide(slot))) continue;
                foreach (var r in slot.Receivers)
                {
                    if (r == null || r._weaponHost == null) continue;
                    var item = r._weaponHost.transform;
                    LabFusion.ItemStream.Send(r._weaponHost, item.position, item.rotation);
                    count++;
                }
            }
        }
        BroadcastCount = count;
    }
}
