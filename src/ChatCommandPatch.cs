using System;
using HarmonyLib;
using TMPro;

namespace ShopPreorder;

/// <summary>
/// Intercepts "/preorder" (or "/po") in chat: the message is swallowed and handed to
/// <see cref="Preorders.OnLocalCommand"/>.
/// </summary>
[HarmonyPatch(typeof(ChatManager))]
[HarmonyPatch("MessageSend")]
internal static class ChatCommandPatch
{
    private static readonly AccessTools.FieldRef<ChatManager, string> ChatMessage =
        AccessTools.FieldRefAccess<ChatManager, string>("chatMessage");

    private static readonly AccessTools.FieldRef<ChatManager, bool> ChatActive =
        AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");

    // ReSharper disable InconsistentNaming
    private static bool Prefix(ChatManager __instance)
    {
        // Trimmed, so leading spaces before the command still match.
        var msg = (ChatMessage(__instance) ?? "").Trim();

        string args;
        // "/preorder" is a prefix match; "/preorder list" yields " list" with its leading space,
        // and "/preorderlist" yields "list".
        if (msg.StartsWith("/preorder", StringComparison.OrdinalIgnoreCase))
            args = msg[9..];
        else if (msg.Equals("/po", StringComparison.OrdinalIgnoreCase) ||
                 msg.StartsWith("/po ", StringComparison.OrdinalIgnoreCase))
            args = msg[3..];
        else
            return true;

        // Command: do not send it. Clear the buffer and close chat.
        ChatMessage(__instance) = "";
        // Clearing chatActive closes the chat box.
        ChatActive(__instance) = false;

        try
        {
            var text = Traverse.Create(__instance).Field("chatText").GetValue<TMP_Text>();
            if (text) text.text = "";
        }
        catch { /* cosmetic only */ }

        Preorders.OnLocalCommand(args);
        // Returning false skips the game's MessageSend, so the command never reaches chat.
        return false;
    }
    // ReSharper restore InconsistentNaming
}
