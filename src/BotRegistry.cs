/*
 * Keeps this client's bots in two dictionaries, one by avatar and one by view ID; BotNet uses the
 * second to route received packets. An avatar counts as a bot only when its instantiation data
 * starts with the marker, followed by index, name, steam id and colour. Registering gathers every
 * view under the avatar's root and gives them a controller actor derived from the index. Prune
 * drops entries whose avatar was destroyed.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

internal class BotInfo
{
    public PlayerAvatar Avatar;
    public int Index;
    public string Name;
    public string SteamId;
    public int Color;
    public PhotonView[] Views;

    // Received state, what we show. Master authors this, everyone else receives.
    public Vector3 Position;
    public float Yaw;
    public float Pitch;
    public Vector3 Velocity;
    public bool Moving, Sprinting, Crouching, Crawling;
    /// <summary>
    /// False until the first state exists; Send and BotNet.Update skip the bot until then.
    /// </summary>
    public bool HasState;

    /// <summary>
    /// Starts true, so a bot counts as grounded before its first packet.
    /// </summary>
    public bool Grounded = true;
    public int HeldView;
    public Vector3 Puller;
    public bool HoldingStatic;
    /// <summary>
    /// Far in the past, so any check for a recent hurt fails until OnHurt runs.
    /// </summary>
    public float LastHurtTime = -100f;

    public GameObject Body;

    public void OnHurt(int damage) => LastHurtTime = Time.time;
}

internal static class BotRegistry
{
    public const string Marker = "RepoBot";

    // Controller actor numbers for bot views start here, far from any real actor number.
    public const int FakeActorBase = 990000;

    public static readonly Dictionary<PlayerAvatar, BotInfo> Bots = new();
    private static readonly Dictionary<int, BotInfo> ByView = new();

    public static bool IsBot(PlayerAvatar a) => a != null && Bots.ContainsKey(a);

    public static BotInfo Get(PlayerAvatar a)
        => a != null && Bots.TryGetValue(a, out BotInfo b) ? b : null;

    public static BotInfo GetByView(int viewId)
        => ByView.TryGetValue(viewId, out BotInfo b) ? b : null;

    /// <summary>
    /// Registers an avatar spawned as a bot, recognised by the marker at the start of its instantiation data.
    /// </summary>
    public static BotInfo TryRegister(PlayerAvatar a, PhotonView pv)
    {
        object[] d = pv != null ? pv.InstantiationData : null;
        // Needs at least five entries with the marker first; the next four are cast directly and
        // must be int, string, string, int.
        if (d == null || d.Length < 5 || !(d[0] is string s) || s != Marker) return null;
        // Registering again returns the existing record unchanged.
        if (Bots.TryGetValue(a, out BotInfo existing)) return existing;

        var info = new BotInfo
        {
            Avatar = a,
            Index = (int)d[1],
            Name = (string)d[2],
            SteamId = (string)d[3],
            Color = (int)d[4],
            Views = a.transform.root.GetComponentsInChildren<PhotonView>(true)
        };
        Bots[a] = info;
        ByView[pv.ViewID] = info;
        ClaimViews(info);
        return info;
    }

    public static void Unregister(PlayerAvatar a)
    {
        if (!Bots.TryGetValue(a, out BotInfo info)) return;
        Bots.Remove(a);
        if (a.photonView != null) ByView.Remove(a.photonView.ViewID);
    }

    /// <summary>
    /// Gives all of the bot's views a controller actor of their own. Claimed every frame.
    /// </summary>
    public static void ClaimViews(BotInfo info)
    {
        // Index 3 gives actor 990003, so bots with different indices get different actors.
        int actor = FakeActorBase + info.Index;
        if (info.Views == null) return;
        foreach (PhotonView pv in info.Views)
            if (pv != null && pv.ControllerActorNr != actor) pv.ControllerActorNr = actor;
    }

    public static void Prune()
    {
        List<PlayerAvatar> dead = null;
        foreach (var kv in Bots)
            if (kv.Key == null) (dead ??= new List<PlayerAvatar>()).Add(kv.Key);
        if (dead == null) return;
        foreach (PlayerAvatar a in dead) Bots.Remove(a);
        List<int> deadViews = new List<int>();
        // Views are cleaned only when some avatar was found destroyed.
        foreach (var kv in ByView) if (kv.Value.Avatar == null) deadViews.Add(kv.Key);
        foreach (int viewId in deadViews) ByView.Remove(viewId);
    }
}
