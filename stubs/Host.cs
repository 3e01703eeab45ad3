// The host's part, shared by the example and the tests: what BepInEx, the game and the player's
// hands do around the plug-in (frames, a run's content, levels and shops, keys, chat, menu clicks,
// hovering, a config manager). Not an API of any of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public static class Host
{
    private const float FrameSeconds = 0.1f;

    private static readonly FieldInfo Price =
        typeof(ItemAttributes).GetField("value", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>What a player would see: rich-text tags left out, one line a message.</summary>
    public static void Print(string kind, string text) =>
        Console.WriteLine($"  [{kind}] {Plain(text).Replace("\n", " | ")}");

    private static string Plain(string text) => Regex.Replace(text ?? "", "</?(color|size|b)[^>]*>", "");

    /// <summary>One frame: the clock moves on, live behaviours update, due coroutines resume.</summary>
    public static void Frame()
    {
        Time.time += FrameSeconds;
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            if (behaviour) behaviour.Call("Update");
        foreach (var coroutine in MonoBehaviour.Running.ToList())
            if (MonoBehaviour.Running.Contains(coroutine) && coroutine.resumeAt <= Time.time) coroutine.Step();
        Keyboard.current.pressed = Key.None;
    }

    public static void Wait(float seconds)
    {
        for (var end = Time.time + seconds; Time.time < end;) Frame();
    }

    /// <summary>The key is down for one frame.</summary>
    public static void Press(Key key)
    {
        Keyboard.current.pressed = key;
        Frame();
    }

    public static void Type(string message) => ChatManager.instance.Type(message);

    /// <summary>Clicks the button of the page on top whose text holds <paramref name="text"/>.</summary>
    public static void Click(string text)
    {
        var page = REPOPopupPage.Top;
        var button = page
            ? page.Visible().OfType<REPOButton>().FirstOrDefault(b => Plain(b.text).Contains(text, StringComparison.OrdinalIgnoreCase))
            : null;
        if (!button) { Print("menu", $"no button \"{text}\""); return; }
        Print("menu", "click " + button.text);
        button.onClick();
    }

    /// <summary>Picks an option of the slider on the page on top.</summary>
    public static void Pick(string option)
    {
        var page = REPOPopupPage.Top;
        var slider = page ? page.Visible().OfType<REPOSlider>().FirstOrDefault() : null;
        var picked = slider ? slider.options.FirstOrDefault(o => o.Equals(option, StringComparison.OrdinalIgnoreCase)) : null;
        if (picked == null) { Print("menu", $"no option \"{option}\""); return; }
        slider.value = picked;
        slider.onValueChanged(picked);
        page.Print();
    }

    /// <summary>Looks at the shop item whose name holds <paramref name="text"/>: its hover text and price tag.</summary>
    public static void Look(string text)
    {
        var item = Object.FindObjectsOfType<ItemAttributes>()
            .FirstOrDefault(a => a.item.itemName.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (!item) { Print("look", $"no \"{text}\" here"); return; }
        SemiFunc.UIItemInfoText(item, item.item.itemName);
        WorldSpaceUIValue.instance.Show(item.GetComponent<PhysGrabObject>(), (int)Price.GetValue(item), true, default);
        Print("tag", WorldSpaceUIValue.instance.GetComponent<TMPro.TextMeshProUGUI>().text);
    }

    /// <summary>Changes a setting of the loaded plug-ins, as a config manager does.</summary>
    public static void Set(string key, string value)
    {
        var entry = Object.FindObjectsOfType<BaseUnityPlugin>().SelectMany(p => p.Config.Entries)
            .FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry == null) { Print("config", $"no setting {key}"); return; }
        entry.SetSerializedValue(value);
        Print("config", $"{entry.Key} = {entry.BoxedValue}");
    }

    /// <summary>A new run of a save: the game's managers, its items, the team's money.</summary>
    public static void NewRun(int money = 20, string save = "Example save")
    {
        if (!RunManager.instance)
        {
            Manager<RunManager>();
            Manager<StatsManager>();
            Manager<ShopManager>();
            Manager<PunManager>();
            Manager<ChatManager>();
            Manager<MenuManager>();
            Manager<WorldSpaceUIValue>();
        }

        var stats = StatsManager.instance;
        stats.saveFileCurrent = save;
        stats.runCurrency = money;
        stats.itemDictionary.Clear();
        foreach (var item in new[]
                 {
                     NewItem("Item Grenade Explosive", "Grenade", SemiFunc.itemType.grenade, SemiFunc.itemVolume.small, 500, 1000),
                     NewItem("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, SemiFunc.itemVolume.small, 1000, 1500),
                     NewItem("Item Drone Battery", "Recharge Drone", SemiFunc.itemType.drone, SemiFunc.itemVolume.small, 2500, 3500),
                     NewItem("Item Orb Zero Gravity", "Zero Gravity Orb", SemiFunc.itemType.orb, SemiFunc.itemVolume.small, 3000, 4000, true),
                     NewItem("Item Gun Handgun", "Handgun", SemiFunc.itemType.gun, SemiFunc.itemVolume.medium, 2000, 3000),
                     NewItem("Item Melee Baseball Bat", "Baseball Bat", SemiFunc.itemType.melee, SemiFunc.itemVolume.medium, 1000, 2000),
                     NewItem("Item Cart Pocket", "Pocket Cart", SemiFunc.itemType.pocket_cart, SemiFunc.itemVolume.medium, 4000, 6000)
                 })
            stats.itemDictionary[item.itemAssetName] = item;
    }

    private static void Manager<T>() where T : Component, new()
    {
        var go = new GameObject(typeof(T).Name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<T>();
    }

    private static Item NewItem(string key, string name, SemiFunc.itemType type, SemiFunc.itemVolume volume,
        float min, float max, bool disabled = false) => new()
    {
        name = key, itemAssetName = key, itemName = name, itemType = type, itemVolume = volume, disabled = disabled,
        value = new Value { valueMin = min, valueMax = max }
    };

    /// <summary>The run moves to a normal level.</summary>
    public static void Level()
    {
        LoadLevel(false);
        PunManager.instance.Start();
    }

    /// <summary>The run moves to a shop with a small and a medium shelf spot, set up as the game does.</summary>
    public static void Shop()
    {
        LoadLevel(true);
        var x = 0f;
        foreach (var size in new[] { SemiFunc.itemVolume.small, SemiFunc.itemVolume.medium })
        {
            var spot = new GameObject("Shelf spot").AddComponent<ItemVolume>();
            spot.itemVolume = size;
            spot.transform.position = new Vector3(x += 3f, 1f, 0f);
        }
        PunManager.instance.Start();
        ShopManager.instance.ShopInitialize(4f);
        PunManager.instance.ShopPopulateItemVolumes(new List<Item>());
        foreach (var item in Object.FindObjectsOfType<ItemAttributes>())
            Print("shelf", $"{item.item.itemName} ${Price.GetValue(item)}K");
        Print("money", $"The team has ${SemiFunc.StatGetRunCurrency()}K.");
    }

    /// <summary>Everything but what was kept on load is gone with the old level.</summary>
    private static void LoadLevel(bool shop)
    {
        foreach (var go in Object.Live.Where(g => !g.keptOnLoad).ToList()) Object.Destroy(go);
        RunManager.instance.levelIsShop = shop;
        Print("level", shop ? "== Shop ==" : "== Level ==");
    }
}
