using UnityEngine;

namespace ShopPreorder;

/// <summary>
/// The preordered item that ShopPopulatePatch is spawning, so FreeItemPatch can make that one
/// spawn free.
/// </summary>
internal static class Delivery
{
    internal static Item ExpectedItem;
    internal static Vector3 ExpectedPosition;
    /// <summary>Cleared by the first spawn that matches, or when the spawn fails.</summary>
    internal static bool Waiting;
}
