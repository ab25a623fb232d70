// Stand-in for LabFusion: the players in the lobby, each with its rig, local or another player's.
using System.Collections.Generic;
using System.Linq;
using SLZ.Marrow;

namespace LabFusion.Entities;

public sealed class NetworkPlayer
{
    public NetworkPlayer(RigManager rigManager, bool isLocal)
    {
        RigManager = rigManager;
        IsLocal = isLocal;
    }

    public RigManager RigManager { get; }
    public bool IsLocal { get; }
}

public static class NetworkPlayerManager
{
    public static List<NetworkPlayer> Players { get; } = new();

    // True only for the rig of a player other than the local one.
    public static bool HasExternalPlayer(RigManager rigManager)
        => Players.Any(player => !player.IsLocal && ReferenceEquals(player.RigManager, rigManager));
}
