using System.Text.Json.Serialization;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// How wide, deep and long an avatar's torso is, in multiples of its normal
/// size. Values are rounded to four decimals, and two shapes count as the
/// same when every dimension differs by less than 0.002.
/// </summary>
[System.Serializable]
public class BodyShape
{
    // Every dimension is "how many times normal".
    public float W, Df, Db, L;

    public BodyShape()
    {
    }

    public BodyShape(float w, float df, float db, float l)
    {
        // Each dimension is rounded to four decimals, so 1.23456 is stored as 1.2346.
        W = Round(w);
        Df = Round(df);
        Db = Round(db);
        L = Round(l);
    }

    [JsonIgnore]
    public bool IsValid => Ok(W) && Ok(Df) && Ok(Db) && Ok(L);

    public BodyShape Clone() => new BodyShape(W, Df, Db, L);

    /// <summary>
    /// A null shape never matches. Each dimension must be within 0.002, so 1.0000 and 1.0019 match
    /// but 1.0000 and 1.0020 do not.
    /// </summary>
    public bool Same(BodyShape o) =>
        o != null && Mathf.Abs(W - o.W) < 0.002f && Mathf.Abs(Df - o.Df) < 0.002f &&
        Mathf.Abs(Db - o.Db) < 0.002f && Mathf.Abs(L - o.L) < 0.002f;

    /// <summary>
    /// NaN, infinity, zero and negatives all fail; anything above 0.001 passes.
    /// </summary>
    private static bool Ok(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v > 0.001f;

    private static float Round(float v) => Mathf.Round(v * 10000f) / 10000f;
}
