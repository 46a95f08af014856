using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// A plain x/y/z triple that the layout JSON stores, for positions (metres) and Euler angles
/// (degrees).
/// </summary>
[System.Serializable]
public class Vec3
{
    public float x, y, z;

    public Vec3()
    {
    }

    public Vec3(Vector3 v)
    {
        x = v.x;
        y = v.y;
        z = v.z;
    }

    public Vector3 ToVector3() => new Vector3(x, y, z);

    public Vec3 Clone() => new Vec3 { x = x, y = y, z = z };
}
