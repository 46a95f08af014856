using System.Collections.Generic;
using CustomHolsters.Layouts;
using CustomHolsters.Compat;
using UnityEngine;

namespace CustomHolsters.Holsters;

/// <summary>
/// Pushes layout placements onto live holsters and manages the edit transactions the settings page
/// drives: capture a placement relative to an anchor, re-seat items, clamp grab radii.
/// </summary>
public static class HolsterApplier
{
    /// <summary>Pause holster writes (the gear editor serialises the rig while holsters are reparented).</summary>
    public static bool Suspended;

    /// <summary>
    /// Factor applied to the positional offset so it keeps its relative distance to sized bones.
    /// 1.0 when scaling is off or the reference avatar is worn.
    ///
    /// The holster rotation is left exact.
    /// </summary>
    public static float OffsetScale
    {
        // The offset scale follows the avatar only when the current layout opts in; with no layout
        // it is 1.
        get
        {
            var layout = LayoutManager.Current;
            if (layout == null || !layout.ScaleWithAvatar)
            {
                return 1f;
            }

            return AnchorResolver.AvatarScale;
        }
    }

    /// <summary>World pose for a placement on the current avatar; false if its anchor is unbound.</summary>
    public static bool TryComputeWorldPose(HolsterPlacement p, out Vector3 position, out Quaternion rotation)
    {
        if (p == null || !AnchorResolver.TryGetFrame(p.Anchor, out var origin, out var frame))
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            return false;
        }

        // Only the offset scales: at scale 0.5 a stored 0.2 m becomes 0.1 m along the frame, while
        // rotation stays exact.
        position = origin + frame * (p.Position.ToVector3() * OffsetScale);
        rotation = frame * Quaternion.Euler(p.Rotation.ToVector3());
        return true;
    }

    /// <summary>
    /// Normalises euler angles to a stable canonical representative so a quaternion round-trip does not
    /// store e.g. 359.87 instead of -0.13 (same orientation, double the digits).
    /// </summary>
    public static Vector3 NormalizeEuler(Vector3 e) => new(Wrap(e.x), Wrap(e.y), Wrap(e.z));

    public static float Wrap(float angle)
    {
        // Example: 539.87 becomes 179.87, and 359.87 becomes -0.13; the value is also rounded to
        // 0.01 degrees.
        angle %= 360f;
        if (angle > 180f) angle -= 360f;
        if (angle < -180f) angle += 360f;
        return Mathf.Round(angle * 100f) / 100f;
    }

    /// <summary>
    /// Converts a world pose into the anchor's local frame and stores it on the placement.
    /// Rotation is unmodified (holster frames follow the muscle for limb anchors); only the
    /// positional part is normalised by the avatar height so the layout is body-size independent.
    /// </summary>
    public static bool CaptureFromWorld(HolsterPlacement p, BodyAnchor anchor, Vector3 worldPos, Quaternion worldRot)
    {
        if (!AnchorResolver.TryGetFrame(anchor, out var origin, out var frame))
        {
            return false;
        }

        var inverse = Quaternion.Inverse(frame);

        // Store in the effective (scaled) space so the holster stays at the same relative spot; for the
        // exact avatar OffsetScale is 1 and this is unchanged.
        var scale = Mathf.Max(OffsetScale, 0.01f);
        p.Anchor = anchor;
        p.Position = new Vec3(inverse * (worldPos - origin) / scale);
        // The anchor is written before Moved, so TryComputeWorldPose reads the same frame the pose
        // was captured in.
        p.Rotation = new Vec3(NormalizeEuler((inverse * worldRot).eulerAngles));
        p.Moved = true;
        return true;
    }

    /// <summary>Where a slot currently sits in world space (layout pose, else vanilla).</summary>
    public static void GetCurrentWorldPose(HolsterSlot slot, out Vector3 position, out Quaternion rotation)
    {
        var placement = LayoutManager.Current?.Get(slot.Id);
        if (placement != null && placement.Moved && TryComputeWorldPose(placement, out position, out rotation))
        {
            return;
        }

        position = slot.VanillaWorldPosition;
        rotation = slot.VanillaWorldRotation;
    }

    /// <summary>
    /// The torso anchor closest to the slot's vanilla spot on the wearer. The reference avatar is
    /// already sized to the vanilla setup, so this recovers the original intent (back of the waist →
    /// Spine, ribs → Chest, shoulder straps → Upper Chest) regardless of avatar height.
    /// </summary>
    public static BodyAnchor DefaultAnchorFor(HolsterSlot slot)
    {
        var vanilla = slot.VanillaWorldPosition;
        var best = BodyAnchor.Hips;
        var bestDist = float.MaxValue;

        // Only torso anchors are considered, so a default never binds to a limb that moves.
        foreach (var anchor in TorsoAnchors)
        {
            if (!AnchorResolver.TryGetFrame(anchor, out var pos, out _))
            {
                continue;
            }

            var d = (pos - vanilla).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = anchor;
            }
        }

        return best;
    }

    /// <summary>
    /// Starts editing a slot: pins the holster at its current world pose as an explicit placement,
    /// so the first nudge is a nudge and not a teleport back to the vanilla socket.
    /// </summary>
    public static HolsterPlacement BeginEdit(HolsterSlot slot)
    {
        // Throws if no layout is loaded; callers need LayoutManager.Current to be set.
        var placement = LayoutManager.Current.GetOrCreate(slot.Id);
        if (!placement.Moved)
        {
            CaptureFromWorld(placement, DefaultAnchorFor(slot), slot.VanillaWorldPosition, slot.VanillaWorldRotation);
        }

        return placement;
    }

    /// <summary>Re-captures the slot relative to a different anchor, keeping it visually still.</summary>
    public static void Reanchor(HolsterSlot slot, BodyAnchor anchor)
    {
        GetCurrentWorldPose(slot, out var pos, out var rot);
        CaptureFromWorld(LayoutManager.Current.GetOrCreate(slot.Id), anchor, pos, rot);
        NotifyEdited(slot);
    }

    /// <summary>Snaps the slot to an explicit world pose and re-captures it against the nearest anchor.</summary>
    public static void PlaceAt(HolsterSlot slot, Vector3 worldPos, Quaternion? worldRot)
    {
        GetCurrentWorldPose(slot, out _, out var currentRot);
        var placement = LayoutManager.Current.GetOrCreate(slot.Id);
        // A slot that has already moved keeps its anchor; only a slot that has never moved snaps
        // to the nearest body anchor.
        var anchor = placement.Moved ? placement.Anchor : AnchorResolver.Nearest(worldPos);
        CaptureFromWorld(placement, anchor, worldPos, worldRot ?? currentRot);
        NotifyEdited(slot);
    }

    public static void ResetSlot(HolsterSlot slot, bool resetGrabRadius)
    {
        var placement = LayoutManager.Current.Get(slot.Id);
        if (placement != null)
        {
            // Clearing Moved makes Tick restore the vanilla transform on the next frame; the
            // zeroed values are not applied.
            placement.Moved = false;
            placement.Position = new Vec3();
            placement.Rotation = new Vec3();
            if (resetGrabRadius)
            {
                placement.GrabRadius = 1f;
            }
        }

        NotifyEdited(slot);
    }

    public static void NotifyEdited(HolsterSlot slot)
    {
        LayoutManager.MarkEdited();
        _grabDirty = true;

        if (slot != null)
        {
            // The re-seat runs 0.4 s of real time after the last edit; later edits push it back,
            // so dragging does not re-seat every frame.
            _reseatAt[slot.Id] = Time.realtimeSinceStartup + 0.4f;
        }
    }

    public static void NotifyAllEdited()
    {
        LayoutManager.MarkEdited();
        OnLayoutReplaced();
    }

    /// <summary>Layout (or the enabled flag) changed: re-apply grabs and re-seat holstered items.</summary>
    public static void OnLayoutReplaced()
    {
        _grabDirty = true;
        var due = Time.realtimeSinceStartup + 0.4f;

        foreach (var slot in HolsterRegistry.Slots)
        {
            _reseatAt[slot.Id] = due;
        }
    }

    /// <summary>Force a grab-radius refresh on the next tick.</summary>
    public static void MarkGrabDirty() => _grabDirty = true;

    private static bool _grabDirty = true;
    private static bool _lastEnabled = true;

    /// <summary>
    /// Drives every slot once per frame: writes target transforms for moved slots, restores the
    /// rest, clamps grab radii when dirty and runs the re-seat queue. Cheap when nothing changed.
    /// </summary>
    public static void Tick(bool processQueue)
    {
        if (Suspended || !HolsterRegistry.Ready)
        {
            return;
        }

        var layout = LayoutManager.Current;
        // An uncalibrated rig counts as disabled, so holsters revert to vanilla until an avatar is
        // bound.
        var effective = Settings.Enabled.Value && layout != null && AnchorResolver.IsCalibrated;

        // Turning mod-holsters off (or on) restores transforms and resets grab radii together,
        // in the same tick.
        if (effective != _lastEnabled)
        {
            _lastEnabled = effective;
            _grabDirty = true;
            // This queues a re-seat for every slot, so items follow the jump between layout and
            // vanilla poses.
            OnLayoutReplaced();
        }

        foreach (var slot in HolsterRegistry.Slots)
        {
            if (!slot.IsValid)
            {
                continue;
            }

            var placement = effective ? layout.Get(slot.Id) : null;

            if (placement != null && placement.Moved && TryComputeWorldPose(placement, out var pos, out var rot))
            {
                slot.Target.SetPositionAndRotation(pos, rot);
                slot.Overridden = true;
            }
            else if (slot.Overridden)
            {
                slot.RestoreVanilla();
            }
        }

        if (_grabDirty)
        {
            // With the mod off, a null layout resets every radius to 1.
            ApplyGrabRadii(effective ? layout : null);
        }

        if (processQueue && _reseatAt.Count > 0)
        {
            ProcessReseatQueue();
        }
    }

    private static void ApplyGrabRadii(HolsterLayout layout)
    {
        _grabDirty = false;
        foreach (var slot in HolsterRegistry.Slots)
        {
            if (!slot.IsValid)
            {
                continue;
            }

            float radius = 1f;
            if (layout != null)
            {
                var placement = layout.Get(slot.Id);
                // Example: a global radius of 2 with a slot radius of 0.5 gives 1; the result is
                // clamped to 0.05–25.
                radius = layout.GlobalGrabRadius * (placement != null ? placement.GrabRadius : 1f);
            }

            slot.ApplyGrabRadius(Mathf.Clamp(radius, 0.05f, 25f));
        }
    }

    private static readonly Dictionary<string, float> _reseatAt = new();
    private static readonly List<string> _due = new();

    private static void ProcessReseatQueue()
    {
        var now = Time.realtimeSinceStartup;
        _due.Clear();

        // Due ids are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        foreach (var kv in _reseatAt)
        {
            if (now >= kv.Value)
            {
                _due.Add(kv.Key);
            }
        }

        foreach (var id in _due)
        {
            // Entries are removed even when re-seating is off or in a lobby, so they never fire
            // later.
            _reseatAt.Remove(id);
            if (!Settings.ReseatHolsteredItems.Value || FusionCompat.InLobby)
            {
                continue;
            }

            var slot = HolsterRegistry.Find(id);
            if (slot != null && slot.IsValid && slot.HasItem)
            {
                slot.ReseatItems();
            }
        }
    }

    public static void ClearQueue() => _reseatAt.Clear();

    private static readonly BodyAnchor[] TorsoAnchors =
    {
        BodyAnchor.Hips, BodyAnchor.Spine, BodyAnchor.Chest, BodyAnchor.UpperChest
    };
}
