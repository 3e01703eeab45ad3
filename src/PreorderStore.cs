using System;
using System.Globalization;
using System.IO;
using BepInEx;

namespace ShopPreorder;

/// <summary>
/// The team's pending preorder, kept in a small file in BepInEx's config folder per save, so a paid
/// preorder outlives a restart of the game until a shop delivers it, and never turns up in another
/// save.
/// </summary>
internal static class PreorderStore
{
    internal class Preorder
    {
        public string ItemKey;
        /// <summary>In $K, what a cancel or a refund gives back.</summary>
        public int PricePaid;
        public string OrderedBy;
    }

    private static string FilePath =>
        Path.Combine(Paths.ConfigPath, $"{Plugin.Guid}.{StatsManager.instance.saveFileCurrent}.preorder");

    /// <summary>Null when nothing is preordered in this save.</summary>
    internal static Preorder Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Three lines: the item's key, the price paid, who ordered it.
            var lines = File.ReadAllLines(FilePath);
            return new Preorder
            {
                ItemKey = lines[0],
                PricePaid = int.Parse(lines[1], CultureInfo.InvariantCulture),
                OrderedBy = lines[2]
            };
        }
        catch (Exception e)
        {
            // An unreadable file counts as no preorder, so the shop still works.
            Plugin.Log.LogWarning("Could not read the preorder: " + e.Message);
            return null;
        }
    }

    internal static void Save(Preorder preorder)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(FilePath, new[]
        {
            preorder.ItemKey, preorder.PricePaid.ToString(CultureInfo.InvariantCulture), preorder.OrderedBy
        });
    }

    internal static void Clear() => File.Delete(FilePath);
}
