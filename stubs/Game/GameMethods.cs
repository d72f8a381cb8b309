// Stand-in for the game's own methods that src calls: each does the game's part plainly (health, death, chat, grabbing, the run's flow helpers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class ListExtensions
{
    /// <summary>The game's own list shuffle (Fisher-Yates).</summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (list[i], list[j]) = (list[j], list[i]); }
    }
}

public partial class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView view) => info.Sender == null || info.Sender == PhotonNetwork.MasterClient || (view != null && info.Sender.ActorNumber == view.OwnerActorNr);
    public static bool MenuLevel() => Level.Current == Level.Kind.MainMenu;
    public static bool RunIsLobbyMenu() => Level.Current == Level.Kind.LobbyMenu;
    /// <summary>
    /// Arena and tutorial checks are fixed at false here, whereas the game's own checks return true
    /// while its arena or tutorial level runs.
    /// </summary>
    public static bool RunIsArena() => false;
    public static bool RunIsTutorial() => false;
    public static bool RunIsLevel() => Level.Current == Level.Kind.Level;
    public static bool RunIsShop() => Level.Current == Level.Kind.Shop;
    public static bool RunIsLobby() => Level.Current == Level.Kind.Lobby;
    public static int MoonLevel() => 0;
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "StaticGrabObject", "Player");
    public static bool InputHold(InputKey k) => k == InputKey.VoiceChat ? Input.GetKey(KeyCode.V) : false;
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static string PlayerGetSteamID(PlayerAvatar p) => p != null ? p.steamID : "";
    public static bool PlayersAllInTruck() => PlayerGetList().All(p => p == null || p.isDisabled || (p.RoomVolumeCheck != null && p.RoomVolumeCheck.inTruck));
    public static int StatGetRunCurrency() => StatsManager.instance != null ? StatsManager.instance.runStats["currency"] : 0;
    public static int ShopGetTotalCost() => ShopManager.instance != null ? ShopManager.instance.TotalCost() : 0;
    private static readonly Dictionary<object, float> Ticks = new();
    /// <summary>True once every so many seconds for each caller object.</summary>
    public static bool PerSecond(float seconds, object who)
    {
        if (Ticks.TryGetValue(who, out var at) && Time.time < at) return false;
        Ticks[who] = Time.time + seconds;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame(string saveFileName, List<string> saveFileBackups) => Game.StartGame(saveFileName, false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionHostGame(string saveFileName, List<string> saveFileBackups) => Game.StartGame(saveFileName, true);
}

public partial class MenuManager
{
    public void MenuEffectClick(MenuClickEffectType type) => Debug.Sink($"[menu] *{type.ToString().ToLowerInvariant()} click*");
}

public partial class TruckScreenText
{
    /// <summary>The truck screen's chat starts: the truck leaves for the next level a moment later.</summary>
    public void StartChat()
    {
        if (chatActive) return;
        chatActive = true;
        playerChatBoxState = PlayerChatBoxState.LockedStartingTruck;
        Debug.Sink("[truck] the truck screen starts: leaving");
        StartCoroutine(Leave());
    }
    private IEnumerator Leave() { yield return new WaitForSeconds(2f); Game.TruckLeaves(); }
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void SelfDestructPlayersOutsideTruckRPC()
    {
        Debug.Sink("[truck] the truck leaves: those outside are left behind");
        var me = PlayerAvatar.instance;
        if (me != null && !me.isDisabled && me.RoomVolumeCheck != null && !me.RoomVolumeCheck.inTruck) me.PlayerDeath(-1);
    }
}

public partial class RunManager
{
    /// <summary>The game's own all-dead rule: once every player in the list is dead, bots included, the level fails.</summary>
    private void Update()
    {
        var list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (!SemiFunc.RunIsLevel() || restarting || allPlayersDeadCheckDisabled || !runStarted || list == null || list.Count == 0 || list.Any(p => p != null && !p.isDisabled)) return;
        AllPlayersDeadSet(true);
        ChangeLevel(false, true);
    }
    public void AllPlayersDeadSet(bool dead) { if (dead) Debug.Sink("[run] all players dead"); }
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (restarting) return;
        restarting = true;
        Debug.Sink(_levelFailed ? "[run] the level failed: back to the lobby" : "[run] level changes");
        Game.NextLevel(_levelFailed);
    }
}

public partial class StatsManager
{
    public void PlayerAdd(string steamId, string name) { playerNames[steamId] = name; if (!playerHealth.ContainsKey(steamId)) playerHealth[steamId] = 100; }
    public int GetPlayerColor(string steamId) => playerColor.TryGetValue(steamId, out var c) ? c : -1;
    public void SetPlayerColor(string steamId, int color) => playerColor[steamId] = color;
    public int GetPlayerHealth(string steamId) => playerHealth.TryGetValue(steamId, out var h) ? h : 0;
    public void SetPlayerHealth(string steamId, int health, bool setInShop) => playerHealth[steamId] = health;
    public int GetPlayerMaxHealth(string steamId) => playerUpgradeHealth.TryGetValue(steamId, out var h) ? h * 20 : 0;
}

public partial class EnemyDirector
{
    public Vector3 investigatePoint; public float investigateAt = -100f;
    /// <summary>Tells the monsters to look at a noise.</summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        investigatePoint = position; investigateAt = Time.time;
        foreach (var e in enemiesSpawned) if (e != null && e.Enemy != null && Vector3.Distance(e.transform.position, position) < radius * 6f) e.Enemy.Investigate(position);
    }
}

public partial class EnemySpinny
{
    public bool RouletteGoingOn() => currentState == State.Roulette && !effectDone;
    /// <summary>The wheel has six colours, 60° each.</summary>
    public Colors GetCurrentColorbyAngle(float angle) => (Colors)(Mathf.FloorToInt(Mathf.Repeat(angle, 360f) / 60f) % 6);
}

public partial class PhysGrabObject
{
    public float indestructibleUntil, noBreakEffectsUntil;
    public void OverrideIndestructible(float time) => indestructibleUntil = Time.time + time;
    public void OverrideBreakEffects(float time) => noBreakEffectsUntil = Time.time + time;
    /// <summary>A grabber's beam takes hold of this object (the game's grab link RPC).</summary>
    public void GrabLink(int playerPhotonID, int colliderID, Vector3 point, Vector3 cameraRelativeGrabbedForward, Vector3 cameraRelativeGrabbedUp)
    {
        var pv = PhotonView.Find(playerPhotonID);
        var g = pv != null ? pv.GetComponentInChildren<PhysGrabber>() ?? pv.GetComponent<PlayerAvatar>()?.physGrabber : null;
        if (g == null) return;
        g.Hold(this, point);
    }
}

public partial class StaticGrabObject
{
    public void GrabLink(int playerPhotonID, Vector3 point)
    {
        var pv = PhotonView.Find(playerPhotonID);
        var g = pv != null ? pv.GetComponent<PlayerAvatar>()?.physGrabber : null;
        if (g == null) return;
        g.grabbed = true; g.grabbedObject = gameObject; g.grabbedObjectTransform = transform;
        if (!playerGrabbing.Contains(g)) playerGrabbing.Add(g);
    }
}

public partial class ItemToggle
{
    /// <summary>Uses the item: a health pack heals its holder, an upgrade raises its stat.</summary>
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        toggleState = toggle;
        var user = PhotonView.Find(player)?.GetComponent<PlayerAvatar>();
        GetComponent<ItemUse>()?.Use(user);
    }
}

public partial class ExtractionPoint
{
    /// <summary>Pressing the extraction point's button turns an idle one on.</summary>
    public void OnClick()
    {
        if (isLocked || currentState != State.Idle || RoundDirector.instance == null || RoundDirector.instance.extractionPointActive) return;
        currentState = State.Active;
        RoundDirector.instance.extractionPointActive = true;
        RoundDirector.instance.extractionPointCurrent = this;
        RoundDirector.instance.extractionHaulGoal = haulGoal;
        Debug.Sink($"[game] extraction point {name} is on (goal ${haulGoal})");
    }
}

public partial class PlayerTumble
{
    public void TumbleRequest(bool _isTumbling, bool _playerInput) { isTumbling = _isTumbling; if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling; Ragdoll(_isTumbling); }
    public void TumbleForce(Vector3 force) { if (rb != null) rb.AddForce(force, ForceMode.Impulse); }
}

public partial class PlayerCosmetics
{
    public List<int> cosmeticsEquipped = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColorsLogic(int[] _colors) { colorsEquipped = (int[])_colors.Clone(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColors(int[] _colors) { SetupColorsLogic(_colors); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCosmetics(List<int> _cosmetics) { cosmeticsEquipped = new List<int>(_cosmetics); SetupCosmeticsLogic(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCosmeticsLogic() { }
    [PunRPC] public void SetupColorsAllRPC(int color) { var c = new int[4]; for (int i = 0; i < c.Length; i++) c[i] = color; SetupColors(c); }
    [PunRPC] public void SetupCosmeticsRPC(int[] cosmetics, bool forced) { SetupCosmetics(cosmetics.ToList()); }
}

public partial class PhysGrabObject
{
    [PunRPC] public void GrabStartedRPC(int playerPhotonID) { }
    [PunRPC] public void GrabEndedRPC(int playerPhotonID)
    {
        var g = PhotonView.Find(playerPhotonID)?.GetComponent<PlayerAvatar>()?.physGrabber;
        if (g != null && g.grabbedPhysGrabObject == this) g.Let();
    }
}
