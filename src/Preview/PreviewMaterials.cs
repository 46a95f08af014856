namespace CustomHolsters.Preview;

using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

// Builds translucent materials for the color preview. We walk a shader list and
// take the first one Shader.Find can resolve, falling back to a shader supplied
// by the caller. If none are available we return null and the holster stays at
// its real color.
public static class PreviewMaterials
{
    private static Shader _shader;
    private static Shader _fallback;

    // A shader to use when every Find lookup misses; only the first one is kept.
    public static void SetFallbackShader(Shader shader)
    {
        if (shader != null && _fallback == null)
            _fallback = shader;
    }

    public static Material Get(Color color)
    {
        // Packs each channel truncated to 0..255 into one byte of the key, e.g. (1, 0.5, 0, 0.5)
        // gives 255<<24 | 127<<16 | 0<<8 | 127; red at 255 makes the key negative.
        int key = ((int)(color.r * 255f) << 24) | ((int)(color.g * 255f) << 16)
                | ((int)(color.b * 255f) << 8) | (int)(color.a * 255f);
        // A destroyed Unity material compares equal to null, so a stale entry is rebuilt and
        // overwritten.
        if (_cache.TryGetValue(key, out Material existing) && existing != null)
        {
            return existing;
        }

        Shader shader = FindShader();
        if (shader == null)
        {
            return null;
        }

        Material material = new Material(shader);
        // Keeps cached materials alive through unused-asset unloads between scenes.
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // URP shaders read _BaseColor, older ones _Color; each is set when present.
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }

        // Emission keeps the swatch readable in dim indoor lighting.
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            // Multiplies alpha too, so red (1,0,0,1) emits (0.6,0,0,0.6).
            material.SetColor("_EmissionColor", color * 0.6f);
        }

        _cache[key] = material;
        return material;
    }

    private static Shader FindShader()
    {
        if (_shader != null)
        {
            return _shader;
        }

        foreach (string name in ShaderNames)
        {
            Shader shader = Shader.Find(name);
            if (shader != null)
            {
                _shader = shader;
                return shader;
            }
        }

        // The fallback is not stored in _shader, so the Find lookups run again on every call that
        // reaches here.
        return _fallback;
    }

    private static readonly Dictionary<int, Material> _cache = new Dictionary<int, Material>();

    private static readonly string[] ShaderNames = new[]
    {
        "Universal Render Pipeline/Unlit",
        "Universal Render Pipeline/Simple Lit",
        "Universal Render Pipeline/Lit",
        "Unlit/Color"
    };
}
