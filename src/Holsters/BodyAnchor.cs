namespace CustomHolsters.Holsters;

/// <summary>
/// A body part a holster can follow. Values run from 0 without gaps, since anchors index arrays;
/// Hips (0) is the default.
/// </summary>
public enum BodyAnchor
{
    Hips,
    Spine,
    Chest,
    UpperChest,
    Neck,
    Head,
    HeadView,
    LeftShoulder,
    RightShoulder,
    LeftUpperArm,
    RightUpperArm,
    LeftForearm,
    RightForearm,
    LeftThigh,
    RightThigh,
    LeftShin,
    RightShin,
    LeftFoot,
    RightFoot,
    Root
}
