/*
 * Holds one holster layout as it is saved to and loaded from JSON: a few global settings, a map
 * from holster id to its placement, and a map from added-holster id to its description. Callers
 * read placements with Get, which never creates anything, or with GetOrCreate, which inserts an
 * empty placement. After loading, Sanitize repairs out-of-range or missing values, and before
 * saving, Prune drops entries that carry nothing but defaults. Clone makes a deep copy under a new
 * name, so edits to the copy never reach the original.
 */
using System;
using System.Collections.Generic;
using CustomHolsters.Holsters;
using UnityEngine;

namespace CustomHolsters.Layouts;

[Serializable]
public class HolsterLayout
{
    /// <summary>
    /// Save in LayoutManager stamps this value onto every layout it writes.
    /// </summary>
    public const int CurrentFormat = 2;

    public int FormatVersion = CurrentFormat;
    public string Name = "Default";
    public string ModVersion = "1.2.0";

    public bool ScaleWithAvatar = true;

    public bool FitToBody = true;

    public float GlobalGrabRadius = 1f;

    public Dictionary<string, HolsterPlacement> Holsters = new Dictionary<string, HolsterPlacement>();

    public Dictionary<string, ExtraHolster> Extras = new Dictionary<string, ExtraHolster>();

    public HolsterPlacement Get(string id)
    {
        // A null id returns null here, where TryGetValue would throw.
        return id != null && Holsters.TryGetValue(id, out var p) ? p : null;
    }

    public HolsterPlacement GetOrCreate(string id)
    {
        // A key that maps to null is replaced too, so the caller always gets a usable placement.
        if (!Holsters.TryGetValue(id, out var p) || p == null)
        {
            p = new HolsterPlacement();
            Holsters[id] = p;
        }

        return p;
    }

    public string NextExtraId()
    {
        // Both maps are checked because an added holster's placement is stored in Holsters under
        // the same id; with Added1 and Added2 taken, this returns Added3.
        for (int i = 1; i < int.MaxValue; i++)
        {
            var id = $"Added{i}";
            if (!Extras.ContainsKey(id) && !Holsters.ContainsKey(id)) return id;
        }

        return "Added" + DateTime.Now.Ticks;
    }

    public HolsterLayout Clone(string newName)
    {
        var copy = new HolsterLayout
        {
            Name = newName,
            ScaleWithAvatar = ScaleWithAvatar,
            FitToBody = FitToBody,
            GlobalGrabRadius = GlobalGrabRadius
        };
        // Null entries are skipped, and each placement and extra is cloned, so the copy shares no
        // objects with this layout.
        foreach (var kv in Holsters)
            if (kv.Value != null) copy.Holsters[kv.Key] = kv.Value.Clone();
        foreach (var kv in Extras)
            if (kv.Value != null) copy.Extras[kv.Key] = kv.Value.Clone();
        return copy;
    }

    /// <summary>Drops per-holster entries that are still the defaults, so files stay small.</summary>
    public void Prune()
    {
        var remove = new List<string>();
        foreach (var kv in Holsters)
            if (kv.Value == null || kv.Value.IsDefault && !Extras.ContainsKey(kv.Key)) remove.Add(kv.Key);
        // Keys are gathered first because removing from a dictionary while enumerating it throws.
        foreach (var k in remove) Holsters.Remove(k);
    }

    public void Sanitize()
    {
        Holsters ??= new Dictionary<string, HolsterPlacement>();
        Extras ??= new Dictionary<string, ExtraHolster>();
        // NaN and non-positive radii are reset before clamping, since NaN fails every comparison
        // and would pass through Clamp unchanged; infinity clamps to 5.
        if (float.IsNaN(GlobalGrabRadius) || GlobalGrabRadius <= 0f) GlobalGrabRadius = 1f;
        GlobalGrabRadius = Mathf.Clamp(GlobalGrabRadius, 0.1f, 5f);
        foreach (var p in Holsters.Values)
        {
            if (p == null) continue;
            p.Position ??= new Vec3();
            p.Rotation ??= new Vec3();
            if (float.IsNaN(p.GrabRadius) || p.GrabRadius <= 0f) p.GrabRadius = 1f;
            p.GrabRadius = Mathf.Clamp(p.GrabRadius, 0.1f, 5f);
            // A numeric anchor from the file that matches no enum member falls back to Hips.
            if (!Enum.IsDefined(typeof(BodyAnchor), p.Anchor)) p.Anchor = BodyAnchor.Hips;
            if (p.Fit != null && !p.Fit.IsValid) p.Fit = null;
            if (p.Label != null)
            {
                p.Label = HolsterNames.Clean(p.Label);
                // A label that cleans down to nothing becomes null, so IsDefault and the
                // write-when-not-null rule treat it as absent.
                if (p.Label.Length == 0) p.Label = null;
            }
        }
        var bad = new List<string>();
        foreach (var kv in Extras)
        {
            // Entries with no value or a blank key are removed after the loop, since the
            // dictionary can't change while it is enumerated.
            if (kv.Value == null || string.IsNullOrWhiteSpace(kv.Key))
            {
                bad.Add(kv.Key);
                continue;
            }

            // Old saves use kind names we have since renamed. Keep them
            // working instead of collapsing every one of them to pistol.
            kv.Value.Kind = ExtraKinds.Normalize(kv.Value.Kind);
            kv.Value.Name = HolsterNames.Clean(kv.Value.Name);
            // A name that cleans to empty gets one from its kind, for example "Gun Holster" for
            // LongGun.
            if (kv.Value.Name.Length == 0) kv.Value.Name = ExtraKinds.DefaultName(kv.Value.Kind);
        }
        foreach (var k in bad) Extras.Remove(k);
    }
}
