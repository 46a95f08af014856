using CustomHolsters.Holsters;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// A carry spot: a body part plus an offset from it.
/// </summary>
public sealed class HolsterPreset
{
    /// <summary>
    /// Position is the offset from the anchor. If not given, OrientationFrom is null and Side is 0.
    /// </summary>
    public HolsterPreset(string group, string name, BodyAnchor anchor,
        float x, float y, float z, string orientationFrom = null, int side = 0)
    {
        Group = group;
        Name = name;
        Anchor = anchor;
        Position = new Vector3(x, y, z);
        OrientationFrom = orientationFrom;
        Side = side;
    }

    public string Name;
    public string Group;
    public BodyAnchor Anchor;
    public Vector3 Position;

    /// Holster to copy the angles from.
    public string OrientationFrom;

    /// Side hint (Left/Right/Center).
    public int Side;

}
