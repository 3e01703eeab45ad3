/*
 * Carries the catalog menu's data from host to client. ToNetwork flattens the fields into a fixed
 * twelve-slot object array of bools, ints, strings and arrays, and FromNetwork rebuilds it by
 * reading each slot by position. Keys, Names, Prices and CategoryIds are parallel lists, with one
 * entry per offered item at the same index.
 */
using System.Collections.Generic;

namespace ShopPreorder;

/// <summary>
/// Everything a client needs to draw the catalog menu, sent by the host as
/// primitives so it serializes through Photon unchanged.
/// </summary>
internal class CatalogInfo
{
    public bool Allowed = true;
    public string DeniedReason = "";
    public int Money;
    public string Status = "";
    public bool HasPending;
    public string PendingName = "";
    public bool CanCancel;
    public int Refund;

    public readonly List<string> Keys = new();
    public readonly List<string> Names = new();
    public readonly List<int> Prices = new();

    internal static readonly string[] Categories =
    {
        "All", "Upgrades", "Weapons", "Explosives", "Health", "Drones", "Carts & Vehicles", "Tools", "Other"
    };

    /// <summary>
    /// Returns an index into Categories but never 0, so every item lands in a concrete category.
    /// For example, itemType 9 gives 2 (Weapons), and any unlisted type gives 8 (Other).
    /// </summary>
    internal static int CategoryOf(int itemType) => itemType switch
    {
        3 => 1,
        7 or 9 or 15 => 2,
        6 or 11 => 3,
        8 => 4,
        0 or 1 => 5,
        2 or 12 or 14 => 6,
        10 or 13 => 7,
        _ => 8
    };

    public readonly List<int> CategoryIds = new();

    public object[] ToNetwork()
    {
        // Slot order must match FromNetwork exactly; note that CanCancel comes before PendingName.
        // Null strings are sent as empty strings.
        return new object[]
        {
            Allowed, DeniedReason ?? "", Money, Status ?? "", HasPending, CanCancel, PendingName ?? "", Refund,
            Keys.ToArray(), Names.ToArray(), Prices.ToArray(), CategoryIds.ToArray()
        };
    }

    public static CatalogInfo FromNetwork(object[] data)
    {
        var info = new CatalogInfo();
        // A missing or short array does not throw. It yields a denied catalog, so the menu shows a
        // message instead.
        if (data == null || data.Length < 12)
        {
            info.Allowed = false;
            info.DeniedReason = "The host sent a broken catalog.";
            return info;
        }

        // A slot of the wrong type falls back to false, an empty string or 0 instead of failing.
        info.Allowed = data[0] is bool allowed && allowed;
        info.DeniedReason = data[1] as string ?? "";
        info.Money = data[2] is int money ? money : 0;
        info.Status = data[3] as string ?? "";
        info.HasPending = data[4] is bool pending && pending;
        info.CanCancel = data[5] is bool canCancel && canCancel;
        info.PendingName = data[6] as string ?? "";
        info.Refund = data[7] is int refund ? refund : 0;

        if (data[8] is string[] keys) info.Keys.AddRange(keys);
        if (data[9] is string[] names) info.Names.AddRange(names);
        if (data[10] is int[] prices) info.Prices.AddRange(prices);
        if (data[11] is int[] categories) info.CategoryIds.AddRange(categories);
        return info;
    }
}
