using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoBots
{
    // A hurt collider only damages avatars whose view is owned locally. While
    // PlayerHurt runs for a bot on the master client, the bot's view is
    // treated as owned so hurt zones (monster melee, landmine, ...) reach it.
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    internal static class HurtColliderPatch
    {
        private static float _logAt;

        // Set while PlayerHurt runs on a bot's behalf, so the shove patch
        // below can attribute ForceImpulse to that bot.
        internal static PlayerAvatar HittingBot;

        private static void Prefix(HurtCollider __instance, PlayerAvatar _player, out bool __state)
        {
            __state = false;
            if (_player == null || !PhotonNetwork.IsMasterClient
                || !BotRegistry.IsBot(_player) || _player.photonView.IsMine)
            {
                return;
            }

            // Damaging colliders with a cooldown are also reported to the bot's brain.
            if (__instance.playerDamageCooldown > 0f)
            {
                if (__instance.playerDamage > 0 || __instance.playerKill)
                {
                    BotManager.BrainOf(_player)?.HurtZone(__instance);
                }
            }

            // Claim ownership only for the length of the original call; the finalizer hands it
            // back even if PlayerHurt throws, so the bot's view never stays marked as local.
            _player.photonView.IsMine = true;
            // Tells the finalizer this call changed ownership, so avatars that were already owned
            // or skipped are left untouched.
            __state = true;
            // Read by BotHitShovePatch; any ForceImpulse fired inside PlayerHurt is taken to be
            // this bot's shove.
            HittingBot = _player;

            // Logging is throttled to at most once every 2 seconds across all bots, since hurt
            // zones call this every frame.
            if (Time.time >= _logAt)
            {
                _logAt = Time.time + 2f;
                Plugin.Log.LogInfo($"{_player.playerName} is in a hurt zone");
            }
        }

        private static void Finalizer(PlayerAvatar _player, bool __state)
        {
            if (__state && _player != null)
            {
                _player.photonView.IsMine = false;
            }

            if (__state)
            {
                // Cleared only by the call that set it, so a shove after PlayerHurt returns goes
                // to the local controller again.
                HittingBot = null;
            }
        }
    }

    // Bots skip the original impact handling; the master client applies the
    // impact damage to them directly.
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.BreakImpact))]
    internal static class TumbleImpactPatch
    {
        private static bool Prefix(PlayerTumble __instance)
        {
            if (!BotRegistry.IsBot(__instance.playerAvatar))
            {
                return true;
            }

            if (PhotonNetwork.IsMasterClient && __instance.impactHurtTimer > 0f)
            {
                BotHealth.Hurt(__instance.playerAvatar.playerHealth, __instance.impactHurtDamage,
                    true, -1, false);
                // Zeroing the timer stops the same impact from hurting the bot again on the next
                // call.
                __instance.impactHurtTimer = 0f;
            }
            // Returning false skips the original impact handling for bots on every client,
            // including non-master ones, which apply nothing.
            return false;
        }
    }

    // While a hurt zone is hitting a bot, the shove (PlayerController.ForceImpulse)
    // is handed to the bot's brain instead of being applied locally.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.ForceImpulse))]
    internal static class BotHitShovePatch
    {
        private static bool Prefix(Vector3 force)
        {
            PlayerAvatar avatar = HurtColliderPatch.HittingBot;
            if (avatar == null)
            {
                return true;
            }

            BotManager.BrainOf(avatar)?.Shove(force);
            // Skipping the original keeps the shove off the local player's controller, which is
            // not the bot.
            return false;
        }
    }

    // On the master client, each bot's distance to the huntsman's hit point
    // decides whether the shot hurts it.
    [HarmonyPatch(typeof(EnemyHunter), nameof(EnemyHunter.ShootRPC))]
    internal static class HuntsmanShotPatch
    {
        private static void Postfix(EnemyHunter __instance, Vector3 _hitPosition)
        {
            if (!PhotonNetwork.IsMasterClient || __instance.hurtCollider == null)
            {
                return;
            }

            // Distance from the hit point to each bot's hitbox.
            foreach (BotInfo bot in BotRegistry.Bots.Values)
            {
                PlayerAvatar avatar = bot.Avatar;
                if (avatar == null || avatar.isDisabled)
                {
                    continue;
                }

                BotBrain brain = BotManager.BrainOf(avatar);
                Collider col = brain?.BodyCollider;
                // If the body collider is missing or disabled, the distance falls back to one unit
                // above the avatar's origin.
                Vector3 center = col != null && col.enabled
                    ? col.ClosestPoint(_hitPosition)
                    : avatar.transform.position + Vector3.up;

                float gap = Vector3.Distance(center, _hitPosition);
                // Within 1.5 m the shot is logged as a near miss; only under 0.45 m does it count
                // as a hit.
                if (gap > 1.5f)
                {
                    continue;
                }

                Plugin.Log.LogInfo($"Huntsman shot {gap:0.00}m from {bot.Name}");
                if (gap < 0.45f)
                {
                    __instance.hurtCollider.PlayerHurt(avatar);
                }
            }
        }
    }
}
