using System.Collections.Generic;
using static CustomHolsters.Core;
using CustomHolsters.Holsters;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>One step of a loadout: where to find a holster, which spot to put it in, and what to call it.</summary>
public sealed class LoadoutEntry
{
    // Which holster to change: by the role it already has, or a new one to add.
    // With a Role set, AddKind is the kind to add when no holster has that role.
    public HolsterRole? Role;
    /// <summary>
    /// With Role set, a null AddKind means nothing is added when no holster has that role.
    /// </summary>
    public string AddKind;

    // The spot to move it to (see Presets.Find). Null for entries
    // that only rename, or - for an added holster - only appear.
    public string Spot;

    // The label to give it. Null leaves whatever the holster is called.
    public string Name;
}

/// <summary>
/// One loadout: a name, a few words about it, and what it does, in the order
/// listed. Built with the construction methods below so the list further down stays readable.
/// </summary>
public sealed class Loadout
{
    public string Name;
    public string Description;
    public readonly List<LoadoutEntry> Entries = new List<LoadoutEntry>();

    public Loadout(string name, string description)
    {
        Name = name;
        Description = description;
    }

    /// <summary>Moves the holster in this role to a spot, and gives it this name.</summary>
    public Loadout Move(HolsterRole role, string spot, string name, string fallbackKind = null)
    {
        // fallbackKind is used only when no unused holster has the role.
        Entries.Add(new LoadoutEntry { Role = role, Spot = spot, Name = name, AddKind = fallbackKind });
        return this;
    }

    /// <summary>Renames the holster in this role without moving it.</summary>
    public Loadout Label(HolsterRole role, string name) => Move(role, null, name);

    /// <summary>Adds a holster that isn't there by default, in a spot, with a name.</summary>
    public Loadout Add(string kind, string spot, string name)
    {
        Entries.Add(new LoadoutEntry { AddKind = kind, Spot = spot, Name = name });
        return this;
    }

    /// <summary>How many of the entries add a holster rather than moving one.</summary>
    public int AddedCount
    {
        get
        {
            int n = 0;
            // Only entries with no Role are counted. A Move with a fallback kind can still add a
            // holster without being counted here.
            foreach (var e in Entries) if (e.Role == null) n++;
            return n;
        }
    }
}

/// <summary>
/// Applies loadouts to whatever avatar is worn: each one makes a layout named
/// after it, with every holster in the spot the loadout wants.
/// </summary>
public static class Loadouts
{
    private const string Pistol = ExtraKinds.Sidearm;
    private const string AnyGun = ExtraKinds.LongGun;

    /// <summary>The preset loadouts below.</summary>
    public static readonly List<Loadout> All = new List<Loadout>
    {
        new Loadout("Gunslinger", "Two pistols low on the thighs for a fast draw, long guns on the back.")
            .Move(HolsterRole.LeftHip, "Left Thigh (Outer)", "Left Pistol", Pistol)
            .Move(HolsterRole.RightHip, "Right Thigh (Outer)", "Right Pistol", Pistol)
            .Label(HolsterRole.LeftBack, "Rifle").Label(HolsterRole.RightBack, "Shotgun"),

        new Loadout("Cowboy", "Twin revolvers on the hips and a rifle across the back.")
            .Move(HolsterRole.LeftHip, "Left Hip", "Left Revolver", Pistol)
            .Move(HolsterRole.RightHip, "Right Hip", "Right Revolver", Pistol)
            .Move(HolsterRole.CenterBack, "Back Center", "Rifle", AnyGun),

        new Loadout("Operator", "Chest rig: pistol on the chest, backup at the hip, mags on the belt.")
            .Move(HolsterRole.RightHip, "Chest Right", "Pistol", Pistol)
            .Move(HolsterRole.LeftHip, "Left Front Hip", "Backup Pistol", Pistol)
            .Move(HolsterRole.Ammo, "Front Belt", "Mags")
            .Label(HolsterRole.LeftBack, "Primary").Label(HolsterRole.RightBack, "Secondary"),

        new Loadout("Commando", "Pistols on the front of both thighs and an extra SMG on the lower back.")
            .Move(HolsterRole.LeftHip, "Left Thigh (Front)", "Left Pistol", Pistol)
            .Move(HolsterRole.RightHip, "Right Thigh (Front)", "Right Pistol", Pistol)
            .Label(HolsterRole.LeftBack, "Rifle").Label(HolsterRole.RightBack, "Shotgun")
            .Add(AnyGun, "Lower Back", "SMG"),

        new Loadout("Spy", "Concealed carry: small of the back, ankle and sleeve.")
            .Move(HolsterRole.RightHip, "Lower Back", "Hidden Pistol", Pistol)
            .Move(HolsterRole.LeftHip, "Left Front Hip", "Knife", Pistol)
            .Add(Pistol, "Left Shin", "Ankle Gun")
            .Add(Pistol, "Left Forearm", "Sleeve Gun"),

        new Loadout("Minimalist", "One pistol and one rifle, both right where your hands are.")
            .Move(HolsterRole.RightHip, "Right Front Hip", "Pistol", Pistol)
            .Label(HolsterRole.RightBack, "Rifle")
            .Move(HolsterRole.Ammo, "Left Front Hip", "Mags"),

        new Loadout("Arsenal", "Holsters everywhere: 8 extra slots on top of the normal ones.")
            .Add(Pistol, "Left Thigh (Outer)", "Left Thigh Pistol")
            .Add(Pistol, "Right Thigh (Outer)", "Right Thigh Pistol")
            .Add(Pistol, "Chest Left", "Left Chest Pistol")
            .Add(Pistol, "Chest Right", "Right Chest Pistol")
            .Add(Pistol, "Left Shin", "Left Ankle Gun")
            .Add(Pistol, "Right Shin", "Right Ankle Gun")
            .Add(AnyGun, "Lower Back", "Lower Back Gun")
            .Add(AnyGun, "Back Center", "Center Back Gun"),

        new Loadout("Floating Armory", "Guns hover around you like a weapon wheel.")
            .Add(AnyGun, "Floating Left", "Left Rack")
            .Add(AnyGun, "Floating Right", "Right Rack")
            .Add(AnyGun, "Floating Overhead", "Overhead Rack")
            .Add(Pistol, "Floating In Front", "Front Pistol"),
    };

    /// <summary>
    /// Applies a loadout: makes a new layout named after it, with every holster
    /// moved to the spot it asks for. Returns the name of the layout that now
    /// holds it, or null when nothing could be done (the reason is filled in).
    /// </summary>
    public static string Apply(Loadout loadout, out int done, out int missed, out string error)
    {
        done = 0; missed = 0; error = null;
        // A null loadout gets the same message as an unready level.
        if (loadout == null || !HolsterRegistry.Ready || !AnchorResolver.IsCalibrated)
        {
            error = "Load into a level first.";
            return null;
        }

        // Adding holsters has to be allowed right now.
        if (loadout.AddedCount > 0 && !ExtraHolsters.Allowed)
        {
            error = "This loadout adds holsters, which are off right now: " + ExtraHolsters.BlockedReason + ".";
            return null;
        }

        // CreateNew writes the current layout first if there are edits pending,
        // so nothing a player did is silently dropped.
        var name = LayoutManager.CreateNew(loadout.Name);

        // A holster can only take one step - using it for two would send it
        // straight into the other spot - and added ones are handed out whole,
        // so neither is offered to a later step.
        var used = new HashSet<HolsterSlot>();
        foreach (var e in loadout.Entries)
        {
            try
            {
                // The role is tried first. AddKind is used only when no unused holster fills that
                // role.
                var slot = e.Role != null ? FindRole(e.Role.Value, used) : null;
                if (slot == null && e.AddKind != null)
                {
                    slot = ExtraHolsters.Add(e.AddKind, null, out var why);
                    // Only the first failure reason is kept; later ones are dropped.
                    if (slot == null && error == null) error = why;
                }

                // A step with no holster counts as missed, and the remaining steps still run.
                if (slot == null) { missed++; continue; }
                used.Add(slot);

                // With no spot, or no preset found for the name, the holster stays put. It can
                // still be renamed and counts as done.
                var spot = e.Spot != null ? Presets.Find(e.Spot) : null;
                if (spot != null) Presets.Apply(slot, spot);
                if (!string.IsNullOrEmpty(e.Name)) HolsterNames.Set(slot, e.Name);
                done++;
            }
            catch (System.Exception ex)
            {
                // A step that throws counts as missed, and the rest of the loadout still runs.
                missed++;
                Log.Warning($"Loadout '{loadout.Name}' step failed: {ex.Message}");
            }
        }

        HolsterApplier.NotifyAllEdited();
        // One save at the end writes all the steps together. The name is returned even when every
        // step missed.
        LayoutManager.Save();
        return name;
    }

    /// <summary>The holster with this role, skipping any already handed out.</summary>
    public static HolsterSlot FindRole(HolsterRole role, HashSet<HolsterSlot> used)
    {
        foreach (var slot in HolsterRegistry.Slots)
        {
            // Added holsters and invalid slots never fill a role.
            if (slot.IsExtra || !slot.IsValid) continue;
            if (used != null && used.Contains(slot)) continue;

            if (role == HolsterRole.Ammo)
            {
                if (!slot.IsAmmoPouch) continue;
                return slot;
            }

            if (slot.IsAmmoPouch) continue; // a pouch is never a gun holster

            var t = slot.Accepts;
            // Back takes precedence over hip, and hip over sidearm. A slot that accepts nothing
            // counts as back. LongGun slots without LongGunBack are the ones LeftBack, RightBack
            // and CenterBack take.
            bool back = (t & SlotType.LongGunBack) != 0 || t == 0;
            bool hip = !back && (t & SlotType.LongGun) != 0;
            bool sidearm = !back && !hip && (t & SlotType.Sidearm) != 0;
            int side = Side(slot);

            // The first matching slot in registry order wins.
            bool match = role switch
            {
                HolsterRole.Head => back,
                HolsterRole.LeftHip => sidearm && side < 0,
                HolsterRole.RightHip => sidearm && side > 0,
                HolsterRole.LeftBack => hip && side < 0,
                HolsterRole.RightBack => hip && side > 0,
                HolsterRole.CenterBack => hip && side == 0,
                _ => false,
            };
            if (match) return slot;
        }
        return null;
    }

    /// <summary>-1 / 0 / +1: left, down the middle, or right of the avatar.</summary>
    private static int Side(HolsterSlot slot)
    {
        // Side on the avatar is measured sideways off the hips' frame.
        if (!AnchorResolver.TryGetFrame(BodyAnchor.Hips, out var at, out var orient))
            return HolsterRegistry.SideOf(slot.LegacyId ?? slot.Id); // no calibration: the name is all there is
        // The offset from the hips is projected onto the hips' right axis, so a positive value
        // means the avatar's right.
        float across = Vector3.Dot(slot.VanillaWorldPosition - at, orient * Vector3.right);
        // The dead zone grows with avatar size. At scale 1.2 it is 0.06, so an offset of -0.04
        // counts as the middle and -0.07 counts as left.
        float dead = 0.05f * AnchorResolver.AvatarScale;
        if (across < -dead) return -1;
        if (across > dead) return 1;
        return 0;
    }
}
