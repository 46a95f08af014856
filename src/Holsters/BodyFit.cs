using CustomHolsters.Layouts;

namespace CustomHolsters.Holsters;

// Avatar-body dimensions at scale 1 (chest/torso from the avatar's ellipses, limbs from the
// bone spacing), used to size body-anchored holsters to the player. Everything here is meters
// divided by the local avatar scale, i.e. neutral units, matching what the layout stores.
public static class BodyFit
{
    // Whether the avatar's ellipse values are fractions of height (true) or meters (false).
    // Decided once from the avatar's own joint spacing and kept from then on.
    private static bool? _heightUnits;

    /// <summary>
    /// Indexed by (int)anchor, so this assumes BodyAnchor values run 0..n-1 with no gaps. Get
    /// checks the range, but SetTorso and SetLimb index directly.
    /// </summary>
    private static readonly BodyShape[] _shapes = new BodyShape[System.Enum.GetValues(typeof(BodyAnchor)).Length];

    public static bool HasMeasurement { get; private set; }

    public static string Summary { get; private set; } = "Body: not measured yet";

    /// <summary>
    /// Fallback height, used until a measurement and whenever the avatar reports under 0.1 m.
    /// </summary>
    public static float AvatarHeight { get; private set; } = AnchorResolver.ReferenceHeight;

    // Body-fit applies only when the layout scales with the avatar and fits to the body,
    // and the body has been measured.
    public static bool FitActive
    {
        get
        {
            var layout = LayoutManager.Current;
            return layout != null && layout.ScaleWithAvatar && layout.FitToBody && HasMeasurement;
        }
    }

    /// <summary>
    /// _heightUnits, Summary and AvatarHeight survive this. Once decided, the unit choice carries
    /// over to later measurements.
    /// </summary>
    public static void Clear()
    {
        for (var i = 0; i < _shapes.Length; i++) _shapes[i] = null;
        HasMeasurement = false;
    }

    public static BodyShape Get(BodyAnchor anchor)
    {
        var i = (int)anchor;
        return i >= 0 && i < _shapes.Length ? _shapes[i] : null;
    }

    // ---- standard shapes, used where a measurement is missing --------

    public static BodyShape Standard(BodyAnchor anchor) => anchor switch
    {
        BodyAnchor.Hips => new BodyShape(0.155f, 0.11f, 0.13f, 0.52f),
        BodyAnchor.Spine => new BodyShape(0.135f, 0.10f, 0.10f, 0.52f),
        BodyAnchor.Chest => new BodyShape(0.16f, 0.11f, 0.11f, 0.52f),
        BodyAnchor.UpperChest => new BodyShape(0.16f, 0.11f, 0.11f, 0.52f),
        BodyAnchor.Neck => new BodyShape(0.055f, 0.055f, 0.055f, 0.12f),
        BodyAnchor.Head => new BodyShape(0.08f, 0.10f, 0.10f, 0.12f),
        BodyAnchor.LeftUpperArm or BodyAnchor.RightUpperArm => new BodyShape(0.05f, 0.05f, 0.05f, 0.28f),
        BodyAnchor.LeftForearm or BodyAnchor.RightForearm => new BodyShape(0.04f, 0.04f, 0.04f, 0.26f),
        BodyAnchor.LeftThigh or BodyAnchor.RightThigh => new BodyShape(0.085f, 0.085f, 0.085f, 0.43f),
        BodyAnchor.LeftShin or BodyAnchor.RightShin => new BodyShape(0.055f, 0.055f, 0.055f, 0.42f),
        _ => null
    };

    // ----- reading the avatar --------------------------------------------------------

    // `scale` is the local avatar scale, so everything is stored in neutral units.
    public static void Measure(Il2CppSLZ.VRMK.Avatar avatar, System.Func<UnityEngine.HumanBodyBones, UnityEngine.Transform> bone,
                               float scale, string title)
    {
        // Cleared first so an early return leaves HasMeasurement false and every shape null.
        Clear();
        if (avatar == null || bone == null) return;
        // Every length below is divided by scale, so it is floored. A scale of 0 is treated as
        // 0.05.
        scale = UnityEngine.Mathf.Max(scale, 0.05f);

        var height = Read(() => avatar.height);
        if (height < 0.1f) height = AnchorResolver.ReferenceHeight;
        AvatarHeight = height;

        var hips = bone(UnityEngine.HumanBodyBones.Hips);
        var neck = bone(UnityEngine.HumanBodyBones.Neck);
        var head = bone(UnityEngine.HumanBodyBones.Head);
        var lUpperArm = bone(UnityEngine.HumanBodyBones.LeftUpperArm);
        var rUpperArm = bone(UnityEngine.HumanBodyBones.RightUpperArm);
        var lForearm = bone(UnityEngine.HumanBodyBones.LeftLowerArm);
        var rForearm = bone(UnityEngine.HumanBodyBones.RightLowerArm);
        var lWrist = bone(UnityEngine.HumanBodyBones.LeftHand);
        var rWrist = bone(UnityEngine.HumanBodyBones.RightHand);
        var lUpperLeg = bone(UnityEngine.HumanBodyBones.LeftUpperLeg);
        var rUpperLeg = bone(UnityEngine.HumanBodyBones.RightUpperLeg);
        var lLowerLeg = bone(UnityEngine.HumanBodyBones.LeftLowerLeg);
        var rLowerLeg = bone(UnityEngine.HumanBodyBones.RightLowerLeg);
        var lFoot = bone(UnityEngine.HumanBodyBones.LeftFoot);
        var rFoot = bone(UnityEngine.HumanBodyBones.RightFoot);

        // Missing bones give 0 here. The 0.01 thresholds turn that into 0, which PickLength
        // replaces with the standard length.
        float lTorso = Dist(hips, neck), lNeck = Dist(neck, head);
        // World-space bone spacing and the ellipse radii are both still in the avatar's local
        // units, so the joint spacing is the reference that decides which unit they're in.
        var shoulderSpacing = Dist(lUpperArm, rUpperArm);
        var hipSpacing = Dist(lUpperLeg, rUpperLeg);

        var hipsEllipse = new UnityEngine.Vector3(Read(() => avatar.HipsEllipseX), Read(() => avatar.HipsEllipseZ), Read(() => avatar.HipsEllipseNegZ));
        var waist = new UnityEngine.Vector3(Read(() => avatar.WaistEllipseX), Read(() => avatar.WaistEllipseZ), Read(() => avatar.WaistEllipseNegZ));
        var chestE = new UnityEngine.Vector3(Read(() => avatar.ChestEllipseX), Read(() => avatar.ChestEllipseZ), Read(() => avatar.ChestEllipseNegZ));
        var neckE = new UnityEngine.Vector3(Read(() => avatar.NeckEllipseX), Read(() => avatar.NeckEllipseZ), Read(() => avatar.NeckEllipseNegZ));
        var foreheadE = new UnityEngine.Vector3(Read(() => avatar.ForeheadEllipseX), Read(() => avatar.ForeheadEllipseZ), Read(() => avatar.ForeheadEllipseNegZ));

        // Decide the ellipse unit from the avatar's own joint spacing.
        var k = DecideUnit(height, chestE.x, hipsEllipse.x, shoulderSpacing, hipSpacing, scale) / scale;
        float len = lTorso > 0.01f ? lTorso / scale : 0;
        float neckLen = lNeck > 0.01f ? lNeck / scale : 0;

        SetTorso(BodyAnchor.Hips, hipsEllipse * k, len);
        SetTorso(BodyAnchor.Spine, waist * k, len);
        SetTorso(BodyAnchor.Chest, chestE * k, len);
        // UpperChest has no ellipse of its own and reuses the chest one.
        SetTorso(BodyAnchor.UpperChest, chestE * k, len);
        SetTorso(BodyAnchor.Neck, neckE * k, neckLen);
        // The head takes the forehead ellipse with the neck-to-head length.
        SetTorso(BodyAnchor.Head, foreheadE * k, neckLen);

        // Left and right limbs share one ellipse and differ only in their bone length.
        SetLimb(BodyAnchor.LeftUpperArm, ReadEllipse(() => avatar.upperarmEllipse), k, lUpperArm, lForearm, scale);
        SetLimb(BodyAnchor.RightUpperArm, ReadEllipse(() => avatar.upperarmEllipse), k, rUpperArm, rForearm, scale);
        SetLimb(BodyAnchor.LeftForearm, ReadEllipse(() => avatar.forearmEllipse), k, lForearm, lWrist, scale);
        SetLimb(BodyAnchor.RightForearm, ReadEllipse(() => avatar.forearmEllipse), k, rForearm, rWrist, scale);
        SetLimb(BodyAnchor.LeftThigh, ReadEllipse(() => avatar.thighUpperEllipse), k, lUpperLeg, lLowerLeg, scale);
        SetLimb(BodyAnchor.RightThigh, ReadEllipse(() => avatar.thighUpperEllipse), k, rUpperLeg, rLowerLeg, scale);
        SetLimb(BodyAnchor.LeftShin, ReadEllipse(() => avatar.calfEllipse), k, lLowerLeg, lFoot, scale);
        SetLimb(BodyAnchor.RightShin, ReadEllipse(() => avatar.calfEllipse), k, rLowerLeg, rFoot, scale);

        // SetTorso always fills Hips and Chest, because their Standard shape is non-null. That
        // makes the two Get calls below non-null. The summary converts back to centimeters: width
        // is 2*W, depth is Df+Db.
        HasMeasurement = true;
        var hipsShape = Get(BodyAnchor.Hips);
        var chestShape = Get(BodyAnchor.Chest);
        Summary = $"{Trim(title, 18)} {height:0.00} m | hips {hipsShape.W * 2 * scale * 100:0}x{(hipsShape.Df + hipsShape.Db) * scale * 100:0} cm | chest {chestShape.W * 2 * scale * 100:0}x{(chestShape.Df + chestShape.Db) * scale * 100:0} cm";
        Core.Log.Msg("Body fit: " + Summary);
    }

    // Warps a point in `from` surface coordinates onto the same place on `to`'s surface
    // (xyz = right, up, forward). Vertical scale follows length (clamped); points inside the
    // ellipse scale with it, points outside keep their distance past the surface.
    public static UnityEngine.Vector3 Map(UnityEngine.Vector3 p, BodyShape from, BodyShape to)
    {
        // Without two usable shapes the point passes through unchanged.
        if (from == null || to == null || !from.IsValid || !to.IsValid) return p;
        // The length ratio is clamped, so a shape twice as long stretches height by at most 1.7,
        // and a shape half as long shrinks it by at most 0.6.
        var kh = UnityEngine.Mathf.Clamp(to.L / from.L, 0.6f, 1.7f);
        float y = p.y * kh, x = p.x, z = p.z;
        float r = UnityEngine.Mathf.Sqrt(x * x + z * z);
        if (r > 0.0001f)
        {
            float dx = x / r, dz = z / r;
            float onFrom = Radius(from, dx, dz), onTo = Radius(to, dx, dz);
            // For example, with onFrom 0.10 and onTo 0.15, r = 0.05 scales to 0.075, while r =
            // 0.13 becomes 0.18, keeping its 0.03 past the surface.
            float rr = r <= onFrom ? r * (onTo / onFrom) : onTo + (r - onFrom);
            x = dx * rr;
            z = dz * rr;
        }
        return new UnityEngine.Vector3(x, y, z);
    }

    /// <summary>
    /// Distance from the center to the ellipse edge along the unit direction (dx, dz). The front
    /// depth is used for dz &gt;= 0 and the back depth otherwise. Pick keeps W and the depths above
    /// zero for shapes built here.
    /// </summary>
    private static float Radius(BodyShape s, float dx, float dz)
    {
        float depth = dz >= 0 ? s.Df : s.Db;
        float nx = dx / s.W, nz = dz / depth;
        return 1f / UnityEngine.Mathf.Sqrt(nx * nx + nz * nz);
    }

    private static void SetTorso(BodyAnchor anchor, UnityEngine.Vector3 xzNegZ, float length)
    {
        var std = Standard(anchor);
        // A missing back depth falls back to the front depth.
        _shapes[(int)anchor] = new BodyShape(Pick(xzNegZ.x, std.W), Pick(xzNegZ.y, std.Df),
            Pick(xzNegZ.z > 0 ? xzNegZ.z : xzNegZ.y, std.Db), PickLength(length, std.L));
    }

    private static void SetLimb(BodyAnchor anchor, UnityEngine.Vector2 radii, float unitOverScale,
                                UnityEngine.Transform start, UnityEngine.Transform end, float scale)
    {
        var std = Standard(anchor);
        float l = Dist(start, end);
        float nl = l > 0.01f ? l / scale : 0;
        var r = radii * unitOverScale;
        // A limb ellipse has one depth radius, used for both front and back.
        _shapes[(int)anchor] = new BodyShape(Pick(r.x, std.W), Pick(r.y, std.Df),
            Pick(r.y, std.Db), PickLength(nl, std.L));
    }

    private static float Pick(float measured, float standard)
    {
        // Bad or missing values fall back to the standard. Others stay within 0.35x to 3x of it,
        // e.g. 0.056 to 0.48 for a standard of 0.16.
        if (measured <= 0.001f || float.IsNaN(measured) || float.IsInfinity(measured)) return standard;
        return UnityEngine.Mathf.Clamp(measured, standard * 0.35f, standard * 3f);
    }

    private static float PickLength(float measured, float standard)
    {
        if (measured <= 0.001f || float.IsNaN(measured)) return standard;
        return UnityEngine.Mathf.Clamp(measured, standard * 0.5f, standard * 2f);
    }

    // Ellipse radii are fractions of height (multiplier = height) or already meters (multiplier = 1).
    // Chest and hips decide together; once the answer is clear it is kept. Returns the multiplier.
    private static float DecideUnit(float height, float chestX, float hipsX,
                                    float shoulderSpacing, float hipSpacing, float scale)
    {
        // A decided unit returns at once and ignores the new avatar's values.
        if (_heightUnits.HasValue)
            return _heightUnits.Value ? height : 1f;
        // No chest or hip data counts as meters and is not cached, so a later avatar can still
        // decide.
        if (chestX <= 0f && hipsX <= 0f) return 1f;

        // Expected radii from the joint spacing, or from a standard body at this scale.
        float shoulderRadius = shoulderSpacing > 0.01f ? shoulderSpacing * 0.5f : 0.16f * scale;
        float hipRadius = hipSpacing > 0.01f ? hipSpacing * 0.85f : 0.155f * scale;

        float fractionError = Err(chestX, shoulderRadius) + Err(hipsX, hipRadius);
        // Err gives 0 for a missing value, so a missing chest or hip adds nothing to either
        // reading.
        float heightError = Err(chestX * height, shoulderRadius) + Err(hipsX * height, hipRadius);

        bool useHeight = heightError < fractionError;
        // The result is only cached when one reading wins clearly. For example, chest 0.09, height
        // 1.8 and expected 0.17 give errors 0.64 and 0.05, a margin of 0.59.
        if (UnityEngine.Mathf.Abs(heightError - fractionError) > 0.35f)
        {
            _heightUnits = useHeight;
            Core.Log.Msg($"Avatar body data is stored {(useHeight ? "as fractions of height." : "in meters.")}");
        }
        return useHeight ? height : 1f;
    }

    // Distance between two measurements in log space, so a factor of two either way is equal.
    private static float Err(float value, float expected)
    {
        if (value <= 0f || expected <= 0f) return 0f;
        // Equal for a factor of two either way: 0.2 and 0.05 against 0.1 both give about 0.69.
        return UnityEngine.Mathf.Abs(UnityEngine.Mathf.Log(value / expected));
    }

    private static float Dist(UnityEngine.Transform a, UnityEngine.Transform b)
    {
        if (a == null || b == null) return 0f;
        return UnityEngine.Vector3.Distance(a.position, b.position);
    }

    // Reads a value from the avatar; a failed read, NaN or infinity reads as 0.
    private static float Read(System.Func<float> getter)
    {
        try
        {
            var v = getter();
            // 0 makes Pick fall back to the standard value.
            return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
        }
        catch (System.Exception) { return 0f; }
    }

    private static UnityEngine.Vector2 ReadEllipse(System.Func<Il2CppSLZ.VRMK.Avatar.SoftEllipse> getter)
    {
        // A failed read gives zero radii, so the limb gets its standard shape.
        try { var e = getter(); return new UnityEngine.Vector2(e.XRadius, e.ZRadius); }
        catch (System.Exception) { return UnityEngine.Vector2.zero; }
    }

    /// <summary>
    /// Longer titles are cut to max - 1 characters plus "~", i.e. 17 plus "~" for 18.
    /// </summary>
    private static string Trim(string s, int max) =>
        string.IsNullOrEmpty(s) ? "Avatar" : s.Length <= max ? s : s.Substring(0, max - 1) + "~";
}
