/*
 * Gives bots the roulette result on the host, since the enemy's own outcome handling doesn't cover
 * them. The Harmony prefix records whether a roulette on a bot was running with its effect still
 * pending. The postfix then acts only when that same Update call set `effectDone`, so each spin
 * applies once.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Applies the roulette's outcome to a bot once the wheel has settled on it.
/// </summary>
[HarmonyPatch(typeof(EnemySpinny), "Update")]
internal static class SpinnyPatch
{
    private static void Prefix(EnemySpinny __instance, out bool __state)
    {
        // The state is true only on the host, for a bot target, while the roulette is mid-spin and
        // its effect still pending.
        __state = PhotonNetwork.IsMasterClient && __instance.playerTarget != null
            && BotRegistry.IsBot(__instance.playerTarget)
            && __instance.currentState == EnemySpinny.State.Roulette
            && !__instance.effectDone && __instance.RouletteGoingOn();
    }

    private static void Postfix(EnemySpinny __instance, bool __state)
    {
        // Applies only on the frame the original Update marks the effect done.
        if (!__state || !__instance.effectDone) return;
        var avatar = __instance.playerTarget;
        var health = avatar != null ? avatar.playerHealth : null;
        if (health == null) return;

        var color = __instance.GetCurrentColorbyAngle(__instance.targetAngleDegrees);
        Plugin.Log.LogInfo(string.Format("Roulette landed on {0} for {1}", color, avatar.playerName));
        switch (color)
        {
            case EnemySpinny.Colors.Green:
                health.Heal(25, true);
                return;
            case EnemySpinny.Colors.Red:
                health.Hurt(50, false, -1, false);
                return;
            case EnemySpinny.Colors.Black:
                // Hurts by health minus one, kept at zero or more; a bot at 80 takes 79.
                health.Hurt(Mathf.Max(0, health.health - 1), false, -1, false);
                return;
            case EnemySpinny.Colors.Gold:
                // Gold heals by the full maximum.
                health.HealOther(health.maxHealth, true);
                return;
        }
    }
}
