/*
 * Turns body anchors into their left/right counterparts and into readable labels, using plain
 * switch lookups that keep no state, so both work with or without a calibrated avatar.
 */
namespace CustomHolsters.Holsters;

/// <summary>Small presentation helpers for <see cref="BodyAnchor"/>.</summary>
public static class BodyAnchorUtil
{
    /// <summary>
    /// Swaps each Left/Right pair of shoulder, upper arm, forearm, thigh, shin and foot. Every
    /// other anchor comes back unchanged, including Hips, Chest, Head, HeadView and Root. Mirroring
    /// twice therefore always returns the input.
    /// </summary>
    public static BodyAnchor Mirror(BodyAnchor anchor) => anchor switch
    {
        BodyAnchor.LeftShoulder => BodyAnchor.RightShoulder,
        BodyAnchor.RightShoulder => BodyAnchor.LeftShoulder,
        BodyAnchor.LeftUpperArm => BodyAnchor.RightUpperArm,
        BodyAnchor.RightUpperArm => BodyAnchor.LeftUpperArm,
        BodyAnchor.LeftForearm => BodyAnchor.RightForearm,
        BodyAnchor.RightForearm => BodyAnchor.LeftForearm,
        BodyAnchor.LeftThigh => BodyAnchor.RightThigh,
        BodyAnchor.RightThigh => BodyAnchor.LeftThigh,
        BodyAnchor.LeftShin => BodyAnchor.RightShin,
        BodyAnchor.RightShin => BodyAnchor.LeftShin,
        BodyAnchor.LeftFoot => BodyAnchor.RightFoot,
        BodyAnchor.RightFoot => BodyAnchor.LeftFoot,
        _ => anchor
    };

    /// <summary>
    /// Anchors whose names need spaces or different wording get explicit labels. Every other
    /// anchor, such as Hips or Chest, falls back to its enum name, so a new single-word anchor
    /// needs no entry here.
    /// </summary>
    public static string Pretty(BodyAnchor anchor) => anchor switch
    {
        BodyAnchor.UpperChest => "Upper Chest",
        BodyAnchor.HeadView => "Face (View)",
        BodyAnchor.LeftShoulder => "Left Shoulder",
        BodyAnchor.RightShoulder => "Right Shoulder",
        BodyAnchor.LeftUpperArm => "Left Upper Arm",
        BodyAnchor.RightUpperArm => "Right Upper Arm",
        BodyAnchor.LeftForearm => "Left Forearm",
        BodyAnchor.RightForearm => "Right Forearm",
        BodyAnchor.LeftThigh => "Left Thigh",
        BodyAnchor.RightThigh => "Right Thigh",
        BodyAnchor.LeftShin => "Left Shin",
        BodyAnchor.RightShin => "Right Shin",
        BodyAnchor.LeftFoot => "Left Foot",
        BodyAnchor.RightFoot => "Right Foot",
        BodyAnchor.Root => "Floor / Root",
        _ => anchor.ToString()
    };
}
