using System;
using Photon.Pun;

namespace ShopPreorder;

/// <summary>
/// What every player needs to know about preorders in this shop: the host keeps it and broadcasts
/// it, the others keep the host's last copy.
/// </summary>
internal static class ShopState
{
    internal static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>The host's AllowEveryone setting, as the host last broadcast it.</summary>
    private static bool _allowEveryone;

    internal static bool LocalCanPreorder => IsHost || _allowEveryone;

    /// <summary>The pending preorder's display name, "" when none.</summary>
    internal static string PendingItemName = "";

    /// <summary>The item delivered in this shop; the host only.</summary>
    internal static ItemAttributes LocalPreordered;

    /// <summary>The delivered item's view ID, all the other players know of it; 0 for none.</summary>
    internal static int PreorderedViewId;

    internal static bool IsPreordered(ItemAttributes item) =>
        item && (item == LocalPreordered || (PreorderedViewId != 0 && ViewIdOf(item) == PreorderedViewId));

    internal static int ViewIdOf(ItemAttributes item)
    {
        var view = item ? item.GetComponent<PhotonView>() : null;
        return view ? view.ViewID : 0;
    }

    internal static void HostRefreshAndBroadcast()
    {
        if (!IsHost) return;
        // Before any run (the setting changed in the main menu) there is no save to read.
        var pending = StatsManager.instance ? PreorderStore.Load() : null;
        PendingItemName = pending == null ? "" : Preorders.NameOf(pending.ItemKey);
        _allowEveryone = Plugin.AllowEveryone.Value;
        Net.BroadcastShopState();
    }

    /// <summary>A new shop: the last shop's delivered item is gone.</summary>
    internal static void Reset()
    {
        LocalPreordered = null;
        PreorderedViewId = 0;
    }

    /// <summary>The element order is the wire format and must match FromNetwork.</summary>
    internal static object[] ToNetwork() => new object[] { _allowEveryone, PendingItemName ?? "", PreorderedViewId };

    internal static void FromNetwork(object[] data)
    {
        // Missing or wrong-typed values fall back to false, 0 or empty.
        data ??= Array.Empty<object>();
        _allowEveryone = data.Length > 0 && data[0] is bool allow && allow;
        PendingItemName = data.Length > 1 && data[1] is string name ? name : "";
        PreorderedViewId = data.Length > 2 && data[2] is int id ? id : 0;
    }
}
