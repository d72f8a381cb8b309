/*
 * Harmony patches that let an avatar marked as a bot by BotRegistry live in the game without a
 * real player's setup. For bots, the Awake, Start, serialization and camera Update patches replace
 * the game's method. The vision-target and collision patches only set values before the game's
 * Update runs, using the posture and look angles held in the bot's BotInfo. For any avatar that is
 * not a bot, each patch lets the original code run unchanged.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

// For a bot, the avatar's Awake and Start are replaced: the setup that needs parts a
// bot doesn't have is skipped, and the bookkeeping that puts the avatar in
// GameDirector.PlayerList and StatsManager is kept.
[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
internal static class AvatarAwakePatch
{
    /// <summary>
    /// TryRegister decides whether this avatar is a bot. Returning true runs the normal Awake for
    /// other players, and returning false skips it entirely.
    /// </summary>
    static bool Prefix(PlayerAvatar __instance)
    {
        PhotonView view = __instance.GetComponent<PhotonView>();
        BotInfo info = BotRegistry.TryRegister(__instance, view);
        if (info == null)
        {
            return true;
        }
        __instance.rb = __instance.GetComponent<Rigidbody>();
        __instance.photonView = view;
        __instance.collider = __instance.GetComponentInChildren<Collider>();
        __instance.isDisabled = false;
        __instance.transform.position = Vector3.forward * 2f;
        __instance.playerAvatarCollision = __instance.GetComponent<PlayerAvatarCollision>();
        GameDirector.instance.PlayerList.Add(__instance);
        __instance.isLocal = false;
        BotNet.RegisterWithEnemies(__instance);
        __instance.playerName = info.Name;
        __instance.steamID = info.SteamId;
        // StatsManager may not exist yet, and in that case the bot is not added to the stats.
        if (StatsManager.instance != null)
        {
            StatsManager.instance.PlayerAdd(info.SteamId, info.Name);
        }
        Plugin.Log.LogInfo($"Bot avatar ready: {info.Name} (view {view.ViewID})");
        return false;
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "Start")]
internal static class AvatarStartPatch
{
    /// <summary>
    /// For bots, Start keeps only the pupil spring settings, the death timer reset, sound setup and
    /// the LateStart coroutine.
    /// </summary>
    static bool Prefix(PlayerAvatar __instance)
    {
        if (!BotRegistry.IsBot(__instance))
        {
            return true;
        }
        __instance.overridePupilSizeSpring.speed = 15f;
        __instance.overridePupilSizeSpring.damping = 0.3f;
        __instance.deadTimer = __instance.deadTime;
        __instance.SoundsSetup();
        __instance.StartCoroutine(__instance.LateStart());
        return false;
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "OnDestroy")]
internal static class AvatarDestroyPatch
{
    /// <summary>
    /// Runs for every avatar, not only bots. A void prefix does not skip the original, so the
    /// game's OnDestroy still runs afterwards.
    /// </summary>
    static void Prefix(PlayerAvatar __instance)
    {
        BotRegistry.Unregister(__instance);
    }
}

// Serialization of a bot's avatar and camera would run against parts that were never
// set up, so it is skipped for bots.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.OnPhotonSerializeView))]
internal static class AvatarSerializePatch
{
    static bool Prefix(PlayerAvatar __instance) => !BotRegistry.IsBot(__instance);
}

[HarmonyPatch(typeof(PlayerLocalCamera), nameof(PlayerLocalCamera.OnPhotonSerializeView))]
internal static class LocalCameraSerializePatch
{
    /// <summary>
    /// Whether this is a bot is judged by the avatar the camera belongs to.
    /// </summary>
    static bool Prefix(PlayerLocalCamera __instance) => !BotRegistry.IsBot(__instance.playerAvatar);
}

[HarmonyPatch(typeof(PlayerLocalCamera), "Update")]
internal static class LocalCameraUpdatePatch
{
    static bool Prefix(PlayerLocalCamera __instance)
    {
        BotInfo info = BotRegistry.Get(__instance.playerAvatar);
        if (info == null)
        {
            return true;
        }
        Transform t = __instance.transform;
        // Eye height is 1 when crouching or crawling and 1.5 when standing.
        Vector3 target = __instance.playerAvatar.clientPositionCurrent + Vector3.up * (info.Crouching || info.Crawling ? 1f : 1.5f);
        // A factor of 20 × deltaTime moves about a third of the gap per frame at 60 fps.
        t.position = Vector3.Lerp(t.position, target, 20f * Time.deltaTime);
        t.rotation = Quaternion.Lerp(t.rotation, Quaternion.Euler(info.Pitch, info.Yaw, 0f), 20f * Time.deltaTime);
        // A gap over 10 units snaps at once instead of being smoothed.
        if (Vector3.Distance(t.position, target) > 10f)
        {
            t.position = target;
        }
        return false;
    }
}

// The vision target follows the bot's own posture and look direction.
[HarmonyPatch(typeof(PlayerVisionTarget), "Update")]
internal static class VisionTargetPatch
{
    /// <summary>
    /// Sets the targets before the game's Update runs for the bot's vision target.
    /// </summary>
    static void Prefix(PlayerVisionTarget __instance)
    {
        BotInfo info = BotRegistry.Get(__instance.PlayerAvatar);
        if (info == null)
        {
            return;
        }
        __instance.TargetPosition = info.Crawling ? __instance.CrawlPosition
            : info.Crouching ? __instance.CrouchPosition : __instance.StandPosition;
        __instance.TargetRotation = Quaternion.Euler(info.Pitch, info.Yaw, 0f);
    }
}

[HarmonyPatch(typeof(PlayerAvatarCollision), "Update")]
internal static class AvatarCollisionPatch
{
    /// <summary>
    /// Crawling uses the crouch scale too. The scales come from the shared PlayerCollision
    /// instance, and nothing changes if it or its parts are missing.
    /// </summary>
    static void Prefix(PlayerAvatarCollision __instance)
    {
        BotInfo info = BotRegistry.Get(__instance.PlayerAvatar);
        PlayerCollision playerCollision = PlayerCollision.instance;
        if (info == null || playerCollision == null || playerCollision.StandCollision == null
            || playerCollision.CrouchCollision == null)
        {
            return;
        }
        __instance.Scale = info.Crouching || info.Crawling
            ? playerCollision.CrouchCollision.localScale
            : playerCollision.StandCollision.localScale;
    }
}
