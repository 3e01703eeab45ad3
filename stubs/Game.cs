// Stand-in for the game's own classes (its Assembly-CSharp, global namespace), which can't be had
// here: only the members ShopPreorder calls, doing plainly what the game does with them. What a
// player would see (messages, chat, hover text, money) is printed through Host.Print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType
    {
        drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker,
        mine, pocket_cart, tool
    }

    public enum itemVolume { small, medium, large }

    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelIsShop;
    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => !IsMasterClientOrSingleplayer();

    public static bool NoTextInputsActive() => !ChatManager.instance || !ChatManager.instance.StateIsActive();

    public static int StatGetRunCurrency() => StatsManager.instance.runCurrency;

    public static void StatSetRunCurrency(int value)
    {
        Host.Print("money", $"${StatsManager.instance.runCurrency}K -> ${value}K");
        StatsManager.instance.runCurrency = value;
    }

    /// <summary>Totals what the players hold in the shop's cart; no cart is played here.</summary>
    public static void ShopUpdateCost() { }

    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time) =>
        Host.Print("focus", message);

    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) =>
        Host.Print("BIG", $"{emoji} {message}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UIItemInfoText(ItemAttributes itemAttributes, string message) => Host.Print("hover", message);
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    internal bool levelIsShop;

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>Every item of the game by its asset name.</summary>
    public Dictionary<string, Item> itemDictionary = new();
    public string saveFileCurrent = "";
    /// <summary>The team's money in $K.</summary>
    internal int runCurrency;

    private void Awake() => instance = this;
}

public class Value : ScriptableObject
{
    /// <summary>In dollars.</summary>
    public float valueMin, valueMax;
}

public class Item : ScriptableObject
{
    public bool disabled;
    public string itemAssetName;
    public string itemName;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public Value value;
}

/// <summary>One free shelf spot of the shop.</summary>
public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<ItemVolume> itemVolumes = new();
    public float itemValueMultiplier = 1f;

    private void Awake() => instance = this;

    /// <summary>Sets the shop's prices and finds its shelf spots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize(float _valueMultiplier)
    {
        itemValueMultiplier = _valueMultiplier;
        itemVolumes = FindObjectsOfType<ItemVolume>().ToList();
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private int lastViewId;

    private void Awake() => instance = this;

    /// <summary>Runs as each level starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Fills each shelf spot with an item of its volume not on a shelf yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(List<Item> _shelved)
    {
        foreach (var volume in ShopManager.instance.itemVolumes.Where(v => v).ToList())
        {
            var fitting = StatsManager.instance.itemDictionary.Values
                .Where(i => !i.disabled && i.itemVolume == volume.itemVolume && !_shelved.Contains(i)).ToList();
            SpawnShopItem(volume, fitting, 0, false, _shelved);
        }
    }

    private bool SpawnShopItem(ItemVolume _itemVolume, List<Item> _itemList, int _index, bool _isSecret,
        List<Item> _shelved)
    {
        if (_index >= _itemList.Count) return false;
        var item = _itemList[_index];
        var go = new GameObject(item.name);
        go.transform.position = _itemVolume.transform.position;
        go.AddComponent<PhotonView>().ViewID = ++lastViewId;
        go.AddComponent<PhysGrabObject>();
        var attributes = go.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.GetValue();
        _shelved.Add(item);
        return true;
    }
}

public class PhysGrabObject : MonoBehaviour { }

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private bool shopItem;
    /// <summary>The price in $K.</summary>
    private int value;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        shopItem = SemiFunc.RunIsShop();
    }

    /// <summary>The shop's price: ceil(dollars x multiplier / 1000) $K, at least 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue()
    {
        var dollars = UnityEngine.Random.Range(item.value.valueMin, item.value.valueMax);
        value = Math.Max(1, (int)Math.Ceiling(dollars * ShopManager.instance.itemValueMultiplier / 1000f));
    }
}

/// <summary>The price tag over the item a player looks at.</summary>
public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    private PhysGrabObject currentPhysGrabObject;
    private TextMeshProUGUI text;

    private void Awake()
    {
        instance = this;
        text = gameObject.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(PhysGrabObject _grabObject, int _value, bool _cost, Vector3 _offset)
    {
        currentPhysGrabObject = _grabObject;
        text.text = (_cost ? "-" : "+") + "$" + _value + "K";
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    private string chatMessage = "";
    private bool chatActive;
    private TMP_Text chatText;

    private void Awake()
    {
        instance = this;
        chatText = gameObject.AddComponent<TextMeshProUGUI>();
    }

    public bool StateIsActive() => chatActive;

    /// <summary>The player opens chat, types the message and presses Enter.</summary>
    public void Type(string message)
    {
        chatActive = true;
        chatMessage = chatText.text = message;
        MessageSend();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend()
    {
        Host.Print("chat", chatMessage);
        chatMessage = chatText.text = "";
        chatActive = false;
    }
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    /// <summary>The game's own menu page that is open; none while playing.</summary>
    private MenuPage currentMenuPage;

    private void Awake() => instance = this;
}
