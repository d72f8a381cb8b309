/*
 * Synchronises bot avatars across a Photon room. The master client packs each bot's movement state
 * into one flat float array and raises it as an unreliable event to the other clients at most
 * twenty times a second. The other clients unpack it into the matching BotInfo and copy it onto
 * the avatar every frame. Each frame Update also prunes the registry and voice, keeps every bot's
 * views claimed and sets the avatar flags and enemy registration. Send and OnEvent share one
 * layout of Stride floats per bot, so a slot changed in one must change in the other.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoBots;

internal class BotNet : MonoBehaviour
{
    /// <summary>
    /// Event code that Send raises and OnEvent filters on, so it must not clash with any other
    /// custom event code used in the room.
    /// </summary>
    public const byte StateEvent = 147;
    /// <summary>
    /// Floats per bot: position (0-2), yaw, pitch, velocity (5-7), flag bits, held view, puller
    /// (10-12), holding-static; both sides index a bot's block at i * Stride.
    /// </summary>
    private const int Stride = 14;
    /// <summary>
    /// Seconds between sends, measured in unscaled time so a changed time scale does not change the
    /// send rate.
    /// </summary>
    private const float SendInterval = 0.05f;

    private float _nextSend;
    private bool _subscribed;

    private void Update()
    {
        // The networking client may not exist yet, so subscribing is retried each frame until it
        // works; _subscribed keeps the handler from being added twice.
        if (!_subscribed && PhotonNetwork.NetworkingClient != null)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        BotRegistry.Prune();
        BotVoice.Prune();

        foreach (BotInfo info in BotRegistry.Bots.Values)
        {
            BotRegistry.ClaimViews(info);
            if (info.Avatar != null)
            {
                StandInForOwner(info.Avatar);
                BotVoice.Ensure(info);
                RegisterWithEnemies(info.Avatar);
            }
            // On the master the BotInfo is already the authored state, so only other clients copy
            // it onto the avatar, and only once a packet has set HasState.
            if (info.HasState && !PhotonNetwork.IsMasterClient) Apply(info);
        }

        if (PhotonNetwork.IsMasterClient
            && BotRegistry.Bots.Count > 0
            && Time.unscaledTime >= _nextSend)
        {
            // The next send is scheduled from now rather than from the old deadline, so a long
            // frame delays sends instead of causing a burst.
            _nextSend = Time.unscaledTime + SendInterval;
            Send();
        }
    }

    private static void StandInForOwner(PlayerAvatar a)
    {
        // The outro flag is set only when the game director is in MainRoutine or a later state
        // other than Credits; the check relies on the declared order of the gameState values.
        a.levelAnimationCompleted = true;
        var gd = GameDirector.instance;
        if (gd != null
            && gd.currentState >= GameDirector.gameState.MainRoutine
            && gd.currentState != GameDirector.gameState.Credits)
            a.outroDone = true;
    }

    /// <summary>
    /// Calls PlayerAdded on every spawned enemy with the avatar's view ID, and does nothing when
    /// the enemy director, its list or the view is missing.
    /// </summary>
    internal static void RegisterWithEnemies(PlayerAvatar a)
    {
        if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null
            || a.photonView == null) return;
        int id = a.photonView.ViewID;
        foreach (var e in EnemyDirector.instance.enemiesSpawned)
            if (e != null && e.Enemy != null) e.Enemy.PlayerAdded(id);
    }

    private void LateUpdate()
    {
        // Claims the views again after every Update has run, so a controller change made by other
        // code during Update is overwritten.
        foreach (BotInfo info in BotRegistry.Bots.Values) BotRegistry.ClaimViews(info);
    }

    private void OnDestroy()
    {
        if (_subscribed && PhotonNetwork.NetworkingClient != null)
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    private static void Send()
    {
        // The first pass counts bots with state and an avatar so that both arrays have exact
        // sizes; the second pass uses the same filter so the indices line up. Three bots, one
        // without state, give 2 ids and 28 floats.
        int count = 0;
        foreach (BotInfo info in BotRegistry.Bots.Values)
            if (info.HasState && info.Avatar != null) count++;
        if (count == 0) return;

        var ids = new int[count];
        var floats = new float[count * Stride];
        int i = 0;
        foreach (BotInfo info in BotRegistry.Bots.Values)
        {
            if (!info.HasState || info.Avatar == null) continue;
            ids[i] = info.Avatar.photonView.ViewID;
            int o = i * Stride;
            floats[o] = info.Position.x;
            floats[o + 1] = info.Position.y;
            floats[o + 2] = info.Position.z;
            floats[o + 3] = info.Yaw;
            floats[o + 4] = info.Pitch;
            floats[o + 5] = info.Velocity.x;
            floats[o + 6] = info.Velocity.y;
            floats[o + 7] = info.Velocity.z;
            // The five flags pack into bits 1 to 16, at most 31, which a float holds exactly, so
            // the integer cast in OnEvent recovers them.
            int flags = (info.Moving ? 1 : 0) | (info.Sprinting ? 2 : 0) | (info.Crouching ? 4 : 0)
                      | (info.Crawling ? 8 : 0) | (info.Grounded ? 16 : 0);
            floats[o + 8] = flags;
            floats[o + 9] = info.HeldView;
            floats[o + 10] = info.Puller.x;
            floats[o + 11] = info.Puller.y;
            floats[o + 12] = info.Puller.z;
            floats[o + 13] = info.HoldingStatic ? 1f : 0f;
            i++;
        }

        // Other clients receive it unreliably; a lost packet is replaced by the next one about
        // 0.05 s later.
        PhotonNetwork.RaiseEvent(StateEvent,
            new object[] { ids, floats },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendUnreliable);
    }

    private static void OnEvent(EventData ev)
    {
        if (ev.Code != StateEvent || ev.CustomData is not object[] data || data.Length < 2) return;
        // The master authors state, so it ignores incoming packets.
        if (PhotonNetwork.IsMasterClient) return;
        var ids = data[0] as int[];
        var floats = data[1] as float[];
        // Every index up to i * Stride + 13 must fall inside floats: 2 ids need at least 28
        // floats, and any extra floats are ignored.
        if (ids == null || floats == null || floats.Length < ids.Length * Stride) return;
        for (int i = 0; i < ids.Length; i++)
        {
            BotInfo info = BotRegistry.GetByView(ids[i]);
            // View IDs not registered on this client are skipped.
            if (info == null) continue;
            int o = i * Stride;
            info.Position = new Vector3(floats[o], floats[o + 1], floats[o + 2]);
            info.Yaw = floats[o + 3];
            info.Pitch = floats[o + 4];
            info.Velocity = new Vector3(floats[o + 5], floats[o + 6], floats[o + 7]);
            int flags = (int)floats[o + 8];
            info.Moving = (flags & 1) != 0;
            info.Sprinting = (flags & 2) != 0;
            info.Crouching = (flags & 4) != 0;
            info.Crawling = (flags & 8) != 0;
            info.Grounded = (flags & 16) != 0;
            info.HeldView = (int)floats[o + 9];
            info.Puller = new Vector3(floats[o + 10], floats[o + 11], floats[o + 12]);
            info.HoldingStatic = floats[o + 13] > 0.5f;
            info.HasState = true;
        }
    }

    public static void Apply(BotInfo info)
    {
        PlayerAvatar a = info.Avatar;
        if (a == null) return;
        Quaternion rot = Quaternion.Euler(0f, info.Yaw, 0f);

        a.isCrouching = info.Crouching;
        a.isSprinting = info.Sprinting;
        a.isCrawling = info.Crawling;
        a.isSliding = false;
        a.isMoving = info.Moving;
        a.isGrounded = info.Grounded;
        a.Interact = false;

        // Velocity is turned into the bot's yaw frame: at yaw 90 a world velocity of (1,0,0)
        // becomes local (0,0,1), straight ahead.
        Vector3 local = Quaternion.Inverse(rot) * info.Velocity;
        Vector3 raw = new Vector3(local.x, 0f, local.z);
        // Clamped only above unit length, so slow movement keeps a small input; (3,0,4) becomes
        // (0.6,0,0.8).
        if (raw.sqrMagnitude > 1f) raw.Normalize();
        a.InputDirectionRaw = raw;
        a.InputDirection = !a.isTumbling ? raw : Vector3.zero;
        a.rbVelocity = local;
        a.rbVelocityRaw = info.Velocity;

        // The delta is measured against clientPositionCurrent before the new position is written.
        a.clientPositionDelta = Vector3.Distance(a.clientPositionCurrent, info.Position);
        a.clientPosition = info.Position;
        a.clientRotation = rot;
        a.rotationDisabled = false;
        a.rotationOverrideActive = false;
        a.clientPhysRiding = false;

        BotGrab.Apply(info);
    }
}
