using System.Text.Json.Serialization;
using CustomHolsters.Holsters;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// Where one holster is carried, and the local-space offset and rotation fixed to it.
/// </summary>
[System.Serializable]
public class HolsterPlacement
{
    public bool Moved;
    public BodyAnchor Anchor;
    public Vec3 Position = new Vec3();
    public Vec3 Rotation = new Vec3();
    public float GrabRadius = 1f;

    /// <summary>
    /// The label is written only when set; a missing label reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Label;

    // How wide/deep/long the avatar's torso is (BodyShape). Written out
    // only when it is set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BodyShape Fit;

    /// <summary>
    /// Anchor, Position, Rotation and Fit are not checked, so an unmoved placement with radius 1
    /// and no label counts as default whatever they hold.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => !Moved && Mathf.Approximately(GrabRadius, 1f) && string.IsNullOrEmpty(Label);

    public HolsterPlacement Clone()
    {
        return new HolsterPlacement
        {
            Moved = Moved,
            Anchor = Anchor,
            Position = Position.Clone(),
            Rotation = Rotation.Clone(),
            GrabRadius = GrabRadius,
            Label = Label,
            Fit = Fit?.Clone()
        };
    }
}
