using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoBots
{
    // Which player a PlayerCosmetics belongs to: through the death head first, then through the
    // avatar visuals.
    internal static class BotLooks
    {
        internal static PlayerAvatar AvatarOf(PlayerCosmetics pc)
        {
            if (pc == null) return null;
            // A PlayerCosmetics can reach its owner through either reference; null is returned
            // when neither is set, and the patches then treat it as a player.
            if (pc.deathHead != null && pc.deathHead.playerAvatar != null) return pc.deathHead.playerAvatar;
            if (pc.playerAvatarVisuals != null) return pc.playerAvatarVisuals.playerAvatar;
            return null;
        }

        // Cosmetics a bot wears; none for now.
        internal static List<int> CosmeticsFor(BotInfo info) => new List<int>();
    }
}

namespace RepoBots
{
    // A bot has no player picking cosmetics, so SetupCosmetics receives null for it; substitute
    // the bot's own list.
    [HarmonyPatch(typeof(PlayerCosmetics), "SetupCosmetics")]
    internal static class BotCosmeticsPatch
    {
        private static void Prefix(PlayerCosmetics __instance, ref List<int> _cosmetics)
        {
            BotInfo info = BotRegistry.Get(BotLooks.AvatarOf(__instance));
            // A list supplied by the caller is left alone; only a missing one is replaced for a
            // bot.
            if (info != null && _cosmetics == null) _cosmetics = BotLooks.CosmeticsFor(info);
        }
    }

    // A bot never picks colors, so SetupColors gets null for it. Skip the call for a bot and
    // leave it on its current colors.
    [HarmonyPatch(typeof(PlayerCosmetics), "SetupColors")]
    internal static class BotColorsPatch
    {
        private static bool Prefix(PlayerCosmetics __instance, int[] _colors)
        {
            // Returning false skips the original method, and that happens only for a bot given
            // null colors.
            return _colors != null || BotRegistry.Get(BotLooks.AvatarOf(__instance)) == null;
        }
    }

    // Once a bot's cosmetics are set up, apply its equipped colors again, unless any of them is
    // unset (negative).
    [HarmonyPatch(typeof(PlayerCosmetics), "SetupCosmeticsLogic")]
    internal static class BotRepaintPatch
    {
        // Only a bot's own body.
        private static void Postfix(PlayerCosmetics __instance)
        {
            if (BotRegistry.Get(BotLooks.AvatarOf(__instance)) == null) return;
            if (__instance.colorsEquipped == null) return;
            // Colors are reapplied only when every slot is set; a single negative entry leaves the
            // bot's colors untouched.
            foreach (int c in __instance.colorsEquipped) if (c < 0) return;
            // A copy is passed so that SetupColorsLogic can't change the array it is reading from.
            __instance.SetupColorsLogic((int[])__instance.colorsEquipped.Clone());
        }
    }

}
