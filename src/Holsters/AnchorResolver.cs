using Il2CppSLZ.Marrow;
using UnityEngine;

namespace CustomHolsters.Holsters;

/// <summary>
/// Resolves <see cref="BodyAnchor"/> values to live world frames on the current avatar.
///
/// A <see cref="RigManager"/> is built per avatar, so <see cref="Calibrate"/> must be re-run on
/// each rig rebuild.
///
/// Limb anchors bind to bones and steer by the limb segment direction, so a holster glued to an
/// upper arm turns as the arm swings. Torso anchors use a body frame (yaw from the pelvis) so a
/// chest/belt pose ignores where the player happens to be looking.
/// </summary>
public static class AnchorResolver
{
    /// <summary>Bone/rig-derived world offsets and heights are scaled by the avatar height.</summary>
    public const float ReferenceHeight = 1.76f;

    /// <summary>
    /// One calibrated bone per anchor; Correction turns the bone's live rotation into the anchor
    /// frame captured at calibration.
    /// </summary>
    private sealed class Binding
    {
        public Transform Bone;
        public Transform LimbEnd;       // when set, steer by the limb segment between Bone and LimbEnd
        public Quaternion Correction;   // maps a pose stored in the anchor's frame onto Bone
        public bool UseRawRotation;     // anchor rotation follows the bone unmodified
    }

    /// <summary>
    /// Indexed by the enum's integer value, so this assumes BodyAnchor values run from 0 without
    /// gaps.
    /// </summary>
    private static readonly Binding[] _bindings = new Binding[System.Enum.GetValues(typeof(BodyAnchor)).Length];

    private static Transform _root;
    private static float _scale = 1f;
    private static bool _humanoid;

    public static bool IsCalibrated { get; private set; }
    public static bool IsHumanoid => _humanoid;
    public static Transform Root => _root;
    /// <summary>Current avatar height factor (1.0 at <see cref="ReferenceHeight"/>).</summary>
    public static float AvatarScale => _scale;

    public static void Clear()
    {
        for (var i = 0; i < _bindings.Length; i++)
        {
            _bindings[i] = null;
        }

        _root = null;
        _scale = 1f;
        _humanoid = false;
        IsCalibrated = false;
    }

    /// <summary>Rebuild all bindings from a freshly created avatar. Safe to call repeatedly.</summary>
    public static void Calibrate(RigManager rig)
    {
        // Clearing first means a null rig or a missing bone leaves that anchor unbound instead of
        // holding a transform from the previous avatar.
        Clear();
        if (rig == null)
        {
            return;
        }

        var avatar = rig.avatar;
        var physics = rig.physicsRig;

        _root = avatar != null ? avatar.transform : rig.transform;

        var height = avatar != null ? avatar.height : ReferenceHeight;
        // Heights below 0.1 or NaN fall back to the reference, so the scale stays finite and
        // non-zero.
        if (float.IsNaN(height) || height < 0.1f)
        {
            height = ReferenceHeight;
        }

        // Example: a 0.88 m avatar gives 0.88 / 1.76 = 0.5, so stored offsets are halved on that
        // body.
        _scale = Mathf.Clamp(height / ReferenceHeight, 0.1f, 25f);

        var animator = avatar != null ? avatar.GetComponent<Animator>() : null;
        if (animator == null && avatar != null)
        {
            animator = avatar.GetComponentInChildren<Animator>(true);
        }

        _humanoid = animator != null && animator.isHuman;

        var pelvis = physics != null ? physics.m_pelvis : null;
        var chest = physics != null ? physics.m_chest : null;
        var head = physics != null ? physics.m_head : null;

        Transform headset = null;

        // TryCast across the interop boundary may throw for other controller rig types; the
        // headset then stays null.
        try
        {
            var open = rig.ControllerRig != null ? rig.ControllerRig.TryCast<OpenControllerRig>() : null;
            if (open != null)
            {
                headset = open.headset;
            }
        }
        catch (System.Exception)
        {
            // Non-open controller rigs just leave head at the physics head.
        }

        // Humanoid bone lookup; every bone falls back to the rig joint or the avatar root so calibration
        // never leaves a binding empty even on exotic rigs.
        Transform Bone(HumanBodyBones b)
        {
            // Without a humanoid animator every lookup yields null and the First chains fall
            // through to the physics rig joints or the root.
            if (!_humanoid)
            {
                return null;
            }

            return animator.GetBoneTransform(b);
        }

        // Each bone falls back to the one below it, so a missing UpperChest binds to Chest, Spine
        // or Hips, and to the root as a last resort.
        var hipsBone = First(Bone(HumanBodyBones.Hips), pelvis, _root);
        var spineBone = First(Bone(HumanBodyBones.Spine), hipsBone);
        var chestBone = First(Bone(HumanBodyBones.Chest), chest, spineBone);
        var upperChestBone = First(Bone(HumanBodyBones.UpperChest), chestBone);
        var neckBone = First(Bone(HumanBodyBones.Neck), upperChestBone);
        var headBone = First(Bone(HumanBodyBones.Head), head, neckBone);

        // Captured once here, so every binding's Correction refers to the body yaw at calibration
        // time.
        var bodyRef = BodyRotation(physics);

        Set(BodyAnchor.Hips, hipsBone, null, bodyRef);
        Set(BodyAnchor.Spine, spineBone, null, bodyRef);
        Set(BodyAnchor.Chest, chestBone, null, bodyRef);
        Set(BodyAnchor.UpperChest, upperChestBone, null, bodyRef);
        Set(BodyAnchor.Neck, neckBone, null, bodyRef);
        Set(BodyAnchor.Head, headBone, null, bodyRef);

        if (headset != null)
        {
            // With a headset bound, the view anchor follows head look rotation directly and has no
            // body correction.
            _bindings[(int)BodyAnchor.HeadView] = new Binding { Bone = headset, UseRawRotation = true };
        }
        else
        {
            Set(BodyAnchor.HeadView, First(head, headBone), null, bodyRef);
        }

        Set(BodyAnchor.LeftShoulder, First(Bone(HumanBodyBones.LeftShoulder), Bone(HumanBodyBones.LeftUpperArm), upperChestBone), null, bodyRef);
        Set(BodyAnchor.RightShoulder, First(Bone(HumanBodyBones.RightShoulder), Bone(HumanBodyBones.RightUpperArm), upperChestBone), null, bodyRef);
        // Arm anchors with a missing bone end fall back to the upper chest; leg anchors fall back
        // to the hips.
        SetLimb(BodyAnchor.LeftUpperArm, Bone(HumanBodyBones.LeftUpperArm), Bone(HumanBodyBones.LeftLowerArm), upperChestBone, bodyRef);
        SetLimb(BodyAnchor.RightUpperArm, Bone(HumanBodyBones.RightUpperArm), Bone(HumanBodyBones.RightLowerArm), upperChestBone, bodyRef);
        SetLimb(BodyAnchor.LeftForearm, Bone(HumanBodyBones.LeftLowerArm), Bone(HumanBodyBones.LeftHand), upperChestBone, bodyRef);
        SetLimb(BodyAnchor.RightForearm, Bone(HumanBodyBones.RightLowerArm), Bone(HumanBodyBones.RightHand), upperChestBone, bodyRef);

        SetLimb(BodyAnchor.LeftThigh, Bone(HumanBodyBones.LeftUpperLeg), Bone(HumanBodyBones.LeftLowerLeg), hipsBone, bodyRef);
        SetLimb(BodyAnchor.RightThigh, Bone(HumanBodyBones.RightUpperLeg), Bone(HumanBodyBones.RightLowerLeg), hipsBone, bodyRef);
        SetLimb(BodyAnchor.LeftShin, Bone(HumanBodyBones.LeftLowerLeg), Bone(HumanBodyBones.LeftFoot), hipsBone, bodyRef);
        SetLimb(BodyAnchor.RightShin, Bone(HumanBodyBones.RightLowerLeg), Bone(HumanBodyBones.RightFoot), hipsBone, bodyRef);
        Set(BodyAnchor.LeftFoot, First(Bone(HumanBodyBones.LeftFoot), hipsBone), null, bodyRef);
        Set(BodyAnchor.RightFoot, First(Bone(HumanBodyBones.RightFoot), hipsBone), null, bodyRef);

        // Set is bypassed because it skips null bones; _root is never null here since it falls
        // back to the rig transform.
        _bindings[(int)BodyAnchor.Root] = new Binding
        {
            Bone = _root,
            Correction = Quaternion.Inverse(_root.rotation) * bodyRef
        };

        // Set only after every binding is written, so TryGetFrame rejects lookups during a partial
        // rebuild.
        IsCalibrated = true;

        if (!_humanoid)
        {
            Core.Log.Warning("Current avatar has no humanoid rig; limb anchors fall back to the hips/chest.");
        }
    }

    /// <summary>Yaw-only reference frame in world space: where "forward" is for the torso anchors.</summary>
    private static Quaternion BodyRotation(PhysicsRig physics)
    {
        var forward = _root.forward;

        // Prefer the pelvis yaw (hips do not swing with the view); fall back to the avatar root.
        if (physics != null && physics.m_pelvis != null)
        {
            var pelvisForward = Vector3.ProjectOnPlane(physics.m_pelvis.forward, Vector3.up);
            if (pelvisForward.sqrMagnitude > 0.01f)
            {
                var pelvisDir = pelvisForward.normalized;
                var rootDir = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
                // The pelvis yaw is used only when it is within about 60 degrees of the root's
                // forward, which guards against a flipped or lying-down pelvis.
                if (Vector3.Dot(pelvisDir, rootDir) > 0.5f)
                {
                    forward = pelvisForward;
                }
            }
        }

        forward = Vector3.ProjectOnPlane(forward, Vector3.up);
        // A forward pointing almost straight up or down has no usable yaw, so world forward is
        // used.
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = Vector3.forward;
        }

        return Quaternion.LookRotation(forward.normalized, Vector3.up);
    }

    private static void Set(BodyAnchor anchor, Transform bone, Transform limbEnd, Quaternion body)
    {
        if (bone == null)
        {
            return;
        }

        _bindings[(int)anchor] = new Binding
        {
            Bone = bone,
            LimbEnd = limbEnd,
            Correction = Quaternion.Inverse(bone.rotation) * body
        };
    }

    private static void SetLimb(BodyAnchor anchor, Transform bone, Transform end, Transform fallback, Quaternion body)
    {
        if (bone != null && end != null)
        {
            // Correction is still taken from the bone here; only the up axis is later replaced by
            // the limb direction.
            Set(anchor, bone, end, body);
            return;
        }

        Set(anchor, fallback, null, body);
    }

    private static Transform First(params Transform[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (candidate != null)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// World frame for an anchor, or false if the anchor is not bound (no avatar). Limb anchors
    /// point their frame's up axis along the limb so the holster stays aligned with the muscle.
    /// </summary>
    public static bool TryGetFrame(BodyAnchor anchor, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        var i = (int)anchor;
        if (!IsCalibrated || i < 0 || i >= _bindings.Length)
        {
            return false;
        }

        var binding = _bindings[i];
        if (binding == null || binding.Bone == null)
        {
            return false;
        }

        position = binding.Bone.position;

        if (binding.UseRawRotation)
        {
            rotation = binding.Bone.rotation;
            return true;
        }

        var bodyRot = binding.Bone.rotation * binding.Correction;

        // Steer limb anchors along the bone so the holster swings with the limb instead of staying
        // frozen at the bind pose. Twist around the limb keeps the body-derived direction.
        if (binding.LimbEnd != null)
        {
            // The vector runs from the limb end toward the bone, so up points from knee to hip, or
            // from elbow to shoulder.
            var dir = binding.Bone.position - binding.LimbEnd.position;
            if (dir.sqrMagnitude > 1e-6f)
            {
                dir.Normalize();
                var fwd = Vector3.ProjectOnPlane(bodyRot * Vector3.forward, dir);
                // When the body forward lies along the limb, the projection collapses; the body up
                // is used as the twist reference instead.
                if (fwd.sqrMagnitude < 1e-6f)
                {
                    fwd = Vector3.ProjectOnPlane(bodyRot * Vector3.up, dir);
                }

                bodyRot = Quaternion.LookRotation(fwd.normalized, dir);
            }
        }

        rotation = bodyRot;
        return true;
    }

    /// <summary>Closest anchor to a world point (used when dropping a holster on the body).</summary>
    public static BodyAnchor Nearest(Vector3 worldPoint)
    {
        // Hips is returned when no anchor is bound, since every anchor is skipped and bestDist
        // never drops.
        var best = BodyAnchor.Hips;
        var bestDist = float.MaxValue;

        foreach (BodyAnchor anchor in System.Enum.GetValues(typeof(BodyAnchor)))
        {
            // Root and HeadView are not body surfaces, so a drop never snaps to them.
            if (anchor == BodyAnchor.Root || anchor == BodyAnchor.HeadView)
            {
                continue;
            }

            if (!TryGetFrame(anchor, out var pos, out _))
            {
                continue;
            }

            var d = (pos - worldPoint).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = anchor;
            }
        }

        return best;
    }
}
