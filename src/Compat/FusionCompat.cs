using System;
using System.Runtime.CompilerServices;
using MelonLoader;

namespace CustomHolsters.Compat;

// Soft dependency on Fusion: the mod runs with or without it, and Fusion's types are only
// touched once the loader says it is there.
public static class FusionCompat
{
    public static bool Loaded { get; private set; }

    public static void Init()
    {
        Loaded = MelonMod.RegisteredMelons.Exists(m => m.Info != null && m.Info.Name == "LabFusion");
        Core.Log.Msg(Loaded ? "Fusion found: holsters can be shared in lobbies." : "Fusion not installed.");
    }

    // Asked every time; false without Fusion and on any error.
    public static bool InLobby
    {
        get
        {
            if (!Loaded) return false;
            try { return AskFusion(); }
            catch (Exception) { return false; }
        }
    }

    public static string Status =>
        !Loaded ? "Fusion: not installed" : InLobby ? "Fusion: in a lobby" : "Fusion: not in a lobby";

    // Kept apart so a missing Fusion assembly fails inside the try above, not in its caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool AskFusion() => LabFusion.Lobby.InLobby;
}
