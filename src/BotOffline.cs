using System.Collections;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Single-player with bots: hosts the game instead and flags the following connect to run offline.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SemiFunc), "MenuActionSingleplayerGame")]
internal static class SingleplayerOfflinePatch
{
    /// <summary>
    /// Returning false skips the game's own singleplayer start; the host path runs instead with
    /// Pending set.
    /// </summary>
    private static bool Prefix(string saveFileName, System.Collections.Generic.List<string> saveFileBackups)
    {
        if (!Plugin.SingleplayerBots.Value) return true;
        BotOffline.Pending = true;
        SemiFunc.MenuActionHostGame(saveFileName, saveFileBackups);
        return false;
    }
}

/// <summary>
/// Instead of connecting, sets the nickname and Photon settings, starts the voice client, disconnects and
/// then switches Photon to offline mode once the client is disconnected.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(NetworkConnect), "Start")]
internal static class OfflineConnectPatch
{
    private static bool Prefix(NetworkConnect __instance)
    {
        if (!BotOffline.Pending)
        {
            // A normal connect clears Active, so the offline flag does not carry into a later
            // online session.
            BotOffline.Active = false;
            return true;
        }
        // Pending is used once, so only the connect right after the singleplayer choice goes
        // offline.
        BotOffline.Pending = false;

        PhotonNetwork.NickName = SteamClient.IsValid ? SteamClient.Name : System.Environment.MachineName;
        PhotonNetwork.AutomaticallySyncScene = false;
        DataDirector.instance.PhotonSetRegion();
        DataDirector.instance.PhotonSetVersion();
        DataDirector.instance.PhotonSetAppId();
        if (__instance.punVoiceClient != null)
            UnityEngine.Object.Instantiate(__instance.punVoiceClient, Vector3.zero, Quaternion.identity);

        // OfflineMode is switched only after the disconnect has finished, inside GoOffline; Prefix
        // returns false so the normal connect never runs.
        PhotonNetwork.Disconnect();
        __instance.StartCoroutine(BotOffline.GoOffline(__instance));
        return false;
    }
}

/// <summary>
/// No Steam lobby data is set while Photon runs in offline mode.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SteamManager), "SetLobbyData")]
internal static class OfflineLobbyDataPatch
{
    /// <summary>
    /// Returning false skips SetLobbyData entirely in offline mode.
    /// </summary>
    private static bool Prefix() => !PhotonNetwork.OfflineMode;
}

internal static class BotOffline
{
    internal static bool Pending;
    internal static bool Active;

    internal static System.Collections.IEnumerator GoOffline(NetworkConnect nc)
    {
        // Waits while the client is still connected or disconnecting. PeerCreated also counts as
        // done, since a client that never connected stays in that state.
        while (PhotonNetwork.NetworkingClient.State != ClientState.Disconnected
               && PhotonNetwork.NetworkingClient.State != ClientState.PeerCreated)
            yield return null;

        nc.RoomName = "RepoBots offline";
        Active = true;
        Plugin.Log.LogInfo("Starting an offline game (singleplayer with bots)");
        PhotonNetwork.OfflineMode = true;
    }
}
