using System;
using System.Collections.Generic;
using CustomHolsters.Holsters;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// The carry spots of Quick Place, the loadouts and the added holsters' default spots. Offsets are
/// metres on the 1.76 m reference body, in the anchor's frame (x right, y up, z forward; on a limb,
/// y points up the limb), so layouts scale them with the avatar like any other placement.
/// </summary>
public static class Presets
{
    // Holster ids as LocationNamer names the vanilla ones, for copying their angles.
    private const string LeftHip = "LeftHip";
    private const string RightHip = "RightHip";
    private const string LeftBack = "LeftBack";
    private const string RightBack = "RightBack";

    /// <summary>Every spot, in menu order, grouped.</summary>
    public static readonly List<HolsterPreset> All = new List<HolsterPreset>
    {
        new HolsterPreset("Belt", "Left Hip", BodyAnchor.Hips, -0.16f, -0.02f, 0.02f, LeftHip, -1),
        new HolsterPreset("Belt", "Right Hip", BodyAnchor.Hips, 0.16f, -0.02f, 0.02f, RightHip, 1),
        new HolsterPreset("Belt", "Left Front Hip", BodyAnchor.Hips, -0.10f, -0.02f, 0.13f, LeftHip, -1),
        new HolsterPreset("Belt", "Right Front Hip", BodyAnchor.Hips, 0.10f, -0.02f, 0.13f, RightHip, 1),
        new HolsterPreset("Belt", "Front Belt", BodyAnchor.Hips, 0f, 0f, 0.15f),

        new HolsterPreset("Back", "Lower Back", BodyAnchor.Hips, 0f, 0.04f, -0.15f),
        new HolsterPreset("Back", "Back Center", BodyAnchor.UpperChest, 0f, 0f, -0.15f),

        new HolsterPreset("Chest", "Chest Left", BodyAnchor.Chest, -0.10f, 0.02f, 0.14f, LeftHip, -1),
        new HolsterPreset("Chest", "Chest Right", BodyAnchor.Chest, 0.10f, 0.02f, 0.14f, RightHip, 1),

        new HolsterPreset("Legs", "Left Thigh (Outer)", BodyAnchor.LeftThigh, -0.11f, -0.14f, 0f, LeftHip, -1),
        new HolsterPreset("Legs", "Right Thigh (Outer)", BodyAnchor.RightThigh, 0.11f, -0.14f, 0f, RightHip, 1),
        new HolsterPreset("Legs", "Left Thigh (Front)", BodyAnchor.LeftThigh, 0f, -0.16f, 0.10f, LeftHip, -1),
        new HolsterPreset("Legs", "Right Thigh (Front)", BodyAnchor.RightThigh, 0f, -0.16f, 0.10f, RightHip, 1),
        new HolsterPreset("Legs", "Left Shin", BodyAnchor.LeftShin, -0.07f, -0.22f, 0f, LeftHip, -1),
        new HolsterPreset("Legs", "Right Shin", BodyAnchor.RightShin, 0.07f, -0.22f, 0f, RightHip, 1),

        new HolsterPreset("Arms", "Left Forearm", BodyAnchor.LeftForearm, -0.05f, -0.12f, 0.04f, LeftHip, -1),

        new HolsterPreset("Floating", "Floating Left", BodyAnchor.Chest, -0.55f, 0f, 0.10f, LeftBack, -1),
        new HolsterPreset("Floating", "Floating Right", BodyAnchor.Chest, 0.55f, 0f, 0.10f, RightBack, 1),
        new HolsterPreset("Floating", "Floating Overhead", BodyAnchor.Head, 0f, 0.45f, 0f),
        new HolsterPreset("Floating", "Floating In Front", BodyAnchor.Chest, 0f, 0.05f, 0.50f),
    };

    /// <summary>Group names in the order they first appear in <see cref="All"/>.</summary>
    public static List<string> Groups()
    {
        var groups = new List<string>();
        foreach (var preset in All)
        {
            if (!groups.Contains(preset.Group)) groups.Add(preset.Group);
        }
        return groups;
    }

    /// <summary>The spot of that name (ignoring case), or null.</summary>
    public static HolsterPreset Find(string name)
    {
        foreach (var preset in All)
        {
            if (string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase)) return preset;
        }
        return null;
    }

    /// <summary>
    /// Moves the holster to the spot in the current layout, turned like the OrientationFrom
    /// holster when the rig has one, else as it is turned now. Does nothing before calibration.
    /// </summary>
    public static void Apply(HolsterSlot slot, HolsterPreset preset)
    {
        var layout = LayoutManager.Current;
        if (slot == null || preset == null || layout == null
            || !AnchorResolver.TryGetFrame(preset.Anchor, out var origin, out var frame))
        {
            return;
        }

        HolsterApplier.GetCurrentWorldPose(slot, out _, out var rotation);
        var from = preset.OrientationFrom != null ? HolsterRegistry.Find(preset.OrientationFrom) : null;
        if (from != null && from.IsValid)
        {
            HolsterApplier.GetCurrentWorldPose(from, out _, out rotation);
        }

        // Going through the world pose lets CaptureFromWorld store the offset as given, with the
        // fit snapshot of the body it was placed on, and mark the placement moved.
        var position = origin + frame * (preset.Position * HolsterApplier.OffsetScale);
        HolsterApplier.CaptureFromWorld(layout.GetOrCreate(slot.Id), preset.Anchor, position, rotation);
        HolsterApplier.NotifyEdited(slot);
    }
}
