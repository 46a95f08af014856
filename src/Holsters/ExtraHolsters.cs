using CustomHolsters.Layouts;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CustomHolsters.Holsters;

// Holster slots the player adds (menu -> Add holster). Each one is a stripped copy of an existing
// holster, so holstering, drawing, sizing and saving all work through the same receivers with no
// special cases.
public static class ExtraHolsters
{
    public static int Count
    {
        // Counts live copies. This can be lower than DefinedCount while blocked or after a failed
        // creation.
        get { int n = 0; foreach (var s in HolsterRegistry.Slots) if (s.IsExtra) n++; return n; }
    }

    public static int DefinedCount => LayoutManager.Current?.Extras.Count ?? 0;

    // Non-null if added holsters can't work right now: the mod is off, or in a Fusion lobby
    // they are turned off in the settings or can't be synced.
    public static string BlockedReason
    {
        get
        {
            if (!Settings.Enabled.Value) return "mod disabled";
            if (Compat.FusionCompat.InLobby)
            {
                if (!Settings.ExtrasInFusion.Value) return "off in Fusion (setting)";
                if (!Compat.FusionShare.Patched) return "this Fusion version can't sync them";
            }
            return null;
        }
    }

    public static bool Allowed => BlockedReason == null;

    // Keeps the live slots in step with LayoutManager.Current.Extras: creates missing copies and
    // removes extras with no (or a changed) definition.
    public static void Sync()
    {
        // Before a rig exists and anchors are calibrated, nothing is created or removed.
        if (HolsterRegistry.Rig == null || !AnchorResolver.IsCalibrated) return;
        var layout = LayoutManager.Current;
        // When blocked, defs is null, so every live extra is destroyed. The layout definitions
        // stay and come back once allowed again.
        var defs = Allowed && layout != null ? layout.Extras : null;

        bool changed = false;
        var slots = HolsterRegistry.Slots;
        // Walked backwards so RemoveAt doesn't skip the next slot.
        for (int i = slots.Count - 1; i >= 0; i--)
        {
            var s = slots[i];
            if (!s.IsExtra) continue;
            // A changed kind destroys the slot here. The loop below then recreates it under the
            // same id with the new kind.
            if (defs == null || !s.IsValid || !defs.TryGetValue(s.Id, out var def)
                || ExtraKinds.Normalize(def.Kind) != s.ExtraKind)
            {
                Destroy(s);
                slots.RemoveAt(i);
                changed = true;
            }
        }

        if (defs != null)
        {
            // Shorter keys first, then ordinal, so "9" sorts before "10". This fixes creation
            // order and the order slots appear in the list.
            foreach (var kv in defs.OrderBy(kv => kv.Key.Length).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (HolsterRegistry.Find(kv.Key) != null) continue;
                var slot = Create(kv.Key, kv.Value);
                // A failed copy keeps its definition and is retried on the next Sync.
                if (slot == null) continue;
                slots.Add(slot);
                changed = true;
                // A defined placement wins over the kind's default spot.
                var place = layout.Get(kv.Key);
                if (place == null || !place.Moved) ApplyDefaultSpot(slot);
            }
        }

        // Dependents are only refreshed when a slot was actually added or removed.
        if (changed)
        {
            HolsterApplier.OnLayoutReplaced();
            Menu.HolsterMenu.OnHolstersChanged();
            if (Preview.AvatarPreview.IsVisible) Preview.AvatarPreview.Rebuild();
        }
    }

    // Adds a holster of `kind` (next to `copyFrom` when given, else at the kind's default spot);
    // returns the new slot or null with `error` set. Parts come from an existing holster of the kind.
    public static HolsterSlot Add(string kind, HolsterSlot copyFrom, out string error)
    {
        error = null;
        var layout = LayoutManager.Current;
        if (layout == null || HolsterRegistry.Rig == null || !AnchorResolver.IsCalibrated)
        {
            error = "Load into a level first.";
            return null;
        }
        var blocked = BlockedReason;
        if (blocked != null) { error = "Added holsters are off: " + blocked + "."; return null; }
        kind = ExtraKinds.Normalize(kind);
        // Checked before writing to the layout, so an impossible add leaves the layout untouched.
        if (FindTemplate(kind) == null)
        {
            error = "Couldn't find a " + ExtraKinds.Pretty(kind).ToLowerInvariant() + " holster on this avatar to copy.";
            return null;
        }

        // The definition must exist before Sync, which creates slots only from layout.Extras.
        string id = layout.NextExtraId();
        layout.Extras[id] = new ExtraHolster { Name = HolsterNames.Unique(ExtraKinds.DefaultName(kind), null), Kind = kind };
        if (copyFrom != null && copyFrom.IsValid)
        {
            // Start where the copy is now, just out to the right side, so it's easy to drag into place.
            HolsterApplier.GetCurrentWorldPose(copyFrom, out var wp, out var wq);
            var src = layout.Get(copyFrom.Id);
            var anchor = src != null && src.Moved ? src.Anchor : HolsterApplier.DefaultAnchorFor(copyFrom);
            var side = AnchorResolver.TryGetFrame(anchor, out _, out var rot) ? rot * Vector3.right : Vector3.right;
            var p = layout.GetOrCreate(id);
            // The offset is 6 cm times avatar scale along the anchor's right axis, e.g. 7.2 cm at
            // scale 1.2. It uses world right when no frame is available.
            HolsterApplier.CaptureFromWorld(p, anchor, wp + side * (0.06f * AnchorResolver.AvatarScale), wq);
            p.GrabRadius = src != null ? src.GrabRadius : 1f;
        }
        Sync();
        var slot = HolsterRegistry.Find(id);
        if (slot == null)
        {
            // Both entries are rolled back so a failed add leaves the layout as it was.
            layout.Extras.Remove(id);
            layout.Holsters.Remove(id);
            error = "Couldn't create the holster (see MelonLoader log).";
            return null;
        }
        HolsterApplier.NotifyEdited(slot);
        return slot;
    }

    public static void Remove(HolsterSlot slot)
    {
        var layout = LayoutManager.Current;
        if (slot == null || !slot.IsExtra || layout == null) return;
        // Dropping the definition is what makes the following Sync destroy the live copy.
        layout.Extras.Remove(slot.Id);
        layout.Holsters.Remove(slot.Id);
        Sync();
        HolsterApplier.NotifyAllEdited();
    }

    public static int RemoveAll()
    {
        var layout = LayoutManager.Current;
        if (layout == null) return 0;
        int n = layout.Extras.Count;
        // The ids are copied before Clear. The return counts definitions, not live slots.
        foreach (var id in layout.Extras.Keys.ToList()) layout.Holsters.Remove(id);
        layout.Extras.Clear();
        Sync();
        HolsterApplier.NotifyAllEdited();
        return n;
    }

    // Long guns go to the back, everything else to the front of the belt.
    public static void ApplyDefaultSpot(HolsterSlot slot)
    {
        // Without the preset, the slot stays at the template's pose.
        var preset = Presets.Find(slot.ExtraKind == ExtraKinds.LongGun ? "Back Center" : "Front Belt");
        if (preset != null) Presets.Apply(slot, preset);
    }

    // Tears down the added holsters in `slots` and removes them from the list.
    public static void DestroyAll(List<HolsterSlot> slots)
    {
        for (int i = slots.Count - 1; i >= 0; i--)
            if (slots[i].IsExtra) { Destroy(slots[i]); slots.RemoveAt(i); }
    }

    private static void Destroy(HolsterSlot slot)
    {
        try
        {
            if (slot.IsValid) slot.DropAll();
            if (slot.Owner != null) UnityEngine.Object.Destroy(slot.Owner);
        }
        catch (Exception ex) { Core.Log.Warning("Couldn't remove added holster " + slot.Id + ": " + ex.Message); }
        // Cleared even if teardown threw, so the slot no longer points at the object.
        slot.Owner = null;
        slot.Target = null;
    }

    // The best live holster to copy for a kind, preferring one that isn't holding an item.
    public static HolsterSlot FindTemplate(string kind)
    {
        HolsterSlot best = null;
        int bestScore = 0;
        foreach (var s in HolsterRegistry.Slots)
        {
            if (s.IsExtra || s.IsAmmoPouch || !s.IsValid || s.Receivers.Count == 0) continue;
            var accepts = s.Accepts;
            // A slot accepting melee is skipped even if it also accepts guns.
            if ((accepts & Il2CppSLZ.Marrow.SlotType.WeaponMelee) != 0) continue;  // never copy a melee slot
            // For example, an empty long-gun slot scores 5 and an empty SMG-only slot scores 3. A
            // pistol-only slot scores 4, and one that takes pistols among other types scores 1.
            // With the strict > below, ties keep the first slot found.
            int score = kind == ExtraKinds.LongGun
                ? ((accepts & Il2CppSLZ.Marrow.SlotType.WeaponLongGun) != 0 ? 4
                  : (accepts & Il2CppSLZ.Marrow.SlotType.WeaponSMG) != 0 ? 2 : 0)
                : accepts == Il2CppSLZ.Marrow.SlotType.WeaponPistol ? 4
                : (accepts & Il2CppSLZ.Marrow.SlotType.WeaponPistol) != 0 ? 1 : 0;
            if (score == 0) continue;
            if (!s.HasItem) score++;  // prefer one that isn't holding something
            if (score > bestScore) { bestScore = score; best = s; }
        }
        return best;
    }

    // ----- building a copy ------------------------------------------------------------

    // Copies the template holster as a new live slot: the copy loses its interaction hosts,
    // entities, joints and bodies and keeps its receivers.
    private static HolsterSlot Create(string id, ExtraHolster def)
    {
        var kind = ExtraKinds.Normalize(def.Kind);
        var template = FindTemplate(kind);
        if (template == null)
        {
            Core.Log.Warning("No " + kind + " holster to copy for added holster " + id);
            return null;
        }

        // The copy is made under an inactive object so it doesn't wake up before it is stripped.
        var spawner = new GameObject("[Custom Holsters] Spawner");
        spawner.SetActive(false);
        GameObject clone = null;
        try
        {
            var src = template.Target;
            // worldPositionStays keeps the template's world pose under the spawner.
            clone = UnityEngine.Object.Instantiate(src.gameObject, spawner.transform, true);
            clone.name = "[Custom Holsters] " + id;
            Strip(clone);
            // Unparented at the template's pose; the layout places it from here.
            clone.transform.SetParent(null, true);
            clone.transform.SetPositionAndRotation(src.position, src.rotation);

            var slot = new HolsterSlot
            {
                Id = id, LegacyId = id,
                DisplayName = "Added " + ExtraKinds.Pretty(kind) + " Holster",
                Target = clone.transform, IsExtra = true, ExtraKind = kind,
                Owner = clone
            };
            foreach (var r in clone.GetComponentsInChildren<Il2CppSLZ.Marrow.InventorySlotReceiver>(true))
                if (r != null) slot.Receivers.Add(r);
            // Throwing routes through the catch block, which destroys the half-built copy.
            if (slot.Receivers.Count == 0) throw new InvalidOperationException("copied holster has no receiver");
            slot.CaptureVanilla();
            slot.CollectTriggers();
            return slot;
        }
        catch (Exception ex)
        {
            Core.Log.Error("Failed to create added holster " + id + ": " + ex);
            if (clone != null) UnityEngine.Object.Destroy(clone);
            return null;
        }
        finally
        {
            // Runs on the success path too, after the copy has left it.
            UnityEngine.Object.Destroy(spawner);
        }
    }

    // Removes the interaction hosts, entities, joints and bodies of the copy and makes its
    // rigidbodies kinematic. Receivers stay, emptied of any slotted weapon.
    private static void Strip(GameObject copy)
    {
        foreach (var host in copy.GetComponentsInChildren<Il2CppSLZ.Marrow.InteractableHost>(true))
            DestroyObjectOrComponent(copy, host);
        foreach (var ent in copy.GetComponentsInChildren<Il2CppSLZ.Marrow.Interaction.MarrowEntity>(true))
            DestroyObjectOrComponent(copy, ent);
        // DestroyImmediate removes these now. A deferred Destroy would leave them on the copy
        // until frame end, after it is already unparented.
        foreach (var j in copy.GetComponentsInChildren<UnityEngine.Joint>(true)) SafeDestroyImmediate(j);
        foreach (var b in copy.GetComponentsInChildren<Il2CppSLZ.Marrow.Interaction.MarrowBody>(true))
            SafeDestroyImmediate(b);
        foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true))
            if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }

        foreach (var r in copy.GetComponentsInChildren<Il2CppSLZ.Marrow.InventorySlotReceiver>(true))
            if (r != null) { r._slottedWeapon = null; r._weaponHost = null; }
    }

    // On the copy's root only the component goes; on a child the whole child object goes.
    private static void DestroyObjectOrComponent(GameObject root, UnityEngine.Component component)
    {
        if (component == null) return;
        // Destroying the root's GameObject would destroy the whole copy, so only the component
        // goes there.
        if (component.gameObject == root) SafeDestroyImmediate(component);
        else SafeDestroyImmediate(component.gameObject);
    }

    private static void SafeDestroyImmediate(UnityEngine.Object obj)
    {
        // A failed removal is ignored so stripping continues with the rest.
        try { if (obj != null) UnityEngine.Object.DestroyImmediate(obj); }
        catch (Exception) { }
    }
}
