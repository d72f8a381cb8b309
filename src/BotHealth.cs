using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    // Bots carry the same kind of health a player does: 100 to begin with, plus whatever
    // StatsManager.upgradePlayerHealth has banked for their save slot. Damage and healing for bots are
    // applied here on the master instead of by the game's PlayerHealth.
    internal static class BotHealth
    {
        public static void Init(PlayerAvatar a)
        {
            PlayerHealth ph = a.playerHealth;
            string id = a.steamID;
            int saved = StatsManager.instance.GetPlayerHealth(id);
            // A saved health of zero or below starts the bot at 1, so it never enters a level
            // already dead.
            if (saved <= 0) saved = 1;
            // For example, 20 banked upgrade health gives a maximum of 120.
            ph.maxHealth = 100 + StatsManager.instance.GetPlayerMaxHealth(id);
            ph.health = Mathf.Clamp(saved, 1, ph.maxHealth);
            ph.healthSet = true;
            StatsManager.instance.SetPlayerHealth(id, ph.health, false);
            // Sent to others only; the master has already set the values locally.
            ph.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, ph.health, ph.maxHealth, false, false);
        }

        public static void Hurt(PlayerHealth ph, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal)
        {
            PlayerAvatar a = ph.playerAvatar;
            // Hits during invincibility, on a dead or disabled bot, under god mode or outside the
            // main game state are ignored.
            if (ph.invincibleTimer > 0f || damage <= 0 || a.deadSet || a.isDisabled || ph.godMode || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
            // Saving grace: at 6 to 20 health a hit of 25 or less cannot kill; e.g. 10 health and
            // 20 damage leaves 1 to 4.
            int old = ph.health;
            if (savingGrace && damage <= 25 && ph.health > 5 && ph.health <= 20)
            {
                ph.health -= damage;
                if (ph.health <= 0) ph.health = Random.Range(1, 5);
            }
            else ph.health -= damage;
            // Damage that comes from a heal does not trigger the bot's reactions to being hurt.
            if (!hurtByHeal)
            {
                BotRegistry.Get(a)?.OnHurt(damage);
                BotManager.BrainOf(a)?.OnHurt(damage);
            }

            Plugin.Log.LogInfo($"{a.playerName} took {damage} damage ({Mathf.Max(ph.health, 0)}/{ph.maxHealth})");
            if (ph.health <= 0)
            {
                ph.health = 0;
                Plugin.Log.LogInfo($"{a.playerName} died");
                StatsManager.instance.SetPlayerHealth(a.steamID, 0, false);
                ph.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, 0, ph.maxHealth, true, hurtByHeal);
                a.PlayerDeath(enemyIndex);
            }
            else
            {
                StatsManager.instance.SetPlayerHealth(a.steamID, ph.health, false);
                // Put the old value back locally and send the lowered one to everyone, so UpdateHealthRPC
                // sees the drop here as it does on every other client.
                int lowered = ph.health; ph.health = old;
                ph.photonView.RPC("UpdateHealthRPC", RpcTarget.All, lowered, ph.maxHealth, true, hurtByHeal);
            }
        }

        public static void Heal(PlayerHealth ph, int amount, bool effect)
        {
            PlayerAvatar a = ph.playerAvatar;
            // Nothing is done at full health, when disabled, or for an amount of zero or less.
            if (amount <= 0 || ph.health == ph.maxHealth || a.isDisabled) return;
            // E.g. 90 of 100 healed by 25 is clamped to 100.
            int newHealth = Mathf.Clamp(ph.health + amount, 0, ph.maxHealth);
            StatsManager.instance.SetPlayerHealth(a.steamID, newHealth, false);
            ph.photonView.RPC("UpdateHealthRPC", RpcTarget.All, newHealth, ph.maxHealth, effect, false);
        }
    }

    // Damage to a bot is applied on the master only; the game's own Hurt is skipped for bots everywhere.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class HurtPatch
    {
        /// <summary>
        /// Returns false for bots so the game's Hurt never runs on them; on other clients the hit
        /// is dropped.
        /// </summary>
        static bool Prefix(PlayerHealth __instance, int damage, bool savingGrace, int enemyIndex, bool hurtByHeal)
        {
            if (!BotRegistry.IsBot(__instance.playerAvatar)) return true;
            if (PhotonNetwork.IsMasterClient) BotHealth.Hurt(__instance, damage, savingGrace, enemyIndex, hurtByHeal);
            return false;
        }
    }

    // Damage sent to a bot is applied on the master when the hurt happened close enough to the bot.
    [HarmonyPatch(typeof(PlayerHealth), "HurtOtherRPC")]
    internal static class HurtOtherPatch
    {
        static bool Prefix(PlayerHealth __instance, int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info)
        {
            if (!BotRegistry.IsBot(__instance.playerAvatar)) return true;
            if (PhotonNetwork.IsMasterClient && SemiFunc.MasterAndOwnerOnlyRPC(_info, __instance.photonView))
                if (hurtPosition == Vector3.zero || Vector3.Distance(__instance.playerAvatar.transform.position, hurtPosition) < 2f)
                    BotHealth.Hurt(__instance, damage, savingGrace, enemyIndex, hurtByHeal);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Heal")]
    internal static class HealPatch
    {
        // Healing a bot is applied on the master only.
        static bool Prefix(PlayerHealth __instance, int healAmount, bool effect)
        {
            if (!BotRegistry.IsBot(__instance.playerAvatar)) return true;
            if (PhotonNetwork.IsMasterClient) BotHealth.Heal(__instance, healAmount, effect);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "HealOtherRPC")]
    internal static class HealOtherPatch
    {
        static bool Prefix(PlayerHealth __instance, int healAmount, bool effect)
        {
            if (!BotRegistry.IsBot(__instance.playerAvatar)) return true;
            if (PhotonNetwork.IsMasterClient) BotHealth.Heal(__instance, healAmount, effect);
            return false;
        }
    }

    // Bots standing in the truck once every extraction is done get the end-of-level heal, as players do.
    [HarmonyPatch(typeof(PlayerAvatar), "FinalHealCheck")]
    internal static class FinalHealPatch
    {
        static void Postfix(PlayerAvatar __instance)
        {
            if (!PhotonNetwork.IsMasterClient || !BotRegistry.IsBot(__instance) || __instance.finalHeal || __instance.isDisabled) return;
            // Checked at most once every 5 seconds per bot, and only in a level or the tutorial.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsTutorial() || !SemiFunc.PerSecond(5f, __instance)) return;
            if (!RoundDirector.instance.allExtractionPointsCompleted || !__instance.RoomVolumeCheck.inTruck || !TruckHealer.instance || TruckHealer.instance.currentState != TruckHealer.State.Open) return;
            // Heal is 50 normally, 35 at moon level 1 and 25 at level 2 or higher.
            int amount = SemiFunc.MoonLevel() == 1 ? 35 : SemiFunc.MoonLevel() >= 2 ? 25 : 50;
            __instance.photonView.RPC("FinalHealRPC", RpcTarget.All);
            BotHealth.Heal(__instance.playerHealth, amount, true);
        }
    }
}
