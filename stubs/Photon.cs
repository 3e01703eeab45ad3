// Stand-in for Photon PUN 2, the game's networking, which can't be had here. Singleplayer has no
// room. In a room the other players are other machines: what this machine raises or calls by RPC is
// kept in PhotonNetwork.Sent, and Host hands their events in through LoadBalancingClient.Receive.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;

        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }
    }

    public class Room
    {
        internal readonly List<Player> players = new();
        internal int masterActor;

        public Player GetPlayer(int id) => players.FirstOrDefault(p => p.ActorNumber == id);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>An event from another player's machine arrives.</summary>
        public void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public static class PhotonNetwork
    {
        /// <summary>What this machine sent: the actors it goes to, the event code or RPC name, the data.</summary>
        public static readonly List<(int[] Targets, object Code, object Data)> Sent = new();

        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new();

        public static bool IsMasterClient => CurrentRoom == null || LocalPlayer.ActorNumber == CurrentRoom.masterActor;

        public static Player[] PlayerListOthers =>
            CurrentRoom?.players.Where(p => p != LocalPlayer).ToArray() ?? Array.Empty<Player>();

        /// <summary>This machine joins a room as <paramref name="local"/>, with the others already in it.</summary>
        public static void JoinRoom(int masterActor, Player local, params Player[] others)
        {
            CurrentRoom = new Room { masterActor = masterActor };
            CurrentRoom.players.Add(local);
            CurrentRoom.players.AddRange(others);
            LocalPlayer = local;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            LocalPlayer = null;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            var targets = raiseEventOptions.TargetActors ?? (raiseEventOptions.Receivers == ReceiverGroup.MasterClient
                ? new[] { CurrentRoom.masterActor }
                : PlayerListOthers.Select(p => p.ActorNumber).ToArray());
            Sent.Add((targets, eventCode, eventContent));
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (PhotonNetwork.CurrentRoom == null) return;
            var targets = target == RpcTarget.MasterClient
                ? new[] { PhotonNetwork.CurrentRoom.masterActor }
                : PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).ToArray();
            PhotonNetwork.Sent.Add((targets, methodName, parameters));
        }
    }
}
