/*
 * Keeps a host-side crew of bots alive across levels: each frame on the master client, `Update`
 * notices a new `LevelGenerator` instance, resets per-level state and starts `SpawnUpTo`, then
 * gives every registered bot avatar a `BotBrain`, ticks it and pushes its state through `BotNet`.
 * Spawning runs `SpawnUpTo`, then `SpawnBot` (a spawn point from `PickSpawn` and a Photon
 * instantiate), then the `Dress` coroutine a frame later, which spawns the avatar, adds a death
 * head and tumble object, and repaints colour and cosmetics until they take. The static
 * `_instance` set in `Awake` backs `BrainOf`, `Brains` and `Runner`, so they return null or empty
 * until this component exists. `CheckPeopleDead` fails the level once no real player is left
 * standing and no revive comes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Spawns and owns the bots. Bot avatars are real PlayerAvatars made through the game's own
/// Photon spawn path; the bot brain moves them and their synced state.
/// </summary>
internal class BotManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; the static accessors below read it instead of keeping a list of managers.
    /// </summary>
    private static BotManager _instance;

    /// <summary>
    /// Bot index picks the name, so the ten names also cap how many bots can exist: BotCount is
    /// clamped to this length and SpawnUpTo stops at it.
    /// </summary>
    internal static readonly string[] Names =
    {
        "Bolt", "Rusty", "Sprocket", "Gizmo", "Widget", "Cog", "Pip", "Noodle", "Tater", "Dingus",
    };

    /// <summary>
    /// Brains are created lazily in Update for each registered avatar and cleared on a new level
    /// and in RemoveAll.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, BotBrain> _brains = new Dictionary<PlayerAvatar, BotBrain>();
    /// <summary>
    /// Reference to the generator last spawned for; a different instance means a fresh level.
    /// </summary>
    private LevelGenerator _spawnedFor;
    /// <summary>
    /// Only blocks the add key; the level-change spawn starts regardless.
    /// </summary>
    private bool _spawning;
    /// <summary>
    /// Latch so the level is failed at most once per generator.
    /// </summary>
    private bool _failedLevel;
    /// <summary>
    /// -1 means no countdown is running; otherwise the Time.time at which every real player was
    /// first seen down.
    /// </summary>
    private float _peopleDeadSince = -1f;

    public static BotBrain BrainOf(PlayerAvatar a) =>
        _instance != null && a != null && _instance._brains.TryGetValue(a, out var b) ? b : null;
    public static IEnumerable<BotBrain> Brains => _instance != null ? _instance._brains.Values : Array.Empty<BotBrain>();
    /// <summary>Starts coroutines that outlive any one bot.</summary>
    public static MonoBehaviour Runner => _instance;

    private void Awake()
    {
        _instance = this;
    }

    private void Update()
    {
        // Only the host drives bots; guests see them through Photon.
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        BotSave.Tick();
        // BotSave ticks even while the level isn't ready.
        if (!LevelReady()) return;

        if (LevelGenerator.Instance != _spawnedFor)
        {
            _spawnedFor = LevelGenerator.Instance;
            _brains.Clear();
            BotBrain.ResetLevel();
            BotTruck.ResetLevel();
            _failedLevel = false;
            _peopleDeadSince = -1f;
            StartCoroutine(SpawnUpTo(Plugin.BotCount.Value));
        }

        if (Input.GetKeyDown(Plugin.AddKey.Value) && !_spawning)
        {
            // Example: at BotCount 10 the value stays 10 and SpawnUpTo finds every index already
            // filled.
            Plugin.BotCount.Value = Mathf.Min(Plugin.BotCount.Value + 1, Names.Length);
            StartCoroutine(SpawnUpTo(Plugin.BotCount.Value));
        }
        if (Input.GetKeyDown(Plugin.RemoveKey.Value))
        {
            // Zeroing the setting also keeps the next level from spawning any.
            Plugin.BotCount.Value = 0;
            RemoveAll();
        }

        float dt = Time.deltaTime;
        // Walking the registry rather than _brains lets a freshly spawned bot pick up a brain on
        // the next frame.
        foreach (var info in BotRegistry.Bots.Values)
        {
            if (info.Avatar == null) continue;
            if (!_brains.TryGetValue(info.Avatar, out var brain))
            {
                brain = new BotBrain(info);
                _brains[info.Avatar] = brain;
            }
            brain.Tick(dt);
            // Runs after Tick so this frame's decisions are what gets sent.
            BotNet.Apply(info);
        }
        CheckPeopleDead();
        BotTruck.Tick();
        BotPits.Tick();
        BotOnScreen.Tick();
    }

    // ----- readiness --------------------------------------------------------------

    private static bool LevelReady()
    {
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
        if (SemiFunc.MenuLevel() || SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsArena()) return false;
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return false;
        // The local avatar is required because PickSpawn falls back to its position.
        return PlayerAvatar.instance != null && PlayerAvatar.instance.spawned;
    }

    // ----- appearance -------------------------------------------------------------

    /// <summary>
    /// Asks the network to tell the whole room a player's colour, and returns whether it already happened.
    /// </summary>
    private static bool PaintColor(PlayerCosmetics pc, int color)
    {
        // False here means "not done yet", so Dress keeps retrying.
        if (pc == null || pc.photonView == null || pc.colorsEquipped == null) return false;
        // An empty colour array counts as not painted.
        bool done = pc.colorsEquipped.Length > 0;
        foreach (var c in pc.colorsEquipped) if (c != color) { done = false; break; }
        if (done) return true; // nothing to do
        // Dropping the earlier buffered call keeps only the latest colour queued for late joiners.
        PhotonNetwork.RemoveBufferedRPCs(pc.photonView.ViewID, "SetupColorsAllRPC");
        // The one-shot RPC is buffered, so a guest that joins later still receives it.
        pc.photonView.RPC("SetupColorsAllRPC", RpcTarget.AllBuffered, color);
        // Reports false even after sending; the next try checks whether the colours arrived.
        return false;
    }

    private IEnumerator SpawnUpTo(int count)
    {
        _spawning = true;
        yield return new WaitForSeconds(0.25f);
        var used = new List<Vector3>();
        // BotCount is re-read on every step, so pressing the remove key mid-spawn ends the loop.
        for (int index = 0; index < count && index < Plugin.BotCount.Value && index < Names.Length; index++)
        {
            if (!LevelReady()) break;
            // Indexes that already have a live avatar are skipped, so a spawn only fills gaps.
            bool exists = false;
            foreach (var info in BotRegistry.Bots.Values)
                if (info.Index == index && info.Avatar != null) exists = true;
            if (exists) continue;
            SpawnBot(index, used);
            // One bot per frame.
            yield return null;
        }
        _spawning = false;
    }

    // ----- spawning ---------------------------------------------------------------

    private static void PickSpawn(List<Vector3> used, out Vector3 pos, out Quaternion rot)
    {
        var me = PlayerAvatar.instance;
        var points = new List<SpawnPoint>(UnityEngine.Object.FindObjectsOfType<SpawnPoint>());
        // If any debug spawn point exists, only debug points are used.
        if (points.Exists(p => p != null && p.debug)) points.RemoveAll(p => p == null || !p.debug);
        points.RemoveAll(p => p == null);

        bool Taken(Vector3 at)
        {
            // A spot counts as taken within 0.9 m of one already handed out in this batch or of
            // any player.
            foreach (var u in used) if (Vector3.Distance(u, at) < 0.9f) return true;
            foreach (var avatar in GameDirector.instance.PlayerList)
                if (avatar != null && Vector3.Distance(avatar.transform.position, at) < 0.9f) return true;
            return false;
        }

        points.Shuffle();
        foreach (var p in points)
        {
            if (Taken(p.transform.position)) continue;
            pos = p.transform.position;
            rot = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
            used.Add(pos);
            return;
        }

        if (points.Count > 0)
        {
            // When every point is taken, points are cycled by how many spots were used. Example: 4
            // points and 5 used gives points[1], then a free spot is found near it.
            var p = points[used.Count % points.Count];
            pos = BotBrain.FindSpotNear(p.transform.position, 0.9f, 2.5f);
            rot = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
            used.Add(pos);
            return;
        }

        // No spawn points at all: the bot goes near the local player, whom LevelReady already
        // required.
        pos = BotBrain.FindSpotNear(me.transform.position, 1.5f, 3f);
        rot = Quaternion.Euler(0f, me.transform.eulerAngles.y, 0f);
        used.Add(pos);
    }

    private void SpawnBot(int index, List<Vector3> used)
    {
        PickSpawn(used, out var pos, out var rot);
        // Each bot gets its own number instead of copying the host's, which would collide with
        // the real player of the same number.
        string steamId = "7656119000000" + (1000 + index);
        int color = BotColors.For(steamId);

        // The instantiation data carries the bot marker, index, name, id and colour;
        // BotRegistry.Get is consulted right after to confirm the avatar became a bot.
        var go = PhotonNetwork.Instantiate(NetworkManager.instance.playerAvatarPrefab.name, pos, rot, 0,
            new object[] { "RepoBot", index, Names[index], steamId, color });
        var avatar = go != null ? go.GetComponentInChildren<PlayerAvatar>(true) : null;
        var info = BotRegistry.Get(avatar);
        if (info == null)
        {
            Plugin.Log.LogError("Bot spawn failed: the avatar didn't register as a bot");
            if (go != null) PhotonNetwork.Destroy(go);
            return;
        }
        // Seeds the synced pose so the brain and BotNet start from the spawn point.
        info.Position = pos;
        info.Yaw = rot.eulerAngles.y;
        info.HasState = true;

        // The avatar's own PhotonViews haven't initialised yet when Instantiate returns, so wait a frame.
        StartCoroutine(Dress(avatar, info, pos, rot, color));
    }

    private IEnumerator Dress(PlayerAvatar avatar, BotInfo info, Vector3 pos, Quaternion rot, int color)
    {
        yield return null;
        if (avatar == null) yield break;

        // Runs a frame after Instantiate, as noted in SpawnBot.
        avatar.Spawn(pos, rot);
        BotHealth.Init(avatar);

        // Nearly everything that carries a bot would null-ref without a death head or a tumble
        // object, so the host creates both.
        if (avatar.playerDeathHead == null && LevelGenerator.Instance.PlayerDeathHeadPrefab != null)
        {
            var head = PhotonNetwork.Instantiate(LevelGenerator.Instance.PlayerDeathHeadPrefab.name,
                AssetManager.instance.physDisabledPosition, Quaternion.identity, 0).GetComponent<PlayerDeathHead>();
            head.playerAvatar = avatar;
            avatar.playerDeathHead = head;
        }
        if (avatar.tumble == null && LevelGenerator.Instance.PlayerTumblePrefab != null)
        {
            var tumble = PhotonNetwork.Instantiate(LevelGenerator.Instance.PlayerTumblePrefab.name,
                AssetManager.instance.physDisabledPosition, Quaternion.identity, 0).GetComponent<PlayerTumble>();
            tumble.playerAvatar = avatar;
            avatar.tumble = tumble;
        }

        Plugin.Log.LogInfo("Spawned bot " + info.Name);

        bool bodyDone = false, headDone = false;
        // At most 18 tries, 0.5 s apart, so painting gives up after about 9 s.
        for (int tries = 0; tries < 18 && avatar != null && !(bodyDone && headDone); tries++)
        {
            yield return new WaitForSeconds(0.5f);
            if (avatar == null) break;
            if (!bodyDone) bodyDone = PaintColor(avatar.playerCosmetics, color);
            if (!headDone)
            {
                var head = avatar.playerDeathHead;
                // The head must finish setup before it is painted; short-circuiting skips the RPC
                // until then.
                headDone = head != null && head.setup && PaintColor(head.playerCosmetics, color);
            }
        }
        if (!headDone) Plugin.Log.LogInfo(info.Name + "'s head didn't take its color yet");

        if (avatar != null)
        {
            // The same cosmetics list goes to both the body and the death head.
            int[] cosmetics = BotLooks.CosmeticsFor(info).ToArray();
            foreach (var pc in new[]
            {
                avatar.playerCosmetics,
                avatar.playerDeathHead != null ? avatar.playerDeathHead.playerCosmetics : null,
            })
            {
                if (pc == null || pc.photonView == null) continue;
                // Buffered RPCs replay to every client that joins later.
                PhotonNetwork.RemoveBufferedRPCs(pc.photonView.ViewID, "SetupCosmeticsRPC");
                pc.photonView.RPC("SetupCosmeticsRPC", RpcTarget.AllBuffered, cosmetics, false);
            }
        }
    }

    private void RemoveAll()
    {
        // Iterates over a copy because destroying avatars can change the registry.
        foreach (var info in new List<BotInfo>(BotRegistry.Bots.Values))
        {
            var avatar = info.Avatar;
            if (avatar == null) continue;
            if (avatar.playerDeathHead != null)
                PhotonNetwork.Destroy(avatar.playerDeathHead.gameObject);
            if (avatar.tumble != null)
                PhotonNetwork.Destroy(avatar.tumble.gameObject);
            // The brain is told to forget before its avatar goes away.
            if (_brains.TryGetValue(avatar, out var brain)) brain.Forget();
            PhotonNetwork.Destroy(avatar.photonView);
        }
        _brains.Clear();
        Plugin.Log.LogInfo("Removed all bots");
    }

    // ----- the whole party went down ----------------------------------------------

    private void CheckPeopleDead()
    {
        // Only runs in a real level with a started run that isn't restarting or exempt from the
        // all-dead check.
        if (_failedLevel || !SemiFunc.RunIsLevel()) return;
        var run = RunManager.instance;
        if (run == null || run.restarting || run.allPlayersDeadCheckDisabled || !run.runStarted) return;

        bool anyone = false, anyoneUp = false;
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            if (avatar == null) continue;
            // Bots don't count as people; they only record whether at least one bot is still up.
            if (BotRegistry.IsBot(avatar)) { anyoneUp |= !avatar.isDisabled; continue; }
            anyone = true;
            // Any real player still standing cancels the countdown.
            if (!avatar.isDisabled) { _peopleDeadSince = -1f; return; }
        }
        // With no real players, or no bot standing to do a revive, the countdown is dropped.
        if (!anyone || !anyoneUp) { _peopleDeadSince = -1f; return; }

        if (_peopleDeadSince < 0) { _peopleDeadSince = Time.time; Plugin.Log.LogInfo("Every real player is dead, the bots are on their own"); }
        // If FailWhenPeopleDie is off, the bots get ReviveGiveUpSeconds to revive someone; for
        // example 30 means failing 30 s after the first all-down tick. If it is on, failure is
        // immediate.
        if (!Plugin.FailWhenPeopleDie.Value && Time.time - _peopleDeadSince < Plugin.ReviveGiveUpSeconds.Value) return;
        _failedLevel = true;

        Plugin.Log.LogInfo("Failing the level: nobody got revived");
        // Marks everyone dead and then changes level the way the normal all-dead path would.
        run.AllPlayersDeadSet(true);
        run.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
    }
}
