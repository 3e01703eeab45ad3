/*
 * Carries all preorder traffic over Photon events. Clients raise request and catalog-request
 * events to the master client. The host answers with message, catalog-data and shop-state events
 * aimed at the sender, or with shop state for everyone else. OnEvent, subscribed to the current
 * networking client by EnsureHooked, dispatches on the event code and hands host-side work to
 * Preorders. A Requester records who asked and how to reply, so the host handles its own commands
 * and remote ones alike. _awaitingReply is set on each send, cleared by any message or catalog
 * reply, and checked by a three-second timeout.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ShopPreorder;

internal static class Net
{
    // All preorder traffic goes through Photon events with plain strings and arrays.
    private const byte RequestEvent = 147;          // client -> host, command text
    private const byte MessageEvent = 148;          // host -> client, message lines
    private const byte CatalogRequestEvent = 149;   // client -> host: send the catalog
    private const byte CatalogDataEvent = 150;      // host -> client, catalog parts
    private const byte ShopStateEvent = 151;        // host -> others, shop state parts

    /// <summary>True while a preorder request is waiting for the host's reply.</summary>
    private static bool _awaitingReply;

    /// <summary>
    /// Requests go only to the master client, which acts as the host.
    /// </summary>
    private static readonly RaiseEventOptions ToHost = new()
    {
        Receivers = ReceiverGroup.MasterClient
    };

    private static readonly RaiseEventOptions ToOthers = new()
    {
        Receivers = ReceiverGroup.Others
    };

    /// <summary>
    /// Falls back to 0 when there is no local player yet.
    /// </summary>
    internal static int LocalActor =>
        PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

    internal static string LocalName =>
        PhotonNetwork.LocalPlayer != null && !string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName)
            ? PhotonNetwork.LocalPlayer.NickName
            : "Host";

    /// <summary>
    /// Used for the host's own commands: replies are shown locally instead of being sent.
    /// </summary>
    internal static Requester LocalRequester()
    {
        return new Requester
        {
            IsHost = true,
            ActorNumber = LocalActor,
            Name = LocalName,
            Reply = Plugin.ShowMessages
        };
    }

    /// <summary>
    /// Looks up the sender's nickname in the current room, falling back to "Someone". Replies go
    /// back to that one actor as a MessageEvent.
    /// </summary>
    private static Requester RemoteRequester(int actor)
    {
        var player = PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.GetPlayer(actor)
            : null;

        return new Requester
        {
            IsHost = false,
            ActorNumber = actor,
            Name = player != null && !string.IsNullOrEmpty(player.NickName) ? player.NickName : "Someone",
            Reply = messages => SendMessages(actor, messages)
        };
    }

    // ---- subscribing ----

    private static LoadBalancingClient _hookedClient;

    internal static void EnsureHooked()
    {
        try
        {
            var client = PhotonNetwork.NetworkingClient;
            // Returns early when already subscribed to this client, so repeated calls add no
            // duplicate handler.
            if (client == null || client == _hookedClient) return;

            // Re-subscribe whenever the networking client changes instead of
            // trusting a one-shot flag.
            if (_hookedClient != null)
                _hookedClient.EventReceived -= OnEvent;
            client.EventReceived += OnEvent;
            _hookedClient = client;
            Plugin.Log.LogInfo("Listening for preorder messages.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Could not hook Photon events: " + e);
        }
    }

    // ---- raising ----

    private static void Raise(byte code, object data, RaiseEventOptions options)
    {
        // Hooking before each send puts the handler in place before any answer can arrive.
        EnsureHooked();
        PhotonNetwork.RaiseEvent(code, data, options, SendOptions.SendReliable);
    }

    private static void SendTo(int actor, byte code, object data) =>
        Raise(code, data, new RaiseEventOptions { TargetActors = new[] { actor } });

    internal static void SendRequest(string args)
    {
        // Set before raising, so a reply clears it; the timeout only shows its notice if nothing
        // arrived.
        _awaitingReply = true;
        Raise(RequestEvent, args, ToHost);
        Runner.Ensure().StartCoroutine(ReplyTimeout());
    }

    internal static void RequestCatalog()
    {
        _awaitingReply = true;
        Raise(CatalogRequestEvent, "", ToHost);
        Runner.Ensure().StartCoroutine(ReplyTimeout());
    }

    private static System.Collections.IEnumerator ReplyTimeout()
    {
        yield return new WaitForSeconds(3f);

        // Clearing the flag here means the notice appears once per unanswered wait.
        if (_awaitingReply)
        {
            _awaitingReply = false;
            Plugin.ShowMessages(new[] { "No answer - the host needs ShopPreorder installed to preorder." });
        }
    }

    internal static void SendMessages(int actor, string[] messages)
    {
        SendTo(actor, MessageEvent, messages);
    }

    internal static void SendToOthers(string[] messages, int exceptActor)
    {
        // In single player or outside a room there is no one to send to.
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null) return;
        // Sends to each other player individually so that one actor can be skipped.
        foreach (var player in PhotonNetwork.PlayerListOthers)
            if (player.ActorNumber != exceptActor)
                SendMessages(player.ActorNumber, messages);
    }

    internal static void BroadcastShopState()
    {
        if (!SemiFunc.IsMultiplayer() || PhotonNetwork.CurrentRoom == null) return;
        try
        {
            Raise(ShopStateEvent, ShopState.ToNetwork(), ToOthers);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Could not send shop state: " + e.Message);
        }
    }

    // ---- receiving ----

    private static void OnEvent(EventData e)
    {
        try
        {
            switch (e.Code)
            {
                case RequestEvent:                                 // host receives
                    // Only the master client acts on requests.
                    if (!PhotonNetwork.IsMasterClient) return;
                    Preorders.HandleOnHost(e.CustomData as string ?? "", RemoteRequester(e.Sender));
                    break;

                case CatalogRequestEvent:                          // host receives
                    if (!PhotonNetwork.IsMasterClient) return;
                    // Builds the catalog for that requester, then follows it with the current shop
                    // state.
                    SendTo(e.Sender, CatalogDataEvent, Preorders.BuildCatalog(RemoteRequester(e.Sender)).ToNetwork());
                    SendTo(e.Sender, ShopStateEvent, ShopState.ToNetwork());
                    break;

                case MessageEvent:                                 // client receives host messages
                    // Any host message counts as an answer and stops the timeout notice.
                    _awaitingReply = false;
                    if (e.CustomData is string[] messages) Plugin.ShowMessages(messages);
                    break;

                case CatalogDataEvent:                             // client receives the catalog
                    _awaitingReply = false;
                    // A null or malformed payload becomes a denied catalog inside FromNetwork, so
                    // this never receives null.
                    Plugin.OpenCatalog(CatalogInfo.FromNetwork(e.CustomData as object[]));
                    break;

                case ShopStateEvent:                               // client receives shop state
                    // The host owns the shop state, so it ignores incoming state broadcasts.
                    if (PhotonNetwork.IsMasterClient) return;
                    ShopState.FromNetwork(e.CustomData as object[]);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Preorder network event failed: " + ex);
        }
    }
}
