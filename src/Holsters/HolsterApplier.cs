/*
 * Places the rig's holster targets at poses stored in the current layout, where each pose is
 * relative to a body anchor frame, and converts between anchor-local placements and world poses in
 * both directions. The edit entry points capture a world pose into a placement and then call
 * NotifyEdited. NotifyEdited flags grab radii for reapplication and schedules that slot's held
 * items to be reseated 0.4 s later. Tick writes each valid slot's target pose, or restores the
 * vanilla pose, and reapplies grab radii when they are flagged. When processQueue is true, Tick
 * also handles due reseats and refreshes the network broadcast at most every 0.25 s. Body-fit
 * shapes stored on placements let offsets be remapped when the body shape changes.
 */
using System.Collections.Generic;
using UnityEngine;
using CustomHolsters.Compat;
using CustomHolsters.Layouts;

namespace CustomHolsters.Holsters
{
    public static class HolsterApplier
    {
        /// <summary>
        /// Maps a slot id to the realtimeSinceStartup time at which its items should be reseated.
        /// Each id has at most one entry, so repeated edits push its due time later instead of
        /// queueing more reseats.
        /// </summary>
        private static readonly Dictionary<string, float> _reseatAt = new Dictionary<string, float>();

        /// <summary>
        /// When set, the next Tick calls ApplyGrabRadii, which clears it. It starts true so the
        /// first Tick applies radii.
        /// </summary>
        private static bool _grabDirty = true;

        /// <summary>
        /// Holds the enabled state seen by the previous Tick, and a change triggers a full regrab
        /// and reseat. It starts true, so a first Tick that finds the feature disabled counts as a
        /// change.
        /// </summary>
        private static bool _lastEnabled = true;

        /// <summary>
        /// Holds the time of the next FusionShare.UpdateBroadcast. It starts at zero, so the first
        /// queue-processing Tick refreshes at once.
        /// </summary>
        private static float _nextBroadcastRefresh;

        /// <summary>
        /// Holds the candidates searched by DefaultAnchorFor. Hips doubles as the fallback when no
        /// frame resolves.
        /// </summary>
        private static readonly BodyAnchor[] TorsoAnchors = new BodyAnchor[]
        {
            BodyAnchor.Hips,
            BodyAnchor.Spine,
            BodyAnchor.Chest,
            BodyAnchor.UpperChest
        };

        /// <summary>
        /// While true, Tick returns immediately and leaves targets wherever they last were.
        /// </summary>
        public static bool Suspended;

        /// <summary>
        /// Gives the multiplier applied to stored offsets: the avatar scale when the layout scales
        /// with the avatar, otherwise 1. It is also 1 when there is no layout.
        /// </summary>
        public static float OffsetScale
        {
            get
            {
                HolsterLayout current = LayoutManager.Current;
                if (current != null)
                {
                    if (!current.ScaleWithAvatar)
                    {
                        return 1f;
                    }
                    return AnchorResolver.AvatarScale;
                }
                return 1f;
            }
        }

        /// <summary>
        /// Returns the stored position mapped to the current body shape and scaled. On the first
        /// call under an active fit, a placement without a Fit records the current shape as its
        /// reference, marks the layout edited and returns the unmapped position. Later calls map
        /// from that stored Fit to the current shape.
        /// </summary>
        public static Vector3 LocalOffset(HolsterPlacement p)
        {
            Vector3 pos = p.Position.ToVector3();
            if (BodyFit.FitActive)
            {
                BodyShape shape = BodyFit.Get(p.Anchor);
                if (shape != null)
                {
                    if (p.Fit == null)
                    {
                        p.Fit = shape.Clone();
                        LayoutManager.MarkEdited();
                    }
                    else
                    {
                        pos = BodyFit.Map(pos, p.Fit, shape);
                    }
                }
            }
            return pos * OffsetScale;
        }

        /// <summary>
        /// World position is the anchor origin plus the anchor rotation applied to the scaled local
        /// offset, and world rotation is the anchor rotation times the stored Euler angles. It
        /// fails with zero and identity when p is null or the anchor frame is unavailable.
        /// </summary>
        public static bool TryComputeWorldPose(HolsterPlacement p, out Vector3 position, out Quaternion rotation)
        {
            if (p == null || !AnchorResolver.TryGetFrame(p.Anchor, out var origin, out var rot))
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }
            position = origin + rot * LocalOffset(p);
            rotation = rot * Quaternion.Euler(p.Rotation.ToVector3());
            return true;
        }

        /// <summary>
        /// Inverts TryComputeWorldPose. For example, with scale 2 and an unrotated anchor at the
        /// origin, world point (0,1,0) is stored as (0,0.5,0). Scale is floored at 0.01 to avoid
        /// dividing by zero. Fit is set to the current shape, so the stored position is already in
        /// that shape's terms. If the frame is unavailable, p is left unchanged.
        /// </summary>
        public static bool CaptureFromWorld(HolsterPlacement p, BodyAnchor anchor, Vector3 worldPos, Quaternion worldRot)
        {
            if (!AnchorResolver.TryGetFrame(anchor, out var origin, out var rot))
            {
                return false;
            }
            Quaternion inv = Quaternion.Inverse(rot);
            float scale = Mathf.Max(OffsetScale, 0.01f);
            p.Anchor = anchor;
            p.Position = new Vec3(inv * (worldPos - origin) / scale);
            p.Rotation = new Vec3(NormalizeEuler((inv * worldRot).eulerAngles));
            p.Fit = BodyFit.FitActive ? BodyFit.Get(anchor)?.Clone() : null;
            p.Moved = true;
            return true;
        }

        /// <summary>
        /// Re-expresses a moved placement's position in the current body shape and adopts that
        /// shape as its Fit, so later LocalOffset mapping has nothing left to change. It does
        /// nothing when the shape is unchanged.
        /// </summary>
        public static void Rebase(HolsterPlacement p)
        {
            if (p == null || !p.Moved || p.Fit == null || !BodyFit.FitActive)
            {
                return;
            }
            BodyShape current = BodyFit.Get(p.Anchor);
            if (current != null && !p.Fit.Same(current))
            {
                p.Position = new Vec3(BodyFit.Map(p.Position.ToVector3(), p.Fit, current));
                p.Fit = current.Clone();
            }
        }

        /// <summary>
        /// Rebases a clone so the stored placement itself is not modified.
        /// </summary>
        public static HolsterPlacement ForDisplay(HolsterPlacement p)
        {
            HolsterPlacement clone = p.Clone();
            Rebase(clone);
            return clone;
        }

        /// <summary>
        /// For each moved holster, records the current shape if none is stored, otherwise rebases
        /// it. The count includes every moved holster visited, even ones whose shape was unchanged.
        /// The layout is marked edited whenever it exists and fit is active, even when the count is
        /// 0.
        /// </summary>
        public static int RebaseAll()
        {
            HolsterLayout current = LayoutManager.Current;
            if (current == null || !BodyFit.FitActive)
            {
                return 0;
            }
            int count = 0;
            foreach (HolsterPlacement holster in current.Holsters.Values)
            {
                if (holster != null && holster.Moved)
                {
                    if (holster.Fit == null)
                    {
                        holster.Fit = BodyFit.Get(holster.Anchor)?.Clone();
                    }
                    else
                    {
                        Rebase(holster);
                    }
                    count++;
                }
            }
            LayoutManager.MarkEdited();
            return count;
        }

        public static Vector3 NormalizeEuler(Vector3 e)
        {
            return new Vector3(Wrap(e.x), Wrap(e.y), Wrap(e.z));
        }

        /// <summary>
        /// Wraps into the range -180 to 180 and rounds to 0.01 degree. For example, 270 becomes -90
        /// and -190 becomes 170.
        /// </summary>
        public static float Wrap(float angle)
        {
            angle %= 360f;
            if (angle > 180f)
            {
                angle -= 360f;
            }
            if (angle < -180f)
            {
                angle += 360f;
            }
            return Mathf.Round(angle * 100f) / 100f;
        }

        /// <summary>
        /// Prefers the moved placement's computed pose. Built-in slots and invalid extras otherwise
        /// fall back to the captured vanilla pose, while valid extras use their target's live
        /// transform.
        /// </summary>
        public static void GetCurrentWorldPose(HolsterSlot slot, out Vector3 position, out Quaternion rotation)
        {
            HolsterPlacement lp = LayoutManager.Current != null ? LayoutManager.Current.Get(slot.Id) : null;
            if (lp == null || !lp.Moved || !TryComputeWorldPose(lp, out position, out rotation))
            {
                if (!slot.IsExtra || !slot.IsValid)
                {
                    position = slot.VanillaWorldPosition;
                    rotation = slot.VanillaWorldRotation;
                }
                else
                {
                    position = slot.Target.position;
                    rotation = slot.Target.rotation;
                }
            }
        }

        /// <summary>
        /// Picks the torso anchor whose origin is nearest to the slot by squared distance.
        /// </summary>
        public static BodyAnchor DefaultAnchorFor(HolsterSlot slot)
        {
            Vector3 pos = slot.IsExtra ? slot.Target.position : slot.VanillaWorldPosition;
            BodyAnchor best = BodyAnchor.Hips;
            float bestDist = float.MaxValue;
            foreach (BodyAnchor a in TorsoAnchors)
            {
                if (AnchorResolver.TryGetFrame(a, out var origin, out _))
                {
                    float d = (origin - pos).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = a;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Needs a current layout. An unmoved slot has its current pose frozen into the placement
        /// under the nearest torso anchor, so starting an edit does not visibly move it. Unlike the
        /// other edit calls, it does not call NotifyEdited.
        /// </summary>
        public static HolsterPlacement BeginEdit(HolsterSlot slot)
        {
            HolsterPlacement p = LayoutManager.Current.GetOrCreate(slot.Id);
            if (!p.Moved)
            {
                GetCurrentWorldPose(slot, out var pos, out var rot);
                CaptureFromWorld(p, DefaultAnchorFor(slot), pos, rot);
            }
            else
            {
                Rebase(p);
            }
            return p;
        }

        /// <summary>
        /// Keeps the slot's world pose and only changes the anchor it is stored relative to.
        /// </summary>
        public static void Reanchor(HolsterSlot slot, BodyAnchor anchor)
        {
            GetCurrentWorldPose(slot, out var pos, out var rot);
            CaptureFromWorld(LayoutManager.Current.GetOrCreate(slot.Id), anchor, pos, rot);
            NotifyEdited(slot);
        }

        /// <summary>
        /// A moved placement keeps its anchor, while an unmoved one takes the anchor nearest the
        /// new position. A null rotation keeps the current one.
        /// </summary>
        public static void PlaceAt(HolsterSlot slot, Vector3 worldPos, Quaternion? worldRot)
        {
            GetCurrentWorldPose(slot, out _, out var curRot);
            HolsterPlacement p = LayoutManager.Current.GetOrCreate(slot.Id);
            BodyAnchor anchor = p.Moved ? p.Anchor : AnchorResolver.Nearest(worldPos);
            CaptureFromWorld(p, anchor, worldPos, worldRot ?? curRot);
            NotifyEdited(slot);
        }

        /// <summary>
        /// Clearing Moved makes the next Tick restore the vanilla pose. The per-slot grab
        /// multiplier is reset only on request, and extras are also sent back to their default
        /// spot.
        /// </summary>
        public static void ResetSlot(HolsterSlot slot, bool resetGrabRadius)
        {
            HolsterPlacement p = LayoutManager.Current.Get(slot.Id);
            if (p != null)
            {
                p.Moved = false;
                p.Position = new Vec3();
                p.Rotation = new Vec3();
                p.Fit = null;
                if (resetGrabRadius)
                {
                    p.GrabRadius = 1f;
                }
            }
            if (slot.IsExtra)
            {
                ExtraHolsters.ApplyDefaultSpot(slot);
            }
            NotifyEdited(slot);
        }

        public static void NotifyEdited(HolsterSlot slot)
        {
            LayoutManager.MarkEdited();
            _grabDirty = true;
            if (slot != null)
            {
                _reseatAt[slot.Id] = Time.realtimeSinceStartup + 0.4f;
            }
        }

        public static void NotifyAllEdited()
        {
            LayoutManager.MarkEdited();
            OnLayoutReplaced();
        }

        /// <summary>
        /// Schedules every registered slot for a reseat 0.4 s from now and flags grab radii.
        /// </summary>
        public static void OnLayoutReplaced()
        {
            _grabDirty = true;
            float due = Time.realtimeSinceStartup + 0.4f;
            foreach (HolsterSlot slot in HolsterRegistry.Slots)
            {
                _reseatAt[slot.Id] = due;
            }
        }

        public static void MarkGrabDirty()
        {
            _grabDirty = true;
        }

        /// <summary>
        /// Suspension or an unready registry skips all work, including queued reseats.
        /// </summary>
        public static void Tick(bool processQueue)
        {
            if (Suspended || !HolsterRegistry.Ready)
            {
                return;
            }
            HolsterLayout layout = LayoutManager.Current;
            // Overrides apply only when the setting is on, a layout exists and anchors are
            // calibrated.
            bool enabled = Settings.Enabled.Value && layout != null && AnchorResolver.IsCalibrated;
            if (enabled != _lastEnabled)
            {
                _lastEnabled = enabled;
                _grabDirty = true;
                OnLayoutReplaced();
            }
            foreach (HolsterSlot slot in HolsterRegistry.Slots)
            {
                if (!slot.IsValid)
                {
                    continue;
                }
                // When disabled, p is null, so every overridden slot is restored to vanilla.
                HolsterPlacement p = enabled ? layout.Get(slot.Id) : null;
                // A moved placement whose anchor frame cannot be resolved also falls through to
                // the restore branch.
                if (p != null && p.Moved && TryComputeWorldPose(p, out var pos, out var rot))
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
                ApplyGrabRadii(enabled ? layout : null);
            }
            if (!processQueue)
            {
                return;
            }
            if (_reseatAt.Count > 0)
            {
                ProcessReseatQueue();
            }
            float now = Time.realtimeSinceStartup;
            if (now >= _nextBroadcastRefresh)
            {
                _nextBroadcastRefresh = now + 0.25f;
                FusionShare.UpdateBroadcast();
            }
        }

        /// <summary>
        /// Each radius is the global multiplier times the slot's own multiplier, which defaults to
        /// 1, clamped to 0.05 through 25. For example, 2 times 0.5 gives 1. A null layout sets
        /// every valid slot to 1.
        /// </summary>
        private static void ApplyGrabRadii(HolsterLayout layout)
        {
            _grabDirty = false;
            foreach (HolsterSlot slot in HolsterRegistry.Slots)
            {
                if (slot.IsValid)
                {
                    float radius = 1f;
                    if (layout != null)
                    {
                        HolsterPlacement p = layout.Get(slot.Id);
                        radius = layout.GlobalGrabRadius * (p?.GrabRadius ?? 1f);
                    }
                    slot.ApplyGrabRadius(Mathf.Clamp(radius, 0.05f, 25f));
                }
            }
        }

        /// <summary>
        /// Due ids are collected here first because _reseatAt cannot be modified while it is being
        /// enumerated. The list is reused on each call.
        /// </summary>
        private static readonly List<string> _due = new List<string>();

        /// <summary>
        /// Due entries leave the queue whether or not anything is done for them, and empty or
        /// missing slots are simply dropped.
        /// </summary>
        private static void ProcessReseatQueue()
        {
            float now = Time.realtimeSinceStartup;
            _due.Clear();
            foreach (KeyValuePair<string, float> kv in _reseatAt)
            {
                if (now >= kv.Value)
                {
                    _due.Add(kv.Key);
                }
            }
            bool inLobby = FusionCompat.InLobby;
            for (int i = 0; i < _due.Count; i++)
            {
                string id = _due[i];
                _reseatAt.Remove(id);
                HolsterSlot slot = HolsterRegistry.Find(id);
                if (slot == null || !slot.IsValid || !slot.HasItem)
                {
                    continue;
                }
                if (inLobby)
                {
                    // In a lobby, only built-in slots are reseated when FusionShare is patched,
                    // and only when their hide state changes.
                    if (FusionShare.Patched && !slot.IsExtra)
                    {
                        bool hide = FusionShare.ShouldHide(slot);
                        if (hide && !slot.NetHidden)
                        {
                            slot.ReseatItems(ReseatMode.NetworkHide);
                        }
                        else if (!hide && slot.NetHidden)
                        {
                            slot.ReseatItems(ReseatMode.NetworkShow);
                        }
                        slot.NetHidden = hide;
                    }
                }
                else if (Settings.ReseatHolsteredItems.Value)
                {
                    slot.ReseatItems(ReseatMode.Local);
                }
            }
        }

        public static void ClearQueue()
        {
            _reseatAt.Clear();
        }
    }
}
