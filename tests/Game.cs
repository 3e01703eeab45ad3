using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using ShopPreorder;
using UnityEngine;
using Xunit;

// The plug-in and the game are static state, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in loaded once, as BepInEx loads it (Harmony patches once per process), and a fresh
/// shop for each test, with what the player sees read from the console.
/// </summary>
internal static class Game
{
    private static readonly StringWriter Screen = new();
    internal static readonly string LoadLog;

    static Game()
    {
        Console.SetOut(Screen);
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "shoppreorder-tests-" + Guid.NewGuid().ToString("N"));
        Chainloader.PluginInfos["nickklmao.menulib"] = new PluginInfo();
        Host.NewRun();
        var bepInEx = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(bepInEx);
        bepInEx.AddComponent<Plugin>();
        LoadLog = Screen.ToString();
    }

    /// <summary>A new singleplayer run in the shop: nothing preordered, no luck in the shopkeeper's rolls.</summary>
    internal static void StartShop(int money = 20)
    {
        // What earlier tests left open or playing ends in a level first.
        Host.Level();
        Host.Wait(20);
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.Sent.Clear();
        Plugin.HasMenuLib = true;
        Plugin.AllowEveryone.Value = false;
        Plugin.MarkupPercent.Value = 50;
        Plugin.DiscountChancePercent.Value = 0;
        Plugin.ConfusionChancePercent.Value = 0;
        Host.NewRun(money);
        PreorderStore.Clear();
        Host.Shop();
        Screen.GetStringBuilder().Clear();
    }

    internal static string Shown => Screen.ToString();

    internal static int Money => SemiFunc.StatGetRunCurrency();
}
