// Stand-in for BoneLib: its gun-fire hook, raised after the game's Gun.Fire, which BoneLib patches.
using System;
using SLZ.Marrow;

namespace BoneLib;

public static class Hooking
{
    public static event Action<Gun>? OnPostFireGun;

    internal static void RaisePostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);
}
