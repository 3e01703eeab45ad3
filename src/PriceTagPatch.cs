using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ShopPreorder;

/// <summary>
/// The price tag of a preordered item says it is already paid for instead of showing a price.
/// </summary>
[HarmonyPatch(typeof(WorldSpaceUIValue), nameof(WorldSpaceUIValue.Show),
    typeof(PhysGrabObject), typeof(int), typeof(bool), typeof(Vector3))]
internal static class PriceTagPatch
{
    /// <summary>
    /// Private fields of WorldSpaceUIValue read through field references.
    /// </summary>
    private static readonly AccessTools.FieldRef<WorldSpaceUIValue, PhysGrabObject> Current =
        AccessTools.FieldRefAccess<WorldSpaceUIValue, PhysGrabObject>("currentPhysGrabObject");

    private static readonly AccessTools.FieldRef<WorldSpaceUIValue, TextMeshProUGUI> Text =
        AccessTools.FieldRefAccess<WorldSpaceUIValue, TextMeshProUGUI>("text");

    // ReSharper disable InconsistentNaming
    private static void Postfix(WorldSpaceUIValue __instance, PhysGrabObject _grabObject, bool _cost)
    {
        try
        {
            // Only cost tags, and only when the tag is still showing this object after Show ran.
            if (!_cost || !_grabObject || Current(__instance) != _grabObject) return;
            if (!ShopState.IsPreordered(_grabObject.GetComponent<ItemAttributes>())) return;

            var text = Text(__instance);
            // Replaces the price text the game has just set.
            if (text) text.text = "<size=55%><color=#5CFF7A>PREORDERED - PAID</color></size>";
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Price tag failed: " + e.Message);
        }
    }
    // ReSharper restore InconsistentNaming
}
