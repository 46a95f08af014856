using System.Collections.Generic;
using CustomHolsters.Layouts;

namespace CustomHolsters.Holsters;

/// <summary>
/// Left/right mirroring of placements across the body's middle. Partners are found by the "Left"/
/// "Right" in their ids (<see cref="HolsterRegistry.FindMirrorPartner"/>); a holster without one is
/// mirrored onto itself.
/// </summary>
public static class Mirroring
{
    /// <summary>
    /// Writes the mirror of the holster's placement onto its partner, or onto itself when it has
    /// none. Returns the holster written.
    /// </summary>
    public static HolsterSlot MirrorToOpposite(HolsterSlot slot)
    {
        var layout = LayoutManager.Current;
        if (slot == null || layout == null) return slot;

        // BeginEdit captures an unmoved holster where it sits, so there is a placement to mirror.
        var mirrored = Mirror(HolsterApplier.BeginEdit(slot));
        var target = HolsterRegistry.FindMirrorPartner(slot) ?? slot;
        Write(mirrored, layout.GetOrCreate(target.Id));
        HolsterApplier.NotifyEdited(target);
        return target;
    }

    /// <summary>
    /// Every holster on <paramref name="side"/> (-1 left, 1 right) that has a partner hands the
    /// partner its mirrored placement, or sends it back to vanilla when it is not moved itself.
    /// Returns how many partners were written.
    /// </summary>
    public static int CopySide(int side)
    {
        var layout = LayoutManager.Current;
        if (layout == null) return 0;

        int count = 0;
        foreach (var slot in HolsterRegistry.Slots)
        {
            if (HolsterRegistry.SideOf(slot.Id) != side) continue;
            var partner = HolsterRegistry.FindMirrorPartner(slot);
            if (partner == null) continue;

            var source = layout.Get(slot.Id);
            if (source != null && source.Moved)
            {
                Write(Mirror(source), layout.GetOrCreate(partner.Id));
                HolsterApplier.NotifyEdited(partner);
            }
            else
            {
                HolsterApplier.ResetSlot(partner, false);
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Pairs swap mirrored placements and every other moved holster is mirrored in place, all
    /// from the layout as it was before; flipping twice gives the layout back.
    /// </summary>
    public static void FlipWholeLayout()
    {
        var layout = LayoutManager.Current;
        if (layout == null) return;

        var before = new Dictionary<string, HolsterPlacement>();
        foreach (var slot in HolsterRegistry.Slots)
        {
            var p = layout.Get(slot.Id);
            if (p != null && p.Moved) before[slot.Id] = Mirror(p);
        }

        foreach (var slot in HolsterRegistry.Slots)
        {
            var source = HolsterRegistry.FindMirrorPartner(slot) ?? slot;
            if (before.TryGetValue(source.Id, out var mirrored))
            {
                Write(mirrored, layout.GetOrCreate(slot.Id));
            }
            else if (before.ContainsKey(slot.Id))
            {
                // Its partner was at the vanilla spot, so this one goes there too.
                HolsterApplier.ResetSlot(slot, false);
            }
        }
        HolsterApplier.NotifyAllEdited();
    }

    /// <summary>
    /// The placement reflected across the body's middle: the opposite anchor, the sideways offset
    /// negated, and yaw and roll negated (a reflection in x turns Euler (x, y, z) into (x, -y, -z)).
    /// The fit snapshot goes along.
    /// </summary>
    private static HolsterPlacement Mirror(HolsterPlacement p)
    {
        var m = p.Clone();
        m.Anchor = BodyAnchorUtil.Mirror(p.Anchor);
        // 0f - v rather than -v, so a zero stays 0 and is not saved as -0.
        m.Position.x = 0f - p.Position.x;
        m.Rotation.y = 0f - p.Rotation.y;
        m.Rotation.z = 0f - p.Rotation.z;
        return m;
    }

    /// <summary>Copies the pose of a placement; the target keeps its own label and grab radius.</summary>
    private static void Write(HolsterPlacement from, HolsterPlacement to)
    {
        to.Moved = from.Moved;
        to.Anchor = from.Anchor;
        to.Position = from.Position.Clone();
        to.Rotation = from.Rotation.Clone();
        to.Fit = from.Fit?.Clone();
    }
}
