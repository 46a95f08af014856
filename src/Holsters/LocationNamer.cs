using UnityEngine;

namespace CustomHolsters.Holsters;

/// <summary>
/// Names the place on the body of a world point ("Left Hip", "Chest Right", "Left Thigh",
/// "Floating Left"), in the words the presets and loadouts use. Holster ids are these names
/// without spaces, so names that differ only by side say "Left"/"Right" and mirror through
/// <see cref="HolsterRegistry.MirrorId"/>.
///
/// The body is a few rough capsules between the calibrated anchors: the torso from hips to neck,
/// the head, and the limbs. The point belongs to the one whose surface is nearest; the torso is
/// then split into belt and chest height, front and behind. Sizes are for the 1.76 m reference
/// body and grow with <see cref="AnchorResolver.AvatarScale"/>.
/// </summary>
public static class LocationNamer
{
    /// <summary>Half the width of the middle band; the same as the loadouts' side test.</summary>
    private const float SideDeadZone = 0.05f;

    private const float TorsoRadius = 0.17f;
    private const float HeadRadius = 0.11f;
    private const float HeadLength = 0.12f;
    private const float ThighRadius = 0.08f;
    private const float ShinRadius = 0.06f;
    private const float FootRadius = 0.05f;
    private const float FootLength = 0.12f;
    private const float ArmRadius = 0.05f;
    private const float ForearmLength = 0.26f;

    /// <summary>Within this of the torso, head or legs, a point is named by them, not the arms.</summary>
    private const float ArmPriorityGap = 0.05f;

    /// <summary>A point further than this off every body surface is floating.</summary>
    private const float FloatingGap = 0.15f;

    /// <summary>Null when no anchor is calibrated.</summary>
    public static string Describe(Vector3 worldPos)
    {
        if (!AnchorResolver.IsCalibrated || !AnchorResolver.TryGetFrame(BodyAnchor.Hips, out var hips, out var body))
        {
            return null;
        }

        var s = AnchorResolver.AvatarScale;
        var up = body * Vector3.up;
        var forward = body * Vector3.forward;
        var rel = worldPos - hips;

        // Side is measured off the hips' right axis, as Loadouts.Side does.
        var across = Vector3.Dot(rel, body * Vector3.right);
        var dead = SideDeadZone * s;
        var side = across < -dead ? "Left" : across > dead ? "Right" : null;

        var neck = Pos(BodyAnchor.Neck, hips);
        var head = Pos(BodyAnchor.Head, neck);

        // The torso is the first candidate, so a tie keeps the point on the body rather than a limb.
        var best = BodyAnchor.Hips;
        var bestGap = Gap(worldPos, hips, neck, TorsoRadius * s);

        void Try(BodyAnchor part, Vector3 from, Vector3 to, float radius)
        {
            var gap = Gap(worldPos, from, to, radius * s);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = part;
            }
        }

        Try(BodyAnchor.Head, head, head + up * (HeadLength * s), HeadRadius);

        // Without a humanoid rig the limb anchors sit on the hips or chest, so they say nothing.
        if (AnchorResolver.IsHumanoid)
        {
            foreach (var left in new[] { true, false })
            {
                var thigh = left ? BodyAnchor.LeftThigh : BodyAnchor.RightThigh;
                var shin = left ? BodyAnchor.LeftShin : BodyAnchor.RightShin;
                var foot = left ? BodyAnchor.LeftFoot : BodyAnchor.RightFoot;

                // The thigh starts a quarter of the way down, since the hip joint sits inside the
                // pelvis and a holster beside it is on the hip.
                var hip = Pos(thigh, hips);
                var knee = Pos(shin, hip);
                var ankle = Pos(foot, knee);
                Try(thigh, hip + (knee - hip) * 0.25f, knee, ThighRadius);
                Try(shin, knee, ankle, ShinRadius);
                Try(foot, ankle, ankle + forward * (FootLength * s), FootRadius);
            }

            // Arms move, and at rest they hang beside the hips and thighs, so a point on the
            // surface of the body keeps the body's name.
            if (bestGap > ArmPriorityGap * s)
            {
                foreach (var left in new[] { true, false })
                {
                    var upperArm = left ? BodyAnchor.LeftUpperArm : BodyAnchor.RightUpperArm;
                    var forearm = left ? BodyAnchor.LeftForearm : BodyAnchor.RightForearm;
                    var elbow = Pos(forearm, hips);
                    Try(upperArm, Pos(upperArm, elbow), elbow, ArmRadius);
                    if (AnchorResolver.TryGetFrame(forearm, out _, out var forearmRot))
                    {
                        // A limb frame's up points from the hand back to the elbow.
                        Try(forearm, elbow, elbow - forearmRot * Vector3.up * (ForearmLength * s), ArmRadius);
                    }
                }
            }
        }

        var height = Vector3.Dot(rel, up);
        if (bestGap > FloatingGap * s)
        {
            if (side != null)
            {
                return "Floating " + side;
            }

            if (height > Vector3.Dot(head - hips, up))
            {
                return "Floating Overhead";
            }

            return Vector3.Dot(rel, forward) >= 0f ? "Floating In Front" : "Floating Behind";
        }

        if (best == BodyAnchor.Head)
        {
            return side == null ? "Head" : "Head " + side;
        }

        if (best != BodyAnchor.Hips)
        {
            return BodyAnchorUtil.Pretty(best);
        }

        return Torso(worldPos, hips, neck, up, forward, height, across, side, s);
    }

    /// <summary>
    /// Belt height below halfway from hips to chest, chest height above, shoulders at the top
    /// corners; front or behind is taken from the torso line at the point's height.
    /// </summary>
    private static string Torso(Vector3 p, Vector3 hips, Vector3 neck, Vector3 up, Vector3 forward,
        float height, float across, string side, float s)
    {
        var depth = Vector3.Dot(p - Closest(p, hips, neck), forward);
        var chest = Vector3.Dot(Pos(BodyAnchor.Chest, neck) - hips, up);

        if (height < chest * 0.5f)
        {
            if (side == null)
            {
                return depth >= 0f ? "Front Belt" : "Lower Back";
            }

            // Further forward than out to the side is the front of the hip; the same behind is
            // the lower back.
            var sideways = Mathf.Abs(across);
            if (depth > sideways)
            {
                return side + " Front Hip";
            }

            return -depth > sideways ? side + " Lower Back" : side + " Hip";
        }

        var upperChest = Vector3.Dot(Pos(BodyAnchor.UpperChest, neck) - hips, up);
        var neckHeight = Vector3.Dot(neck - hips, up);
        if (side != null && height > (upperChest + neckHeight) * 0.5f && Mathf.Abs(across) > 0.1f * s)
        {
            return side + " Shoulder";
        }

        if (depth >= 0f)
        {
            return side == null ? "Chest" : "Chest " + side;
        }

        return side == null ? "Back Center" : side + " Back";
    }

    private static Vector3 Pos(BodyAnchor anchor, Vector3 fallback)
    {
        return AnchorResolver.TryGetFrame(anchor, out var position, out _) ? position : fallback;
    }

    /// <summary>Point of the segment a-b nearest to p.</summary>
    private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        var length = ab.sqrMagnitude;
        if (length < 1e-8f)
        {
            return a;
        }

        return a + ab * Mathf.Clamp(Vector3.Dot(p - a, ab) / length, 0f, 1f);
    }

    /// <summary>Distance from p to the surface of a capsule; negative inside it.</summary>
    private static float Gap(Vector3 p, Vector3 a, Vector3 b, float radius)
    {
        return Vector3.Distance(p, Closest(p, a, b)) - radius;
    }
}
