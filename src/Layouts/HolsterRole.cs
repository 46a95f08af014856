namespace CustomHolsters.Layouts;

/// <summary>What a built-in holster is for, as a loadout finds it (see Loadouts.FindRole).</summary>
public enum HolsterRole
{
    Head,
    LeftHip,
    RightHip,
    LeftBack,
    RightBack,
    CenterBack,
    Ammo
}
