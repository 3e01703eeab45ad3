/*
 * Builds and drives the catalog popup from a CatalogInfo. Open first closes any earlier page, then
 * either shows the denial message or builds the page: a cancel option, a category slider and one
 * button per item. Each item button is stored in Rows with its category id, so the slider callback
 * can hide rows of other categories. Picking an item or cancelling opens a confirmation popup,
 * which closes the page and passes a command string to Preorders.OnLocalCommand.
 */
using System;
using System.Collections.Generic;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace ShopPreorder;

/// <summary>
/// The catalog menu, built with MenuLib's page API. Only touched when MenuLib is installed.
/// </summary>
internal static class CatalogMenu
{
    private const string Gold = "#FFCC1A";
    private const string Grey = "#7F7F7F";

    private static REPOPopupPage _page;
    /// <summary>
    /// Pairs each created item button with its category id; ShowCategory reads it to filter rows.
    /// </summary>
    private static readonly List<KeyValuePair<REPOButton, int>> Rows = new();

    /// <summary>
    /// Uses Unity's object truthiness, so a destroyed page counts as closed.
    /// </summary>
    internal static bool IsOpen => _page;

    internal static void Close()
    {
        try
        {
            if (_page) _page.ClosePage(true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Closing catalog: " + e.Message);
        }

        // State is reset even when ClosePage threw, so a broken page never blocks the next Open.
        _page = null;
        Rows.Clear();
    }

    internal static void Open(CatalogInfo info)
    {
        // Closing first keeps at most one page open and empties Rows before new buttons are added.
        Close();
        if (!info.Allowed)
        {
            Plugin.ShowMessages(new[] { info.DeniedReason });
            return;
        }

        // The page gets its own Close button; ESC closes it as well.
        _page = MenuAPI.CreateREPOPopupPage("Preorder Catalog", REPOPopupPage.PresetSide.Left, false, true);
        _page.onEscapePressed = () => true;

        _page.AddElement(parent => MenuAPI.CreateREPOButton("Close", Close, parent, new Vector2(66, 18)));
        AddLabel(_page, $"Team money: <color={Gold}>${info.Money}K</color>");
        AddLabel(_page, "<size=70%>" + info.Status + "</size>");

        // Offer cancelling whenever the host allows it.
        if (info.CanCancel)
        {
            _page.AddElementToScrollView(scroll => MenuAPI.CreateREPOButton(
                $"Cancel {info.PendingName} preorder <color={Gold}>(+${info.Refund}K)</color>",
                () => ConfirmCancel(info), scroll).rectTransform);
        }

        // While a preorder is pending, the item list is left out entirely, so only the cancel
        // option (if allowed) is offered.
        if (info.HasPending)
        {
            // Only mention cancelling when it is allowed.
            if (info.CanCancel) AddLabel(_page, "<size=70%>Cancel it to pick something else.</size>");
            _page.OpenPage(false);
            return;
        }

        if (info.Keys.Count == 0)
        {
            AddLabel(_page, "<size=70%>Everything is already on the shelves!</size>");
            _page.OpenPage(false);
            return;
        }

        // The category slider filters the items below it.
        _page.AddElementToScrollView(scroll => MenuAPI.CreateREPOSlider(
            "Category", "", ShowCategory, scroll, CatalogInfo.Categories, CatalogInfo.Categories[0]).rectTransform);
        _page.AddElementToScrollView(scroll => MenuAPI.CreateREPOSpacer(scroll, default, new Vector2(0, 10)).rectTransform);

        for (var i = 0; i < info.Keys.Count; i++)
        {
            var key = info.Keys[i];
            var name = info.Names[i];
            var price = info.Prices[i];
            var category = info.CategoryIds[i];
            // Unaffordable items are still listed, but greyed out. For example, price 12 with 10
            // money gives affordable false, and clicking it only explains the shortfall.
            var affordable = price <= info.Money;

            var label = affordable
                ? $"{name}  <color={Gold}>${price}K</color>"
                : $"<color={Grey}>{name}  ${price}K</color>";

            _page.AddElementToScrollView(scroll =>
            {
                // key, name and price are fresh locals on each pass, so each button's lambda
                // captures its own item rather than the shared loop index.
                var button = MenuAPI.CreateREPOButton(label,
                    () => OnItemClicked(key, name, price, affordable, info.Money), scroll);
                // Registering inside the build callback pairs the button actually created with its
                // category.
                Rows.Add(new KeyValuePair<REPOButton, int>(button, category));
                return button.rectTransform;
            });
        }

        _page.OpenPage(false);
    }

    private static void AddLabel(REPOPopupPage page, string text)
    {
        page.AddElementToScrollView(scroll => MenuAPI.CreateREPOLabel(text, scroll).rectTransform);
    }

    /// <summary>Show only the rows of one category.</summary>
    private static void ShowCategory(string category)
    {
        // The slider reports the option text - map it back to its index.
        var index = Array.IndexOf(CatalogInfo.Categories, category);
        foreach (var row in Rows)
        {
            if (!row.Key) continue;
            // index is -1 for unknown text and 0 for All, and both show every row. For example,
            // Tools is index 7, so only rows with category 7 stay visible.
            row.Key.repoScrollViewElement.visibility = index <= 0 || row.Value == index;
        }

        try
        {
            if (_page && _page.scrollView) _page.scrollView.SetScrollPosition(0f);
        }
        catch { /* cosmetic */ }
    }

    private static void OnItemClicked(string key, string name, int price, bool affordable, int money)
    {
        if (!affordable)
        {
            Plugin.ShowMessages(new[]
            {
                $"{name} costs ${price}K to preorder. The team has ${money}K."
            });
            return;
        }

        MenuAPI.OpenPopup(
            "Preorder?",
            Plugin.Gold,
            $"Preorder <b>{name}</b> for <b>${price}K</b>?\n" +
            "It will be waiting on a shelf in the next shop.\n" +
            "<size=80%>The shopkeeper might even give you a discount...</size>",
            () =>
            {
                Close();
                // Sends the item key with a '#key ' prefix through the same path a typed chat
                // command takes.
                Preorders.OnLocalCommand("#key " + key);
            });
    }

    private static void ConfirmCancel(CatalogInfo info)
    {
        MenuAPI.OpenPopup(
            "Cancel preorder?",
            Color.red,
            $"Cancel the <b>{info.PendingName}</b> preorder and get <b>${info.Refund}K</b> back?",
            () =>
            {
                Close();
                // Goes through the same command path as typing the cancel command.
                Preorders.OnLocalCommand("cancel");
            });
    }
}
