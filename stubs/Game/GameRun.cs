// Stand-in for the game's run: the main menu, hosting, the levels its LevelGenerator builds (lobby/truck, level, shop), the prefabs in Photon's pool, rounds with extraction points, and saving. Game is this stand-in's own entry point, which the example and tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public static class Level
{
    public enum Kind { None, MainMenu, LobbyMenu, Lobby, Level, Shop }
    public static Kind Current = Kind.None;
}

public partial class StatsManager
{
    public static string SavesFolder => Path.Combine(Application.persistentDataPath, "saves");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        // Named by the time; a name already taken moves on a second, so two saves never share one.
        var t = DateTime.Now;
        while (Directory.Exists(Path.Combine(SavesFolder, "REPO_SAVE_" + t.ToString("yyyy_MM_dd_HH_mm_ss")))) t = t.AddSeconds(1);
        saveFileCurrent = "REPO_SAVE_" + t.ToString("yyyy_MM_dd_HH_mm_ss");
        SaveGame(saveFileCurrent);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> backupList = null)
    {
        saveFileCurrent = fileName;
        var f = Path.Combine(SavesFolder, fileName, fileName + ".es3");
        if (!File.Exists(f)) return;
        foreach (var l in File.ReadAllLines(f))
        {
            var p = l.Split('=');
            if (p.Length == 2 && p[0].StartsWith("color.")) playerColor[p[0][6..]] = int.Parse(p[1]);
            else if (p.Length == 2 && p[0] == "currency") runStats["currency"] = int.Parse(p[1]);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        var dir = Path.Combine(SavesFolder, fileName);
        Directory.CreateDirectory(dir);
        var lines = new List<string> { "currency=" + runStats["currency"] };
        lines.AddRange(playerColor.Select(kv => $"color.{kv.Key}={kv.Value}"));
        File.WriteAllLines(Path.Combine(dir, fileName + ".es3"), lines);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        var dir = Path.Combine(SavesFolder, saveFileName);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}

public partial class NetworkConnect
{
    /// <summary>Connects and joins (or makes) the room; the game's own online path.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // In PUN itself, ConnectUsingSettings only starts an asynchronous connection. JoinRoom is
        // refused until the client has reached the master server, and CurrentRoom stays null until
        // the join completes. This Start connects, joins and reads the room name one after another
        // in the same call.
        PhotonNetwork.ConnectUsingSettings();
        PhotonNetwork.JoinRoom(RoomName ?? "room");
        Debug.Sink($"[net] joined room {PhotonNetwork.CurrentRoom.Name} as master client");
        SteamManager.instance.SetLobbyData();
    }
    private void Update()
    {
        // An offline switch made after Start (BotOffline) is picked up here, as the game's connect loop does.
        if (PhotonNetwork.OfflineMode && !_announced) { _announced = true; Debug.Sink($"[net] offline room {RoomName}"); SteamManager.instance.SetLobbyData(); }
    }
    private bool _announced;
}

public partial class SteamManager
{
    public static SteamManager instance;
    public readonly Dictionary<string, string> lobbyData = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData() { lobbyData["open"] = "true"; Debug.Sink("[steam] lobby data sent"); }
}

public partial class ShopManager
{
    public int TotalCost() => UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Where(i => i.shopItem && i.roomVolumeCheck != null && i.roomVolumeCheck.inExtractionPoint).Sum(i => i.value);
}

/// <summary>What an item does when it is used (ItemToggle).</summary>
public class ItemUse : MonoBehaviour
{
    public void Use(PlayerAvatar user)
    {
        if (user == null) return;
        var pack = GetComponent<ItemHealthPack>();
        if (pack != null && !pack.used) { pack.used = true; user.playerHealth.Heal(pack.healAmount); Debug.Sink($"[game] {user.playerName} used {name} (+{pack.healAmount} health)"); UnityEngine.Object.Destroy(gameObject, 0.5f); }
        var up = GetComponent<ItemUpgradePlayerHealth>();
        if (up != null) { StatsManager.instance.playerUpgradeHealth[user.steamID] = StatsManager.instance.playerUpgradeHealth.GetValueOrDefault(user.steamID) + 1; user.playerHealth.maxHealth += 20; Debug.Sink($"[game] {user.playerName} used {name} (+20 max health)"); UnityEngine.Object.Destroy(gameObject, 0.5f); }
        if (pack != null || up != null) GetComponent<PhysGrabObject>().dead = true;
    }
}

public static class Game
{
    public static string Save;
    public static bool Hosted;
    public static readonly List<string> Lines = new();
    private static int _levelNo;
    private static Level.Kind _next = Level.Kind.Level;

    private static T Make<T>(string name, Transform parent = null, bool persistent = false) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        if (persistent) UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    /// <summary>The game starts: its managers and the main menu.</summary>
    public static void Boot()
    {
        Level.Current = Level.Kind.MainMenu;
        GameDirector.instance = Make<GameDirector>("Game Director", null, true);
        RunManager.instance = Make<RunManager>("Run Manager", null, true);
        StatsManager.instance = Make<StatsManager>("Stats Manager", null, true);
        NetworkManager.instance = Make<NetworkManager>("Network Manager", null, true);
        AssetManager.instance = Make<AssetManager>("Asset Manager", null, true);
        MenuManager.instance = Make<MenuManager>("Menu Manager", null, true);
        DataDirector.instance = Make<DataDirector>("Data Director", null, true);
        AudioManager.instance = Make<AudioManager>("Audio Manager", null, true);
        SessionManager.instance = Make<SessionManager>("Session Manager", null, true);
        SessionManager.instance.micDeviceCurrent = "Default microphone";
        SteamManager.instance = Make<SteamManager>("Steam Manager", null, true);
        MetaManager.instance = Make<MetaManager>("Meta Manager", null, true);
        for (int i = 0; i < 12; i++) MetaManager.instance.colors.Add(new Color(i / 12f, 1 - i / 12f, 0.5f));
        Prefabs.Register();
        Debug.Sink("[game] main menu");
    }

    /// <summary>Singleplayer (host false) or hosting (host true) from the main menu, with a save (new when it doesn't exist).</summary>
    public static void StartGame(string save, bool host)
    {
        var sm = StatsManager.instance;
        sm.playerHealth.Clear(); // health is kept per save, and the stand-in saves none
        if (save != null && Directory.Exists(Path.Combine(StatsManager.SavesFolder, save))) sm.LoadGame(save);
        else { sm.SaveFileCreate(); if (save != null) { sm.SaveFileDelete(sm.saveFileCurrent); sm.saveFileCurrent = save; sm.SaveGame(save); } }
        Save = sm.saveFileCurrent;
        Hosted = host;
        RunManager.instance.runStarted = true;
        _levelNo = 0; _next = Level.Kind.Level;
        if (host)
        {
            var nc = Make<NetworkConnect>("Network Connect", null, true);
            nc.RoomName = "room of " + Environment.UserName;
            Build(Level.Kind.LobbyMenu);
        }
        else
        {
            Debug.Sink("[game] singleplayer (no network)");
            Build(Level.Kind.Level);
        }
    }

    /// <summary>On to the next level of the run (or back to the lobby after a failed one).</summary>
    public static void NextLevel(bool failed = false)
    {
        var kind = failed ? Level.Kind.Lobby : Level.Current == Level.Kind.Level ? Level.Kind.Shop : Level.Current == Level.Kind.Shop ? Level.Kind.Lobby : Level.Kind.Level;
        if (Level.Current == Level.Kind.Level && !failed) RunManager.instance.levelsCompleted++;
        if (StatsManager.instance.saveFileCurrent != "") StatsManager.instance.SaveGame(StatsManager.instance.saveFileCurrent);
        Build(kind);
    }

    public static void TruckLeaves()
    {
        if (TruckScreenText.instance != null && !SemiFunc.PlayersAllInTruck()) { TruckScreenText.instance.StartCoroutine(TruckScreenText.instance.LeaveWithSlackers()); return; }
        NextLevel();
    }

    private static void Build(Level.Kind kind)
    {
        Engine.UnloadScene();
        GameDirector.instance.PlayerList.RemoveAll(p => p == null);
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        RunManager.instance.restarting = false;
        Level.Current = kind;
        NavMesh.Floors.Clear();
        _levelNo++;
        Debug.Sink($"[game] loading {kind} {(kind == Level.Kind.Level ? "#" + _levelNo : "")}".TrimEnd());
        if (kind == Level.Kind.LobbyMenu) { LevelBuilder.LobbyMenu(); return; }
        LevelBuilder.Build(kind);
        // The person's avatar, spawned through Photon as every player's is.
        if (PhotonNetwork.InRoom || !Hosted)
        {
            var me = PhotonNetwork.Instantiate(NetworkManager.instance.playerAvatarPrefab.name, Vector3.zero, Quaternion.identity, 0).GetComponent<PlayerAvatar>();
            PlayerAvatar.instance = me; me.isLocal = true;
            me.Spawn(new Vector3(0, 0.05f, -1.5f), Quaternion.identity);
            Prefabs.Outfit(me, true);
            PlayerController.instance.playerAvatarScript = me;
            PlayerController.instance.rb = me.rb; PlayerController.instance.col = me.collider;
        }
        LevelGenerator.Instance.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}
