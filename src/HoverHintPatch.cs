using System;
using HarmonyLib;

namespace ShopPreorder;

/// <summary>
/// Adds a preorder line to the hover text of shop items: a paid mark on the preordered
/// item, otherwise a hint how to preorder something else.
/// </summary>
[HarmonyPatch(typeof(SemiFunc), "UIItemInfoText")]
internal static class HoverHintPatch
{
    /// <summary>
    /// The private shopItem flag is read through a field reference.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ItemAttributes, bool> ShopItem =
        AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");

    // ReSharper disable InconsistentNaming
    private static void Prefix(ItemAttributes itemAttributes, ref string message)
    {
        try
        {
            if (!itemAttributes || !SemiFunc.RunIsShop()) return;

            // The paid mark is checked before the shopItem test, so it shows whatever that flag
            // says.
            if (ShopState.IsPreordered(itemAttributes))
            {
                message += "\n<size=75%><color=#5CFF7A>PREORDERED - PAID</color></size>";
                return;
            }

            // The hint appears only on items for sale and only when this player may preorder.
            if (!ShopItem(itemAttributes) || !ShopState.LocalCanPreorder) return;

            string hint;
            // Name a pending preorder; otherwise point at the catalog key, or at the
            // chat command when MenuLib is missing.
            if (!string.IsNullOrEmpty(ShopState.PendingItemName))
                hint = $"{ShopState.PendingItemName} is preordered for the next shop.";
            else if (Plugin.HasMenuLib)
                hint = "Not what you wanted? Press [" + Plugin.CatalogKeyName + "] to preorder something else.";
            else
                hint = "Not what you wanted? Type /preorder list in chat.";
            // Appended to the message passed by ref, so the game shows it with the item's own
            // text.
            message += $"\n<size=70%><color=#FFCC1A>{hint}</color></size>";
        }
        catch (Exception e)
        {
            // Failures are only logged so the game's hover text still shows.
            Plugin.Log.LogWarning("Hover hint failed: " + e.Message);
        }
    }
    // ReSharper restore InconsistentNaming
}
