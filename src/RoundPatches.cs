using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ShopPreorder;

/// <summary>
/// PunManager.Start runs at the start of every round: make sure the runner exists and
/// the event hook sits on the current networking client.
/// </summary>
[HarmonyPatch(typeof(PunManager), "Start")]
internal static class PunManagerStartPatch
{
    /// <summary>
    /// This runs every round, so a networking client replaced since the last round gets the hook
    /// again.
    /// </summary>
    private static void Postfix()
    {
        Runner.Ensure();
        Net.EnsureHooked();
    }
}

/// <summary>
/// When a new shop is set up, the host forgets the last shop's discount rolls and
/// preorder state and tells the others.
/// </summary>
[HarmonyPatch]
internal static class ShopInitializePatch
{
    /// <summary>
    /// Picked by name and parameter count; First throws when no such overload exists, so the patch
    /// fails.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(ShopManager))
            .First(m => m.Name == "ShopInitialize" && m.GetParameters().Length == 1);

    private static void Prefix()
    {
        // Only the host resets, and only in shop levels.
        if (!SemiFunc.RunIsShop() || !ShopState.IsHost) return;
        Preorders.DiscountRolls.Clear();
        // State is reset before the broadcast so the others receive the cleared state.
        ShopState.Reset();
        ShopState.HostRefreshAndBroadcast();
    }
}
