// Stand-in for BoneLib: the local player's rig and head, found when a level loads.
using SLZ.Marrow;
using UnityEngine;

namespace BoneLib;

public static class Player
{
    public static Transform? Head { get; internal set; }
    public static RigManager? RigManager { get; internal set; }
}
