namespace CustomHolsters.Layouts;

/// <summary>
/// A holster the player added, beyond the ones the game gives us.
/// </summary>
[System.Serializable]
public class ExtraHolster
{
    // How it is put on: a pistol holster or an any-gun holster.
    public string Kind = ExtraKinds.Sidearm;
    public string Name = "Added Holster";

    /// <summary>
    /// Both fields are strings, so the copy shares nothing with the original that could change.
    /// </summary>
    public ExtraHolster Clone() => new ExtraHolster { Name = Name, Kind = Kind };
}

public static class ExtraKinds
{
    public const string Sidearm = "Sidearm";
    public const string LongGun = "LongGun";

    // Old saves and old text said "Universal", "Back", "Primary" and "Rifle" -
    // all of them are the any-gun holster now - and a missing Kind means the
    // old default, a pistol.
    public static string Normalize(string kind)
    {
        if (string.IsNullOrEmpty(kind)) return Sidearm;
        // Matching ignores case and surrounding spaces, so " Rifle " becomes LongGun. Any other
        // text, typos included, falls back to Sidearm.
        var k = kind.Trim().ToLowerInvariant();
        return k == "longgun" || k == "rifle" || k == "primary" || k == "universal" || k == "back" || k == "anygun"
            ? LongGun
            : Sidearm;
    }

    public static string Pretty(string kind) =>
        Normalize(kind) == LongGun ? "Any-Gun" : "Pistol";

    /// <summary>
    /// Sanitize falls back to this name when a cleaned name comes out empty.
    /// </summary>
    public static string DefaultName(string kind) =>
        Normalize(kind) == LongGun ? "Gun Holster" : "Pistol Holster";
}
