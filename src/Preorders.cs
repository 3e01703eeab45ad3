/*
 * Runs every /preorder command on the host: HandleOnHost picks help, list, cancel or an order from
 * the text and answers the requester. An order passes a chain of checks (shop level, permission,
 * no pending preorder, a known enabled item, not on the shelves, affordable), then applies this
 * shop's discount roll, saves the preorder through PreorderStore and only then takes the money. A
 * cancel adds the amount paid back and deletes the saved preorder. Both end with
 * ShopState.HostRefreshAndBroadcast so every player sees the new pending item. BuildCatalog yields
 * the same rows and prices that the list command prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShopPreorder;

/// <summary>
/// The host's side of preordering: the chat commands, the catalog's rows and prices, and placing or
/// cancelling the team's one preorder, paid now from the team's money.
/// </summary>
internal static class Preorders
{
    private const string NotAllowed = "Only the host can preorder (the host's AllowEveryone setting is off).";

    /// <summary>
    /// Item key to the discount percent rolled in this shop, 0 for none. Kept for the whole shop so
    /// cancelling and ordering again does not re-roll; ShopInitializePatch clears it.
    /// </summary>
    internal static readonly Dictionary<string, int> DiscountRolls = new();

    /// <summary>The host handles its own commands; any other player asks the host.</summary>
    internal static void OnLocalCommand(string args)
    {
        // Off the host the raw text goes to Net.SendRequest unchanged; only the host reads or
        // changes the team's money and the saved preorder.
        if (ShopState.IsHost) HandleOnHost(args, Net.LocalRequester());
        else Net.SendRequest(args);
    }

    internal static void HandleOnHost(string args, Requester who)
    {
        try
        {
            var text = (args ?? "").Trim();
            // Only the keywords ignore case; an item name keeps the case that was typed. Null or
            // blank input becomes "" and shows the help.
            switch (text.ToLowerInvariant())
            {
                case "":
                case "help":
                    who.Reply(Help());
                    break;
                case "list":
                    who.Reply(List(who));
                    break;
                case "cancel":
                    Cancel(who);
                    break;
                // "#key " is five characters, so Substring(5) leaves the bare key, which is used
                // as given with no name search.
                default:
                    // The catalog sends the item's key, people type a name.
                    if (text.StartsWith("#key ", StringComparison.OrdinalIgnoreCase)) Place(who, text.Substring(5).Trim(), true);
                    else Place(who, text, false);
                    break;
            }
        }
        catch (Exception e)
        {
            // A failing command is only logged, so the requester gets no reply.
            Plugin.Log.LogError("Preorder command failed: " + e);
        }
    }

    private static string[] Help()
    {
        var pending = PreorderStore.Load();
        var lines = new List<string>
        {
            "Preorder an item for the next shop, paid now from the team's money.",
            "/preorder list shows the items, /preorder <item> orders one, /preorder cancel gives the money back."
        };
        if (Plugin.HasMenuLib) lines.Add($"Or press [{Plugin.CatalogKeyName}] in the shop for the catalog.");
        lines.Add(pending == null ? "Nothing is preordered." : $"{NameOf(pending.ItemKey)} is preordered for the next shop.");
        return lines.ToArray();
    }

    private static string[] List(Requester who)
    {
        var info = BuildCatalog(who);
        // A denied listing is a single line with the reason; otherwise GroupBy keeps the order in
        // which categories first appear, which is BuildCatalog's sorted order, so each category
        // becomes one line.
        if (!info.Allowed) return new[] { info.DeniedReason };
        // The rows come sorted by category: one line each.
        return Enumerable.Range(0, info.Keys.Count)
            .GroupBy(i => info.CategoryIds[i])
            .Select(row => $"{CatalogInfo.Categories[row.Key]}: " +
                           string.Join(", ", row.Select(i => $"{info.Names[i]} ${info.Prices[i]}K")))
            .Append($"The team has ${info.Money}K.")
            .ToArray();
    }

    private static void Cancel(Requester who)
    {
        if (!MayPreorder(who)) { who.Reply(new[] { NotAllowed }); return; }
        var pending = PreorderStore.Load();
        if (pending == null) { who.Reply(new[] { "Nothing is preordered." }); return; }

        // PricePaid is the discounted charge, so a cancel returns exactly what was taken, not the
        // catalog price.
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + pending.PricePaid);
        // Cleared before the broadcast, so the refreshed state reads no pending item.
        PreorderStore.Clear();
        ShopState.HostRefreshAndBroadcast();
        var name = NameOf(pending.ItemKey);
        who.Reply(new[] { $"Cancelled the {name} preorder. ${pending.PricePaid}K is back with the team." });
        Plugin.AnnounceToOthers(who, new[] { $"{who.Name} cancelled the {name} preorder." });
    }

    private static void Place(Requester who, string text, bool byKey)
    {
        if (!SemiFunc.RunIsShop()) { who.Reply(new[] { "Preorders are placed in the shop." }); return; }
        if (!MayPreorder(who)) { who.Reply(new[] { NotAllowed }); return; }
        var pending = PreorderStore.Load();
        if (pending != null)
        {
            who.Reply(new[] { $"{NameOf(pending.ItemKey)} is preordered already. Type /preorder cancel to pick another item." });
            return;
        }

        // FindKey has already replied when it returns null, so nothing more is said here.
        var key = byKey ? text : FindKey(text, who);
        if (key == null) return;
        // The Unity bool test also rejects an item object that has been destroyed.
        if (!StatsManager.instance.itemDictionary.TryGetValue(key, out var item) || !item || item.disabled)
        {
            who.Reply(new[] { "That item can't be preordered." });
            return;
        }

        var name = DisplayName(item);
        // Items on the shelves now are sold in this shop, so they can't be ordered for the next
        // one.
        if (OnShelves().Contains(item)) { who.Reply(new[] { $"{name} is on the shelves right now - buy it here." }); return; }
        var price = CatalogPrice(item);
        var money = SemiFunc.StatGetRunCurrency();
        // Affordability is judged on the undiscounted price, so a discount never lets the team
        // order what it couldn't otherwise pay for.
        if (price > money) { who.Reply(new[] { $"{name} costs ${price}K to preorder. The team has ${money}K." }); return; }

        if (!DiscountRolls.TryGetValue(key, out var discount))
        {
            // Random.Range with ints excludes its upper bound: Range(0, 100) gives 0..99, so a
            // chance of 25 hits on 0..24, which is 25 in 100. The +1 makes the maximum percent
            // reachable.
            discount = UnityEngine.Random.Range(0, 100) < Plugin.DiscountChancePercent.Value
                ? UnityEngine.Random.Range(Plugin.DiscountMinPercent.Value, Plugin.DiscountMaxPercent.Value + 1)
                : 0;
            DiscountRolls[key] = discount;
        }
        // Example: price 13, discount 15 gives 11.05, charged 11; price 10, discount 25 gives 7.5,
        // charged 8 because midpoints round away from zero.
        var charge = (int)Math.Round(price * (100 - discount) / 100.0, MidpointRounding.AwayFromZero);

        // Saved before the money is taken, so a failed save costs nothing.
        PreorderStore.Save(new PreorderStore.Preorder { ItemKey = key, PricePaid = charge, OrderedBy = who.Name });
        // Uses the money read before the checks; nothing between that read and here changes it.
        SemiFunc.StatSetRunCurrency(money - charge);
        ShopState.HostRefreshAndBroadcast();

        const string waits = "It will be waiting on a shelf in the next shop.";
        who.Reply(discount > 0
            ? new[] { $"!{discount}% OFF!", $"The shopkeeper likes you: {name} for ${charge}K instead of ${price}K.", waits }
            : new[] { $"Preordered {name} for ${charge}K.", waits });
        Plugin.AnnounceToOthers(who, new[] { $"{who.Name} preordered {name} for the next shop." });
    }

    /// <summary>The exact name first, else the one name holding the text; says why when there is none.</summary>
    private static string FindKey(string text, Requester who)
    {
        var items = StatsManager.instance.itemDictionary.Where(p => p.Value && !p.Value.disabled).ToList();
        var exact = items.FirstOrDefault(p => DisplayName(p.Value).Equals(text, StringComparison.OrdinalIgnoreCase));
        // With no exact match FirstOrDefault returns a default pair whose Value is null, which
        // tests false.
        if (exact.Value) return exact.Key;

        // Any name containing the text counts; exactly one match is used, none or several are
        // reported and return null.
        var found = items.Where(p => DisplayName(p.Value).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        if (found.Count == 1) return found[0].Key;
        who.Reply(new[]
        {
            found.Count == 0
                ? $"No item is called \"{text}\". Type /preorder list to see them."
                : "Which one? " + string.Join(", ", found.Select(p => DisplayName(p.Value)))
        });
        return null;
    }

    internal static CatalogInfo BuildCatalog(Requester who)
    {
        var info = new CatalogInfo { Money = SemiFunc.StatGetRunCurrency() };
        // A denied catalog still carries the team's money.
        if (!SemiFunc.RunIsShop() || !MayPreorder(who))
        {
            info.Allowed = false;
            info.DeniedReason = SemiFunc.RunIsShop() ? NotAllowed : "The catalog opens in the shop.";
            return info;
        }

        info.Status = $"Preorder fee: +{Plugin.MarkupPercent.Value}%. " +
                      (Plugin.AllowEveryone.Value ? "Everyone can preorder." : "Only the host can preorder.");
        var pending = PreorderStore.Load();
        if (pending != null)
        {
            // CanCancel simply follows HasPending, since MayPreorder has already passed at this
            // point.
            info.HasPending = info.CanCancel = true;
            info.PendingName = NameOf(pending.ItemKey);
            info.Refund = pending.PricePaid;
        }

        var shelved = OnShelves();
        // Uses the same filter as Place (enabled, not on the shelves), sorted by category id and
        // then by name, so List can group consecutive rows.
        foreach (var row in StatsManager.instance.itemDictionary
                     .Where(p => p.Value && !p.Value.disabled && !shelved.Contains(p.Value))
                     .OrderBy(p => CategoryOf(p.Value)).ThenBy(p => DisplayName(p.Value)))
        {
            info.Keys.Add(row.Key);
            info.Names.Add(DisplayName(row.Value));
            info.Prices.Add(CatalogPrice(row.Value));
            info.CategoryIds.Add(CategoryOf(row.Value));
        }
        return info;
    }

    /// <summary>A random other item of the same category, for the shopkeeper's mix-up; null when none.</summary>
    internal static Item PickConfusedItem(Item ordered)
    {
        // Category is compared through CatalogInfo.CategoryOf, so any item types that map to one
        // category count as the same; an item alone in its category gives null.
        var others = StatsManager.instance.itemDictionary.Values
            .Where(i => i && i != ordered && !i.disabled && CategoryOf(i) == CategoryOf(ordered)).ToList();
        return others.Count == 0 ? null : others[UnityEngine.Random.Range(0, others.Count)];
    }

    /// <summary>
    /// An empty itemName falls back to the Unity object's name.
    /// </summary>
    internal static string DisplayName(Item item) => string.IsNullOrEmpty(item.itemName) ? item.name : item.itemName;

    /// <summary>The display name of an item key; the key itself when the item is gone.</summary>
    internal static string NameOf(string key) =>
        StatsManager.instance.itemDictionary.TryGetValue(key, out var item) && item ? DisplayName(item) : key;

    /// <summary>
    /// The host always may; other players may only while AllowEveryone is on.
    /// </summary>
    private static bool MayPreorder(Requester who) => who.IsHost || Plugin.AllowEveryone.Value;

    private static int CategoryOf(Item item) => CatalogInfo.CategoryOf((int)item.itemType);

    /// <summary>The items of live shop items: these are bought in this shop, not preordered.</summary>
    private static HashSet<Item> OnShelves() => new(UnityEngine.Object.FindObjectsOfType<ItemAttributes>()
        .Where(a => a && HoverHintPatch.ShopItem(a)).Select(a => a.item));

    /// <summary>The shop's price at the middle of the item's value range, plus the preorder fee, in $K.</summary>
    private static int CatalogPrice(Item item)
    {
        // The midpoint of the range, not a random draw, so the price comes out the same on every
        // call.
        var dollars = (item.value.valueMin + item.value.valueMax) / 2f;
        var shopPrice = Math.Max(1, (int)Math.Ceiling(dollars * ShopManager.instance.itemValueMultiplier / 1000f));
        // Example: values 1000 to 2000 give 1500 dollars; at multiplier 4 that is 6000/1000, so 6
        // $K; a 20% markup gives 7.2, rounded to 7 $K.
        return (int)Math.Round(shopPrice * (100 + Plugin.MarkupPercent.Value) / 100.0, MidpointRounding.AwayFromZero);
    }
}
