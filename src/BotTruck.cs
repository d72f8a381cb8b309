using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// The end of a level at the truck.
///
/// When everyone is in the truck and a bot was the last one in, that bot goes to the truck screen. Bots still
/// outside when the game starts killing those left behind count down in chat and die if they do not make it back.
/// </summary>
internal static class BotTruck
{
    private static readonly Dictionary<PlayerAvatar, bool> WasInTruck = new();

    public static void ResetLevel()
    {
        WasInTruck.Clear();
        _lastIn = null;
        _allInSince = -1f;
        _sent = false;
        Doomed.Clear();
    }

    private static PlayerAvatar _lastIn;
    private static bool _sent;
    private static float _sentAt;

    /// <summary>
    /// When <see cref="SemiFunc.PlayersAllInTruck"/> went true, or -1. The bot waits a moment before going to the screen.
    /// </summary>
    private static float _allInSince = -1f;

    private static float _checkAt;

    public static void Tick()
    {
        KillSlackers();
        // The last-in scan runs four times a second; the countdown above runs every frame so its
        // numbers stay on time.
        if (Time.time < _checkAt) return;
        _checkAt = Time.time + 0.25f;
        if (TruckScreenText.instance == null || GameDirector.instance == null) return;

        // Remember who walked in last
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (p == null || p.isDisabled || p.RoomVolumeCheck == null) continue;
            var now = p.RoomVolumeCheck.inTruck;
            WasInTruck.TryGetValue(p, out var before);
            // Only a change from outside to inside counts, so standing in the truck never makes
            // someone last in again.
            if (now && !before) _lastIn = p;
            WasInTruck[p] = now;
        }

        // Only at the end of a level, never in the shop, is a bot sent to the screen.
        var levelEnd = BotBrain.TruckTime() && !SemiFunc.RunIsShop();
        // If the game never answers, try again rather than waiting out the level
        if (_sent && Time.time - _sentAt > 35f && TruckScreenText.instance.playerChatBoxState == TruckScreenText.PlayerChatBoxState.Idle)
            _sent = false;
        if (!levelEnd || _sent || TruckScreenText.instance.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle ||
            !SemiFunc.PlayersAllInTruck())
        {
            // Any break in the conditions restarts the wait from zero.
            _allInSince = -1f;
            return;
        }

        if (_allInSince < 0f) _allInSince = Time.time;
        // Waits 2.5 seconds after everyone is in, so a player stepping in and out does not trigger
        // it.
        if (_lastIn == null || !BotRegistry.IsBot(_lastIn) || Time.time - _allInSince < 2.5f) return;

        var brain = BotManager.BrainOf(_lastIn);
        if (brain == null) return;
        _sent = true;
        _sentAt = Time.time;
        Plugin.Log.LogInfo($"{_lastIn.playerName} was last in the truck and is going to the screen");
        brain.StartScreen();
    }

    private static readonly Dictionary<PlayerAvatar, float> Doomed = new();
    private const int GraceSeconds = 10;
    private static readonly string[] Countdown = { "10...", "9...", "8...", "7...", "6...", "5...", "4...", "3...", "2...", "1..." };
    private static readonly Dictionary<PlayerAvatar, int> Said = new();

    public static void StartSlackers()
    {
        foreach (var info in BotRegistry.Bots.Values)
        {
            var p = info.Avatar;
            if (p == null || p.isDisabled || p.RoomVolumeCheck == null || p.RoomVolumeCheck.inTruck) continue;
            Plugin.Log.LogInfo($"{info.Name} was left behind");
            // One second beyond the countdown, so the last "10..." line is shown for a moment
            // before the kill.
            Doomed[p] = Time.time + GraceSeconds + 1;
            // Head back rather than stand where the timer catches up, and say what has happened.
            BotManager.BrainOf(p)?.ForceTruck();
            p.ChatMessageSend("I need to get to the truck in...");
        }
    }

    // Counts down in chat and kills the bots that are still outside the truck when their time is up
    private static void KillSlackers()
    {
        if (Doomed.Count == 0) return;
        List<PlayerAvatar> done = null;
        foreach (var kv in Doomed)
        {
            var p = kv.Key;
            if (p == null || p.isDisabled || (p.RoomVolumeCheck != null && p.RoomVolumeCheck.inTruck))
            {
                (done ??= new List<PlayerAvatar>()).Add(p);
                continue;
            }

            // One number a second
            var second = Mathf.Clamp((int)(GraceSeconds - (kv.Value - 1f - Time.time)), 0, GraceSeconds);
            Said.TryGetValue(p, out var last);
            // Said starts at 0, so each number is sent once and in rising order; a skipped frame
            // just jumps ahead rather than repeating.
            if (second > last && second <= Countdown.Length)
            {
                p.ChatMessageSend(Countdown[second - 1]);
                Said[p] = second;
            }

            // The kill runs only after the whole grace time; a bot that reaches the truck first is
            // dropped above.
            if (Time.time < kv.Value) continue;
            Plugin.Log.LogInfo($"{p.playerName} didn't make it to the truck");
            p.ChatMessageSend("betrayal detected");
            p.playerHealth.health = 0;
            // Health is set locally and pushed to the other clients before the death, so all of
            // them see zero health.
            p.playerHealth.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, new object[]
                {0, p.playerHealth.maxHealth, true, false});
            p.PlayerDeath(-1);
            (done ??= new List<PlayerAvatar>()).Add(p);
        }
        // Removal is deferred because the dictionary cannot change while it is being enumerated.
        if (done != null) foreach (var p in done) { Doomed.Remove(p); Said.Remove(p); }
    }
}

// The game starts the truck timer and kills anyone not standing in it. Postfix.
[HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "SelfDestructPlayersOutsideTruckRPC")]
internal static class SlackerPatch
{
    private static void Postfix() { if (PhotonNetwork.IsMasterClient) BotTruck.StartSlackers(); }
}
