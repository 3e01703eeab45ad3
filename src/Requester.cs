using System;

namespace ShopPreorder;

/// <summary>
/// Whoever is asking about the catalog or a preorder: the host, or a player.
/// </summary>
internal class Requester
{
    /// <summary>True when this Requester is the host themselves, not a player.</summary>
    public bool IsHost;
    /// <summary>The asking player's Photon actor number.</summary>
    public int   ActorNumber;
    public string Name;
    /// <summary>How to answer whoever asked - the host's own UI, or a player's RPC.</summary>
    public Action<string[]> Reply;
}
