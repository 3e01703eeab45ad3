/*
 * Tests the delivery side of a preorder through the Game and Host harness. An order placed in one
 * shop is stored, survives Host.Level, and shows up as a $0K shelf item in the next shop, after
 * which PreorderStore holds nothing. Clients learn what to mark from the host's event 151, whose
 * CustomData the tests build as a flag, a pending item name and a PhotonView ID. Every test starts
 * with Game.StartShop and checks the text lines collected in Game.Shown or the events recorded in
 * PhotonNetwork.Sent.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using ShopPreorder;
using UnityEngine;
using Xunit;

namespace Tests;

public class DeliveryTests
{
    /// <summary>
    /// Returns the PhotonView ID of the first ItemAttributes in the scene whose item has that name,
    /// the number event 151 carries to mark one shelf item; First throws if no such item exists.
    /// </summary>
    private static int ViewIdOf(string itemName) => Object.FindObjectsOfType<ItemAttributes>()
        .First(a => a.item.itemName == itemName).GetComponent<PhotonView>().ViewID;

    /// <summary>
    /// Puts an event 151 from actor 1 into the local client as if it came over the network, so a
    /// test sitting in a client's seat can act as the host.
    /// </summary>
    private static void HostSends(params object[] state) =>
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 151, Sender = 1, CustomData = state });

    [Fact]
    public void APreorderIsDeliveredFreeAndMarkedInTheNextShop()
    {
        Game.StartShop();
        Host.Type("/po health");
        Host.Level();
        Host.Shop();
        Assert.Contains("[shelf] Small Health Pack $0K", Game.Shown);
        Assert.Null(PreorderStore.Load());
        // The announcement is delayed: it is missing right after the shop opens and appears after
        // Host.Wait(10).
        Assert.DoesNotContain("already paid for!", Game.Shown);
        Host.Wait(10);
        Assert.Contains("Host's preordered Small Health Pack is on the shelf - already paid for!", Game.Shown);

        // Looking at the delivered item shows the paid tag, while any other item shows the hint to
        // preorder something else.
        Host.Look("Health");
        Assert.Contains("[hover] Small Health Pack | PREORDERED - PAID", Game.Shown);
        Assert.Contains("[tag] PREORDERED - PAID", Game.Shown);
        Host.Look("Handgun");
        Assert.Contains("[hover] Handgun | Not what you wanted? Press [P] to preorder something else.", Game.Shown);
    }

    [Fact]
    public void AClientMarksItemsFromTheHostsBroadcastState()
    {
        Game.StartShop();
        PhotonNetwork.JoinRoom(1, new Player(2, "Bob"), new Player(1, "Host"));
        Host.Look("Grenade");
        // Before any host state arrives, the client shows no preorder hint at all.
        Assert.DoesNotContain("Not what you wanted", Game.Shown);

        // A pending name with view ID 0 marks no shelf item, so items only hint at the bat ordered
        // for the next shop.
        HostSends(true, "Baseball Bat", 0);
        Host.Look("Grenade");
        Assert.Contains("[hover] Grenade | Baseball Bat is preordered for the next shop.", Game.Shown);

        // An empty name with a view ID marks that one shelf item as the paid delivery.
        HostSends(true, "", ViewIdOf("Handgun"));
        Host.Look("Handgun");
        Assert.Contains("[hover] Handgun | PREORDERED - PAID", Game.Shown);
        Assert.Contains("[tag] PREORDERED - PAID", Game.Shown);
    }

    [Fact]
    public void AConfusedShopkeeperDeliversAnotherItemOfTheCategory()
    {
        Game.StartShop();
        // A 100% confusion chance makes the swap certain, so the bat order always arrives as
        // another item, here the Handgun.
        Plugin.ConfusionChancePercent.Value = 100;
        Host.Type("/po bat");
        Host.Level();
        Host.Shop();
        Host.Wait(15);
        Assert.Contains("[shelf] Handgun $0K", Game.Shown);
        Assert.Contains("[BIG] {!} THE SHOPKEEPER GOT CONFUSED", Game.Shown);
        Assert.Contains("Host ordered Baseball Bat... but got Handgun. It's free, at least!", Game.Shown);
    }

    [Fact]
    public void AVanishedItemIsRefundedAndAFullShopKeepsThePreorder()
    {
        Game.StartShop();
        // A stored order whose ItemKey matches no item; opening the shop refunds its $7K, so the
        // $20K the team starts with becomes 20 + 7 = 27.
        PreorderStore.Save(new PreorderStore.Preorder { ItemKey = "Item Gone", PricePaid = 7, OrderedBy = "Bob" });
        Host.Shop();
        Assert.Equal(27, Game.Money);
        Assert.Null(PreorderStore.Load());
        Host.Wait(10);
        Assert.Contains("The preorder vanished from the catalog. $7K refunded.", Game.Shown);

        Host.Type("/po health");
        // With no item volumes left, populating the shop finds no spot, so the order stays stored
        // for a later shop.
        ShopManager.instance.itemVolumes.Clear();
        PunManager.instance.ShopPopulateItemVolumes(new List<Item>());
        Assert.Contains("No free shelf spot for the preorder", Game.Shown);
        Assert.NotNull(PreorderStore.Load());
    }

    [Fact]
    public void ANewShopForgetsTheDeliveredItemForEveryone()
    {
        Game.StartShop();
        PhotonNetwork.JoinRoom(1, new Player(1, "Host"), new Player(2, "Bob"));
        Host.Type("/po health");
        Host.Level();
        Host.Shop();
        // The third value of the host's last event 151 is the view ID of the item it just placed.
        var state = (object[])PhotonNetwork.Sent.Last(s => s.Code is (byte)151).Data;
        Assert.Equal(ViewIdOf("Small Health Pack"), state[2]);
        Assert.Contains(PhotonNetwork.Sent, s => "GetValueRPC".Equals(s.Code) && s.Targets.SequenceEqual(new[] { 2 }));

        // Opening another shop sends view ID 0 in the next broadcast, so clients stop marking the
        // old item.
        Host.Shop();
        state = (object[])PhotonNetwork.Sent.Last(s => s.Code is (byte)151).Data;
        Assert.Equal(0, state[2]);
    }

    [Fact]
    public void APreorderOfOneSaveIsNotSeenInAnother()
    {
        Game.StartShop();
        Host.Type("/po health");
        // Switching to another save name hides the order placed under "Example save"; switching
        // back loads it again.
        Host.NewRun(20, "Other save");
        Host.Shop();
        Assert.DoesNotContain("$0K", Game.Shown);
        Host.NewRun(20, "Example save");
        Assert.Equal("Item Health Pack Small", PreorderStore.Load().ItemKey);
    }

    [Fact]
    public void ShortOrWrongNetworkDataFallsBack()
    {
        Game.StartShop();
        PhotonNetwork.JoinRoom(1, new Player(2, "Bob"), new Player(1, "Host"));
        // A full state, then one holding only the flag, which resets every value to its default:
        // can preorder, no name, view ID 0.
        HostSends(true, "Baseball Bat", 5);
        HostSends(true);
        Assert.True(ShopState.LocalCanPreorder);
        Assert.Equal("", ShopState.PendingItemName);
        Assert.Equal(0, ShopState.PreorderedViewId);
        // Values of the wrong types turn LocalCanPreorder off instead of keeping the earlier
        // state.
        HostSends("yes", 1, "2");
        Assert.False(ShopState.LocalCanPreorder);

        // Event 150 whose data is not a catalog makes the client report a broken catalog.
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 150, Sender = 1, CustomData = new object[] { true } });
        Assert.Contains("The host sent a broken catalog.", Game.Shown);
    }
}
