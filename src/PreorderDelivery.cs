/*
 * Places a paid preorder in the shop on the host. A prefix on the shop's volume-filling method
 * loads the stored preorder and may swap it for another item. It then claims one shelf spot and
 * spawns the item there through the game's own spawn method, recording the expected item and
 * position in Delivery. A postfix on ItemAttributes.GetValue waits for the first matching item
 * near that spot, sets its value to zero, pushes the zero value to other clients and marks the
 * item in ShopState. The stored preorder is cleared only once spawning succeeds, so a failed
 * attempt carries it to the next shop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ShopPreorder;

/// <summary>
/// Before the shop fills its shelf spots, the host puts a pending preorder on one of them.
/// </summary>
[HarmonyPatch]
internal static class ShopPopulatePatch
{
    // ReSharper disable once InconsistentNaming
    private static readonly MethodInfo SpawnShopItem =
        AccessTools.Method(typeof(PunManager), "SpawnShopItem");

    /// <summary>
    /// Matches by name and parameter count so the one-parameter overload is patched.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(PunManager))
            .First(m => m.Name == "ShopPopulateItemVolumes" && m.GetParameters().Length == 1);

    // ReSharper disable once InconsistentNaming
    private static void Prefix(PunManager __instance, object[] __args)
    {
        // Catches exceptions so a delivery failure never stops the shop from filling. __args[0] is
        // passed on as the spawn-list argument.
        try { Deliver(__instance, __args[0]); }
        catch (Exception e) { Plugin.Log.LogError("Preorder delivery failed: " + e); }
    }

    private static void Deliver(PunManager pun, object spawns)
    {
        // Only the host delivers, and only in a shop level.
        if (SemiFunc.IsNotMasterClient() || !SemiFunc.RunIsShop()) return;

        var pending = PreorderStore.Load();
        if (pending == null) return;

        var shop = ShopManager.instance;
        if (!shop || shop.itemVolumes == null) return;

        // An item key that no longer resolves refunds the paid price to run currency and drops the
        // preorder rather than retrying forever.
        if (!StatsManager.instance.itemDictionary.TryGetValue(pending.ItemKey, out var item) || !item)
        {
            Plugin.Log.LogWarning($"Preordered item '{pending.ItemKey}' no longer exists. Refunding ${pending.PricePaid}K.");
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + pending.PricePaid);
            PreorderStore.Clear();
            Plugin.AnnounceToAllLater(8f, $"The preorder vanished from the catalog. ${pending.PricePaid}K refunded.");
            return;
        }

        // Sometimes the shopkeeper mixes up the order.
        var deliveredItem = item;
        var confused = false;
        // With ConfusionChancePercent at 25, the rolls 0 to 24 out of 0 to 99 swap the item, which
        // is a 25 percent chance.
        if (UnityEngine.Random.Range(0, 100) < Plugin.ConfusionChancePercent.Value)
        {
            var ringer = Preorders.PickConfusedItem(item);
            // If no replacement is found, the ordered item is delivered.
            if (ringer)
            {
                deliveredItem = ringer;
                confused = true;
            }
        }
        
        // Prefers a spot already sized for the item, otherwise takes the first non-null spot.
        var free = shop.itemVolumes.FirstOrDefault(
            v => v && v.itemVolume == deliveredItem.itemVolume) ?? shop.itemVolumes.FirstOrDefault(v => v);
        if (!free)
        {
            Plugin.Log.LogWarning("No free shelf spot for the preorder - it will try again next shop.");
            return;
        }

        // The spot takes the item's volume so the item fits there; FreeItemPatch
        // zeroes its price once it has spawned.
        free.itemVolume = deliveredItem.itemVolume;

        // These values tell FreeItemPatch which spawned object to make free.
        Delivery.ExpectedItem = deliveredItem;
        Delivery.ExpectedPosition = free.transform.position;
        Delivery.Waiting = true;

        var spawnParams = new object[] { free, new List<Item> { deliveredItem }, 0, false, spawns };
        // Calls the spawn method by reflection with the spot, a one-item list and the game's
        // spawns argument. A false result means nothing spawned, so Waiting is switched off again
        // and the preorder is kept.
        if (!(bool)SpawnShopItem.Invoke(pun, spawnParams))
        {
            Delivery.Waiting = false;
            Plugin.Log.LogWarning("Could not spawn the preordered item - it will try again next shop.");
            return;
        }

        // The used spot is removed from the list and destroyed, so normal filling does not reuse
        // it.
        shop.itemVolumes.Remove(free);
        UnityEngine.Object.Destroy(free.gameObject);

        PreorderStore.Clear();
        ShopState.HostRefreshAndBroadcast();

        var ordered = Preorders.DisplayName(item);
        var delivered = Preorders.DisplayName(deliveredItem);
        Plugin.Log.LogInfo(confused
            ? $"Delivered {deliveredItem.name} instead of {item.name} (shopkeeper confused)."
            : $"Delivered preordered {deliveredItem.name}.");
        if (confused)
            Plugin.AnnounceToAllLater(8f, "!THE SHOPKEEPER GOT CONFUSED", $"{pending.OrderedBy} ordered {ordered}... but got {delivered}. It's free, at least!");
        else
            Plugin.AnnounceToAllLater(8f, $"{pending.OrderedBy}'s preordered {delivered} is on the shelf - already paid for!");
    }
}

/// <summary>
/// Items on the delivery spot are free. Runs after the game's own GetValue
/// (Harmony default priority) and zeroes the result again.
/// </summary>
[HarmonyPatch(typeof(ItemAttributes), "GetValue")]
internal static class FreeItemPatch
{
    private static readonly AccessTools.FieldRef<ItemAttributes, int> Value =
        AccessTools.FieldRefAccess<ItemAttributes, int>("value");

    private static readonly AccessTools.FieldRef<ItemAttributes, PhotonView> View =
        AccessTools.FieldRefAccess<ItemAttributes, PhotonView>("photonView");

    // ReSharper disable once InconsistentNaming
    private static void Postfix(ItemAttributes __instance)
    {
        // Does nothing unless a delivery is pending and this is the host or single player.
        if (!Delivery.Waiting || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (__instance.item != Delivery.ExpectedItem) return;
        // Requires the same item within 2 units of the delivery spot, so copies elsewhere keep
        // their price.
        if (Vector3.Distance(__instance.transform.position, Delivery.ExpectedPosition) > 2f) return;

        // Cleared before anything else so only one spawned object is made free.
        Delivery.Waiting = false;

        Value(__instance) = 0;
        var view = View(__instance);
        // A ViewID of 0 means the object has no network view; otherwise the RPC pushes value 0 to
        // other clients.
        if (SemiFunc.IsMultiplayer() && view && view.ViewID != 0)
            view.RPC("GetValueRPC", RpcTarget.Others, 0);

        // Recomputes the shop cost with the zeroed value.
        SemiFunc.ShopUpdateCost();
        Plugin.Log.LogInfo($"Made preordered {__instance.item.name} free.");
        ShopState.LocalPreordered = __instance;
        // Stores the view id as well as the object, so the preordered item can be identified in
        // the state sent to other players.
        ShopState.PreorderedViewId = ShopState.ViewIdOf(__instance);
        ShopState.HostRefreshAndBroadcast();
    }
}
