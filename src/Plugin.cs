using System.Runtime.CompilerServices;
using System.Collections;
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ShopPreorder;

/// <summary>
/// ShopPreorder lets players preorder shop items. Press the catalog key in the
/// shop to open the Preorder Catalog, or type /preorder in chat.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(MenuLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "shoppreorder.repo";
    public const string Name = "ShopPreorder";
    public const string Version = "1.2.0";
    /// <summary>
    /// Checked at load and given as a soft dependency, so the mod still loads without MenuLib and
    /// the catalog falls back to chat.
    /// </summary>
    private const string MenuLibGuid = "nickklmao.menulib";

    internal static ManualLogSource Log;
    internal static bool HasMenuLib;

    internal static ConfigEntry<bool> AllowEveryone;
    internal static ConfigEntry<Key> CatalogKey;
    /// <summary>Extra fee on top of the shop price, as a percentage.</summary>
    internal static ConfigEntry<int> MarkupPercent;
    /// <summary>Chance of the shopkeeper giving a discount, as a percentage.</summary>
    internal static ConfigEntry<int> DiscountChancePercent;
    internal static ConfigEntry<int> DiscountMinPercent;
    internal static ConfigEntry<int> DiscountMaxPercent;
    /// <summary>Chance of the shopkeeper delivering the wrong item, as a percentage.</summary>
    internal static ConfigEntry<int> ConfusionChancePercent;

    /// <summary>
    /// Used both as how long each message stays and as the gap before the next, so each message
    /// fades as the next appears.
    /// </summary>
    private const float SecondsPerMessage = 3.5f;

    /// <summary>
    /// Reads the private field by name. A non-null page means some menu is already open.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentMenuPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");

    internal static readonly Color Gold = new(1f, 0.8f, 0.1f);

    /// <summary>
    /// Holds the running batch so a new one can stop it. Only one batch plays at a time.
    /// </summary>
    private static Coroutine _messageRoutine;

    private void Awake()
    {
        Log = Logger;

        AllowEveryone = Config.Bind("Permissions", "AllowEveryone", false,
            "Host setting. Off: only the host can preorder. On: any player with the " +
            "mod can preorder (the team still gets one preorder per round, paid from " +
            "the team's money).");
        CatalogKey = Config.Bind("Controls", "CatalogKey", Key.P,
            "Key that opens the Preorder Catalog while in the shop.");
        MarkupPercent = Config.Bind("Pricing", "MarkupPercent", 50,
            new ConfigDescription("Extra fee on top of the shop price for preordering.",
                new AcceptableValueRange<int>(0, 300)));
        DiscountChancePercent = Config.Bind("Shopkeeper", "DiscountChancePercent", 33,
            new ConfigDescription("Chance the shopkeeper gives a discount when you preorder.",
                new AcceptableValueRange<int>(0, 100)));
        DiscountMinPercent = Config.Bind("Shopkeeper", "DiscountMinPercent", 20,
            new ConfigDescription("Smallest possible discount.",
                new AcceptableValueRange<int>(0, 100)));
        DiscountMaxPercent = Config.Bind("Shopkeeper", "DiscountMaxPercent", 50,
            new ConfigDescription("Largest possible discount.",
                new AcceptableValueRange<int>(0, 100)));
        ConfusionChancePercent = Config.Bind("Shopkeeper", "ConfusionChancePercent", 10,
            new ConfigDescription(
                "Chance the shopkeeper gets confused and delivers the wrong item.",
                new AcceptableValueRange<int>(0, 100)));

        // The host refreshes and re-broadcasts its state when the permission changes.
        AllowEveryone.SettingChanged += (_, _) => ShopState.HostRefreshAndBroadcast();

        // Every call into CatalogMenu is gated on this flag.
        HasMenuLib = Chainloader.PluginInfos.ContainsKey(MenuLibGuid);
        if (!HasMenuLib)
            Log.LogWarning("MenuLib not found - the catalog menu is off. " +
                           "/preorder in chat still works.");

        // Created before patching so the per-frame key check runs from load on.
        Runner.Ensure();
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{Name} {Version} loaded. Press {CatalogKey.Value} in the shop, " +
                    "or type /preorder in chat.");
    }

    internal static string CatalogKeyName => CatalogKey.Value.ToString();

    /// <summary>
    /// Opens the Preorder Catalog. Without MenuLib, shows a message instead.
    /// </summary>
    internal static void OpenCatalog(CatalogInfo info)
    {
        // Without MenuLib, a denial is shown in place of the install hint.
        if (!HasMenuLib)
        {
            if (!info.Allowed) { ShowMessages(new[] { info.DeniedReason }); return; }
            ShowMessages(new[] { "Install MenuLib for the catalog. For now: type /preorder list in chat." });
            return;
        }

        try { OpenCatalogMenuLib(info); }
        catch (Exception ex) { Log.LogError("Could not open the catalog: " + ex); }
    }

    // Kept out of Awake so this method's JIT (which resolves MenuLib) only runs
    // when the mod is actually present.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OpenCatalogMenuLib(CatalogInfo info) => CatalogMenu.Open(info);

    /// <summary>
    /// NoInlining for the same reason as above: callers must not pull CatalogMenu into their own
    /// JIT.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CatalogMenuIsOpen() => CatalogMenu.IsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CatalogMenuClose() => CatalogMenu.Close();

    private static bool InShop()
    {
        // Counts as not in the shop when there is no run yet or the check throws.
        try { return RunManager.instance && SemiFunc.RunIsShop(); }
        catch { return false; }
    }

    internal static void CatalogKeyTick()
    {
        // Left the shop with the catalog open: do not carry it into the round.
        if (HasMenuLib && CatalogMenuIsOpen() && !InShop())
            CatalogMenuClose();

        var kb = Keyboard.current;
        Key catalog = CatalogKey.Value;
        // Key.None turns the catalog key off.
        if (kb == null || catalog == Key.None) return;

        bool pressed;
        // A failed key lookup counts as no press.
        try { pressed = kb[catalog].wasPressedThisFrame; }
        catch { return; }
        if (!pressed) return;

        // The same key closes the catalog. This runs before the shop check, so it closes anywhere.
        if (HasMenuLib && CatalogMenuIsOpen()) { CatalogMenuClose(); return; }

        if (!InShop()) return;
        // Open chat is taking typed keys, so the press is ignored.
        if (ChatManager.instance && ChatManager.instance.StateIsActive()) return;

        // A text input is active: the key belongs to it.
        if (!SemiFunc.NoTextInputsActive()) return;

        // An options menu is open - do not stack the catalog on top of it.
        if (MenuManager.instance && CurrentMenuPage(MenuManager.instance)) return;

        // The host builds the catalog locally. Other players ask the host over the network.
        if (ShopState.IsHost)
            OpenCatalog(Preorders.BuildCatalog(Net.LocalRequester()));
        else
            Net.RequestCatalog();
    }

    // ---------------- messages ----------------

    /// <summary>Small focus text that vanishes after the given seconds.</summary>
    private static void Say(string message, float seconds)
    {
        Log.LogInfo($"[msg] {message}");
        try { SemiFunc.UIFocusText(message, Color.white, Gold, seconds); }
        catch (Exception ex) { Log.LogWarning($"Could not show message: {ex.Message}"); }
    }

    private static void Shout(string message)
    {
        Log.LogInfo($"[big] {message}");
        try { SemiFunc.UIBigMessage(message, "{!}", 25f, Gold, Color.white); }
        catch (Exception ex) { Log.LogWarning($"Could not show big message: {ex.Message}"); }
    }

    /// <summary>
    /// Show a batch of messages to this player, one every
    /// <see cref="SecondsPerMessage"/> seconds. Messages prefixed with "!" shout
    /// big instead. Runs as its own coroutine, and a new batch replaces the
    /// running one.
    /// </summary>
    internal static void ShowMessages(string[] messages)
    {
        // An empty or null batch leaves any running batch playing.
        if (messages == null || messages.Length == 0) return;

        var runner = Runner.Ensure();
        // Stopping the old routine drops its unshown messages.
        if (_messageRoutine != null) runner.StopCoroutine(_messageRoutine);
        _messageRoutine = runner.StartCoroutine(MessageRoutine(messages));
    }

    private static IEnumerator MessageRoutine(string[] messages)
    {
        foreach (var message in messages)
        {
            // The "!" is stripped, so "!Hi" shouts "Hi".
            if (message.StartsWith("!")) Shout(message[1..]);
            else Say(message, SecondsPerMessage);
            // Also waits after the last message. A batch of 3 occupies 10.5 s, and a new batch
            // during that time cuts it off.
            yield return new WaitForSeconds(SecondsPerMessage);
        }
    }

    /// <summary>
    /// Show the messages here unless the asker is the host, and relay them to
    /// every other player except the asker.
    /// </summary>
    internal static void AnnounceToOthers(Requester who, string[] messages)
    {
        if (!who.IsHost) ShowMessages(messages);
        // Photon actor numbers start at 1, so 0 skips no one.
        Net.SendToOthers(messages, who.IsHost ? 0 : who.ActorNumber);
    }

    /// <summary>
    /// Message everyone, this player included, after
    /// <paramref name="delay"/> seconds.
    /// </summary>
    internal static void AnnounceToAllLater(float delay, params string[] messages)
    {
        // These routines are not tracked and cannot be cancelled. Each one calls ShowMessages
        // later and replaces whatever batch is playing then.
        Runner.Ensure().StartCoroutine(AnnounceLaterRoutine(delay, messages));
    }

    private static IEnumerator AnnounceLaterRoutine(float delay, string[] messages)
    {
        yield return new WaitForSeconds(delay);
        ShowMessages(messages);
        Net.SendToOthers(messages, 0);
    }
}

/// <summary>Small always-on helper that carries the catalog key check and the message coroutines.</summary>
internal class Runner : MonoBehaviour
{
    private static Runner _instance;

    internal static Runner Ensure()
    {
        // Unity's bool test treats a destroyed Runner as missing, so it is rebuilt.
        if (_instance) return _instance;
        var go = new GameObject("ShopPreorder.Runner");
        // Hidden, unsaved and kept across scene loads, so Update keeps running between levels.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<Runner>();
        return _instance;
    }

    private void Update()
    {
        // Runs every frame, so a lasting fault logs once per frame.
        try { Plugin.CatalogKeyTick(); }
        catch (Exception ex) { Plugin.Log.LogError("Catalog key check failed: " + ex); }
    }
}
