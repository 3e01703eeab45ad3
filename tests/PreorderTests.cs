/*
 * Tests placing, pricing and cancelling preorders through chat commands (/preorder or its short
 * form /po), the catalog opened with P, and requests that other players send as event 147. A
 * preorder takes its price from the team's money at once and is stored through PreorderStore, and
 * a cancel gives the money back. Replies to remote players are read back from the event 148
 * entries in PhotonNetwork.Sent, one string array per message, so a test can tell what each actor
 * was sent. Tests set Plugin settings to fix the random rolls and the markup.
 */
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ShopPreorder;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests;

public class PreorderTests
{
    /// <summary>The message lines sent to one player.</summary>
    internal static string MessagesTo(int actor) => string.Join("\n", PhotonNetwork.Sent
        .Where(s => s.Targets.Contains(actor) && s.Code is (byte)148).SelectMany(s => (string[])s.Data));

    [Fact]
    public void LoadsBindsItsSettingsAndPatchesTheGame()
    {
        Assert.Contains("ShopPreorder 1.2.0 loaded. Press P in the shop, or type /preorder in chat.", Game.LoadLog);
        Assert.DoesNotContain("MenuLib not found", Game.LoadLog);
        // The settings file is named after the plug-in GUID plus .cfg, so the GUID is
        // shoppreorder.repo.
        Assert.Contains("ConfusionChancePercent = ", File.ReadAllText(Path.Combine(Paths.ConfigPath, "shoppreorder.repo.cfg")));
        // Seven methods are patched with Harmony, so adding or removing a patch changes this
        // count.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());

        Game.StartShop();
        Host.Type("/po list");
        Assert.DoesNotContain("[chat]", Game.Shown);
    }

    [Fact]
    public void ChatListShowsTheItemsNotOnTheShelvesWithPrices()
    {
        Game.StartShop();
        Host.Type("/preorder list");
        Host.Wait(20);
        Assert.Contains("Weapons: Baseball Bat $9K", Game.Shown);
        // The shop asks $5K; 50% on top is 7.5, rounded up.
        Assert.Contains("Health: Small Health Pack $8K", Game.Shown);
        Assert.Contains("The team has $20K.", Game.Shown);
        // On the shelves, or disabled.
        Assert.DoesNotContain("Grenade", Game.Shown);
        Assert.DoesNotContain("Zero Gravity", Game.Shown);
    }

    [Fact]
    public void PreorderByNameTakesThePrice()
    {
        Game.StartShop();
        Host.Type("/po health");
        // The $8K preorder price is taken from the money at once: 20 - 8 = 12.
        Assert.Equal(12, Game.Money);
        Assert.Contains("Preordered Small Health Pack for $8K.", Game.Shown);
        // The order is stored under the item's internal key, not under its display name.
        Assert.Equal("Item Health Pack Small", PreorderStore.Load().ItemKey);
    }

    [Fact]
    public void CatalogFiltersByCategoryAndPlacesAConfirmedRow()
    {
        Game.StartShop();
        Host.Press(Key.P);
        Host.Pick("Weapons");
        // With the Weapons filter picked, the health pack's button is hidden, so Click reports
        // that it is missing.
        Host.Click("Health");
        Assert.Contains("no button \"Health\"", Game.Shown);
        Host.Pick("All");
        Host.Click("Health");
        // Clicking an item asks for confirmation first, and Yes places the order.
        Host.Click("Yes");
        Assert.Equal(12, Game.Money);
        Assert.Equal("Item Health Pack Small", PreorderStore.Load().ItemKey);
    }

    [Fact]
    public void CancelGivesTheMoneyBack()
    {
        Game.StartShop();
        Host.Type("/po health");
        Host.Type("/po cancel");
        Assert.Equal(20, Game.Money);
        Assert.Null(PreorderStore.Load());
        // A second cancel finds nothing stored and is answered with a plain reply.
        Host.Type("/po cancel");
        Assert.Contains("Nothing is preordered.", Game.Shown);
    }

    [Fact]
    public void APlayersRequestIsAnsweredToThatPlayerOnly()
    {
        Game.StartShop();
        // With AllowEveryone on, a request from a player who is not the host is carried out.
        Plugin.AllowEveryone.Value = true;
        PhotonNetwork.JoinRoom(1, new Player(1, "Host"), new Player(2, "Bob"), new Player(3, "Cy"));
        // Event 147 carries the text after the command, here with a leading space, and the host
        // still matches it.
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 147, Sender = 2, CustomData = " health" });
        Assert.Equal(12, Game.Money);
        // The buyer gets the confirmation and every other player gets an announcement, and neither
        // of them gets the other's message.
        Assert.Contains("Preordered Small Health Pack for $8K.", MessagesTo(2));
        Assert.DoesNotContain("Preordered", MessagesTo(3));
        Assert.Contains("Bob preordered Small Health Pack for the next shop.", MessagesTo(3));
        Assert.DoesNotContain("Bob preordered", MessagesTo(2));
    }

    [Fact]
    public void PlacingIsRefusedWithAPlainReply()
    {
        Game.StartShop();
        Host.Type("/po grenade");
        // An item that is on the shelves right now can't be preordered.
        Assert.Contains("Grenade is on the shelves right now", Game.Shown);
        Host.Type("/po pocket");
        Assert.Contains("Pocket Cart costs $30K to preorder. The team has $20K.", Game.Shown);
        // A name that fits several items lists them all instead of picking one.
        Host.Type("/po a");
        Assert.Contains("Which one? Grenade, Small Health Pack, Recharge Drone", Game.Shown);
        Host.Type("/po xyz");
        Assert.Contains("No item is called \"xyz\". Type /preorder list", Game.Shown);

        PhotonNetwork.JoinRoom(1, new Player(1, "Host"), new Player(2, "Bob"));
        // In this test AllowEveryone is left unset, so a client's request is refused.
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 147, Sender = 2, CustomData = "bat" });
        Assert.Contains("Only the host can preorder", MessagesTo(2));

        Host.Type("/po health");
        Host.Type("/po bat");
        Assert.Contains("Small Health Pack is preordered already. Type /preorder cancel", Game.Shown);
        Host.Type("/po cancel");
        // Once the team is out of the shop, orders are refused, and the money stays at 20 because
        // of the earlier cancel.
        Host.Level();
        Host.Type("/po bat");
        Assert.Contains("Preorders are placed in the shop.", Game.Shown);
        Assert.Equal(20, Game.Money);
    }

    [Fact]
    public void MarkupIsRoundedHalfUp()
    {
        Game.StartShop();
        // With a 30% markup, the health pack's $5K price becomes 6.5, which is rounded half up to
        // $7K.
        Plugin.MarkupPercent.Value = 30;
        Host.Type("/po list");
        Host.Wait(20);
        Assert.Contains("Small Health Pack $7K", Game.Shown);
    }

    [Fact]
    public void ADiscountRollIsKeptThroughCancelAndReorder()
    {
        Game.StartShop();
        Plugin.DiscountChancePercent.Value = 100;
        Host.Type("/po health");
        var charged = 20 - Game.Money;
        // A 100% discount chance always gives a discount, so the charge falls below the full $8K.
        Assert.InRange(charged, 4, 6);
        Assert.Contains("% OFF!", Game.Shown);
        Host.Type("/po cancel");
        // A new roll could only come out without a discount now.
        Plugin.DiscountChancePercent.Value = 0;
        Host.Type("/po health");
        // The reorder costs exactly what the first order did, so the earlier roll is reused, not
        // rolled again.
        Assert.Equal(charged, 20 - Game.Money);
    }

    [Fact]
    public void CatalogWithoutMenuLibOrMoneySaysWhy()
    {
        // StartShop(10) gives the team $10K, less than the Pocket Cart's $30K.
        Game.StartShop(10);
        Host.Press(Key.P);
        Host.Click("Pocket");
        Assert.Contains("Pocket Cart costs $30K to preorder. The team has $10K.", Game.Shown);
        // No confirmation is offered for an item the team can't afford.
        Assert.DoesNotContain("Preorder?", Game.Shown);

        // Without MenuLib, pressing P gives a chat hint instead of the catalog.
        Plugin.HasMenuLib = false;
        Host.Press(Key.P);
        Assert.Contains("Install MenuLib for the catalog. For now: type /preorder list in chat.", Game.Shown);
    }

    [Fact]
    public void AClientAsksTheHostAndIsToldWhenNoAnswerComes()
    {
        Game.StartShop();
        // Bob (actor 2) joins first and is not the host, so /po list goes to actor 1 alone as
        // event 147.
        PhotonNetwork.JoinRoom(1, new Player(2, "Bob"), new Player(1, "Host"));
        Host.Type("/po list");
        Assert.Contains(PhotonNetwork.Sent, s => s.Code is (byte)147 && s.Targets.SequenceEqual(new[] { 1 }));
        // When no reply has come after Host.Wait(4), the client tells the player that the host
        // needs the mod.
        Host.Wait(4);
        Assert.Contains("No answer - the host needs ShopPreorder installed to preorder.", Game.Shown);
    }
}
