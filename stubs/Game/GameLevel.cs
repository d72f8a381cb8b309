// Stand-in for the game's prefabs and its LevelGenerator: the player, head and tumble prefabs in Photon's pool; a level with a truck and its spawn points, rooms with path points, valuables of several masses and values, a cart, a chest with loot, two extraction points; the shop; the lobby menu page.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public static class Prefabs
{
    public static GameObject Player, Head, Tumble, TTS;

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name) { isPrefab = true };
        Object.DontDestroyOnLoad(go);
        return go;
    }
    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    public static void Register()
    {
        var pool = (DefaultPool)PhotonNetwork.PrefabPool;
        Player = Prefab("PlayerAvatar");
        Player.layer = LayerMask.NameToLayer("Player");
        Player.AddComponent<PhotonView>();
        var a = Player.AddComponent<PlayerAvatar>();
        var rb = Player.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.mass = 2f;
        var col = Player.AddComponent<CapsuleCollider>(); col.center = new Vector3(0, 0.9f, 0); col.radius = 0.3f; col.height = 1.8f;
        a.rb = rb; a.collider = col;
        a.playerHealth = Player.AddComponent<PlayerHealth>(); a.playerHealth.playerAvatar = a;
        a.playerCosmetics = Player.AddComponent<PlayerCosmetics>();
        a.playerAvatarCollision = Player.AddComponent<PlayerAvatarCollision>(); a.playerAvatarCollision.PlayerAvatar = a;
        a.RoomVolumeCheck = Player.AddComponent<RoomVolumeCheck>();
        var vis = Child(Player, "Vision", new Vector3(0, 1.5f, 0));
        a.PlayerVisionTarget = vis.AddComponent<PlayerVisionTarget>(); a.PlayerVisionTarget.PlayerAvatar = a; a.PlayerVisionTarget.VisionTransform = vis.transform;
        var cam = Child(Player, "Camera", new Vector3(0, 1.5f, 0));
        a.localCamera = cam.AddComponent<PlayerLocalCamera>(); a.localCamera.playerAvatar = a;
        Player.GetComponent<PhotonView>().ObservedComponents.AddRange(new Component[] { a, a.localCamera });
        var grab = Child(Player, "Grabber", Vector3.zero);
        a.physGrabber = grab.AddComponent<PhysGrabber>(); a.physGrabber.playerAvatar = a;
        a.physGrabber.physGrabPoint = Child(grab, "Grab Point", Vector3.zero).transform;
        a.physGrabber.physGrabPointPuller = Child(grab, "Grab Puller", new Vector3(0, 1.2f, 1f)).transform;
        var map = Child(Player, "Map Tool", Vector3.zero);
        map.AddComponent<PhotonView>();
        a.mapToolController = map.AddComponent<MapToolController>();
        var neck = Child(Player, "Neck", new Vector3(0, 1.3f, 0));
        neck.layer = LayerMask.NameToLayer("StaticGrabObject");
        var nc = neck.AddComponent<SphereCollider>(); nc.radius = 0.15f; nc.isTrigger = true;
        var hg = neck.AddComponent<PlayerHealthGrab>(); hg.playerAvatar = a;
        hg.staticGrabObject = neck.AddComponent<StaticGrabObject>(); hg.staticGrabObject.colliderTransform = neck.transform;
        pool.ResourceCache[Player.name] = Player;
        NetworkManager.instance.playerAvatarPrefab = Player;

        Head = Prefab("PlayerDeathHead");
        Head.layer = LayerMask.NameToLayer("PhysGrabObject");
        Head.AddComponent<PhotonView>();
        var h = Head.AddComponent<PlayerDeathHead>();
        h.physGrabObject = Grabbable(Head, 0.6f, new Vector3(0.3f, 0.3f, 0.3f));
        h.playerCosmetics = Head.AddComponent<PlayerCosmetics>();
        h.setup = true;
        h.playerCosmetics.deathHead = h;
        pool.ResourceCache[Head.name] = Head;

        Tumble = Prefab("PlayerTumble");
        Tumble.layer = LayerMask.NameToLayer("Tumble");
        Tumble.AddComponent<PhotonView>();
        var t = Tumble.AddComponent<PlayerTumble>();
        t.physGrabObject = Grabbable(Tumble, 2f, new Vector3(0.5f, 0.5f, 0.5f));
        t.rb = t.physGrabObject.rb; t.rb.isKinematic = true;
        pool.ResourceCache[Tumble.name] = Tumble;

        TTS = Prefab("TTS Voice");
        TTS.AddComponent<AudioSource>();
        TTS.AddComponent<TTSVoice>();
        TTS.AddComponent<AudioLowPassLogic>();
    }

    /// <summary>A thing that can be grabbed: rigidbody, box collider, PhysGrabObject and its impact detector.</summary>
    public static PhysGrabObject Grabbable(GameObject go, float mass, Vector3 size)
    {
        var rb = go.AddComponent<Rigidbody>(); rb.mass = mass;
        var box = go.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0, size.y / 2, 0);
        var pgo = go.AddComponent<PhysGrabObject>(); pgo.rb = rb;
        var pgc = go.AddComponent<PhysGrabObjectCollider>(); pgc.physGrabObject = pgo; pgc.colliderID = 0;
        var imp = go.AddComponent<PhysGrabObjectImpactDetector>(); imp.physGrabObject = pgo; pgo.impactDetector = imp;
        pgo.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        pgo.roomVolumeCheck.currentSize = size;
        return pgo;
    }

    /// <summary>The person's head, tumble body and voice, as the game makes them for a player.</summary>
    public static void Outfit(PlayerAvatar me, bool local)
    {
        var head = PhotonNetwork.Instantiate(Head.name, AssetManager.instance.physDisabledPosition, Quaternion.identity, 0).GetComponent<PlayerDeathHead>();
        head.playerAvatar = me; me.playerDeathHead = head;
        var tumble = PhotonNetwork.Instantiate(Tumble.name, AssetManager.instance.physDisabledPosition, Quaternion.identity, 0).GetComponent<PlayerTumble>();
        tumble.playerAvatar = me; me.tumble = tumble;
        var vgo = new GameObject("Voice Chat " + me.playerName);
        vgo.SetActive(false);
        var v = vgo.AddComponent<PlayerVoiceChat>();
        v.TTSprefab = TTS; v.playerAvatar = me;
        v.audioSource = vgo.AddComponent<AudioSource>();
        v.mixerMicrophoneSound = new UnityEngine.Audio.AudioMixerGroup { name = "Microphone" };
        v.mixerTTSSound = new UnityEngine.Audio.AudioMixerGroup { name = "TTS" };
        vgo.SetActive(true);
        me.voiceChat = v; me.voiceChatFetched = true;
        if (local) PlayerVoiceChat.instance = v;
        RunManager.instance.voiceChats.RemoveAll(x => x == null);
        RunManager.instance.voiceChats.Add(v);
    }
}

public static partial class LevelBuilder
{
    public static GameObject Root;
    private static int _id;

    private static GameObject Box(string name, Vector3 center, Vector3 size, string layer = "Default", bool trigger = false, Transform parent = null)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent ?? Root.transform, false);
        go.transform.position = center;
        var b = go.AddComponent<BoxCollider>(); b.size = size; b.isTrigger = trigger;
        return go;
    }

    private static RoomVolume Room(string name, string module, Vector3 center, Vector3 size, bool truck = false, bool extraction = false)
    {
        // The volume reaches half a metre into the floor, so a thing lying there is in the room.
        var go = Box(name, center + Vector3.up * (size.y / 2 - 0.25f), size + Vector3.up * 0.5f, "RoomVolume", true);
        var rv = go.AddComponent<RoomVolume>(); rv.Truck = truck; rv.Extraction = extraction;
        var m = new GameObject(module).AddComponent<Module>(); m.transform.SetParent(Root.transform, false);
        rv.Module = m;
        // Path points through the room, as the level's generator lays them.
        if (!truck)
            for (int i = 0; i < 3; i++)
            {
                var lp = new GameObject("Level Point").AddComponent<LevelPoint>();
                lp.transform.SetParent(Root.transform, false);
                lp.transform.position = center + new Vector3((i - 1) * size.x * 0.3f, 0, (i % 2 == 0 ? -1 : 1) * size.z * 0.2f);
                lp.Room = rv;
                LevelGenerator.Instance.LevelPathPoints.Add(lp);
            }
        return rv;
    }

    public static ValuableObject Valuable(string name, Vector3 at, float mass, float value, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var pgo = Prefabs.Grabbable(go, mass, size);
        var v = go.AddComponent<ValuableObject>();
        v.physGrabObject = pgo; v.dollarValueCurrent = v.dollarValueOriginal = value;
        v.volumeType = mass > 6 ? ValuableVolume.Type.Big : ValuableVolume.Type.Small;
        ValuableDirector.instance.valuableList.Add(v);
        return v;
    }

    private static ExtractionPoint Extraction(string name, Vector3 at, int goal)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var ep = go.AddComponent<ExtractionPoint>(); ep.haulGoal = goal;
        var area = Box(name + " Area", at + Vector3.up, new Vector3(3, 2, 3), "Triggers", true, go.transform);
        ep.extractionArea = area;
        RoundDirector.instance.extractionPointList.Add(go);
        RoundDirector.instance.extractionPoints++;
        return ep;
    }

    /// <summary>The lobby menu page: the invite and customize buttons the game shows the host.</summary>
    public static void LobbyMenu()
    {
        Root = new GameObject("Lobby Menu");
        var page = new GameObject("Menu Page Lobby", typeof(RectTransform));
        page.transform.SetParent(Root.transform, false);
        var lobby = page.AddComponent<MenuPageLobby>();
        lobby.inviteButton = Button(page.transform, "INVITE", new Vector3(0, 100, 0));
        lobby.customizeButton = Button(page.transform, "CUSTOMIZE", new Vector3(0, 60, 0));
        Button(page.transform, "START GAME", new Vector3(0, 20, 0)).GetComponent<Button>().onClick.AddListener(() => Game.NextLevel());
    }

    public static MenuButton Button(Transform parent, string text, Vector3 at)
    {
        var go = new GameObject(text, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var mb = go.AddComponent<MenuButton>(); mb.buttonTextString = text;
        go.AddComponent<Button>();
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        label.AddComponent<TextMeshProUGUI>().text = text;
        return mb;
    }

    /// <summary>
    /// Lays out one fixed level by hand, with the same rooms, valuables and extraction points every
    /// time, whereas the game's LevelGenerator builds each level from randomly chosen modules.
    /// </summary>
    public static void Build(Level.Kind kind)
    {
        Root = new GameObject("Level " + kind);
        LevelGenerator.Instance = Root.AddComponent<LevelGenerator>();
        LevelGenerator.Instance.PlayerDeathHeadPrefab = Prefabs.Head;
        LevelGenerator.Instance.PlayerTumblePrefab = Prefabs.Tumble;
        RoundDirector.instance = Root.AddComponent<RoundDirector>();
        ValuableDirector.instance = Root.AddComponent<ValuableDirector>();
        EnemyDirector.instance = Root.AddComponent<EnemyDirector>();
        CameraUtils.Instance = Root.AddComponent<CameraUtils>();
        CameraUtils.Instance.MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
        PlayerController.instance = new GameObject("Controller").AddComponent<PlayerController>();
        PlayerCollision.instance = Root.AddComponent<PlayerCollision>();
        PlayerCollision.instance.StandCollision = new GameObject("Stand").transform;
        PlayerCollision.instance.CrouchCollision = new GameObject("Crouch").transform;
        PlayerCollision.instance.CrouchCollision.localScale = new Vector3(1, 0.5f, 1);

        // The floor, with the navmesh on top of it, and the truck at the south end.
        var floor = kind == Level.Kind.Level ? new Bounds(new Vector3(0, -3f, 19), new Vector3(36, 6, 48)) : new Bounds(new Vector3(0, -3f, 4), new Vector3(16, 6, 16));
        Box("Floor", floor.center, floor.size);
        NavMesh.Floors.Add(floor);
        var truck = Room("Truck", "Truck Module", new Vector3(0, 0, 0), new Vector3(8, 3, 8), truck: true);
        for (int i = 0; i < 6; i++) new GameObject("Spawn Point").AddComponent<SpawnPoint>().transform.position = new Vector3(-2.5f + i, 0.05f, 1.5f);
        TruckSafetySpawnPoint.instance = new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
        TruckSafetySpawnPoint.instance.transform.position = new Vector3(0, 0, 0.5f);
        var screen = new GameObject("Truck Screen"); screen.transform.position = new Vector3(0, 1.2f, 3.5f);
        screen.AddComponent<PhotonView>();
        TruckScreenText.instance = screen.AddComponent<TruckScreenText>();
        TruckHealer.instance = new GameObject("Truck Healer").AddComponent<TruckHealer>();

        if (kind == Level.Kind.Level)
        {
            Room("Hallway", "Module Hallway", new Vector3(0, 0, 12), new Vector3(8, 3, 16));
            var east = Room("Kitchen", "Module Kitchen", new Vector3(11, 0, 22), new Vector3(14, 3, 14));
            var west = Room("Library", "Module Library", new Vector3(-11, 0, 22), new Vector3(14, 3, 14));
            Room("Bedroom", "Module Bedroom", new Vector3(0, 0, 36), new Vector3(20, 3, 12));
            Valuable("Valuable Vase", new Vector3(9, 0.1f, 26), 1.5f, 1200, new Vector3(0.3f, 0.5f, 0.3f));
            Valuable("Valuable Clock", new Vector3(14, 0.1f, 18), 2f, 900, new Vector3(0.4f, 0.4f, 0.3f));
            Valuable("Valuable Goblet", new Vector3(-9, 0.1f, 25), 1f, 700, new Vector3(0.2f, 0.3f, 0.2f));
            Valuable("Valuable Painting", new Vector3(-14, 0.1f, 19), 3f, 1500, new Vector3(0.8f, 0.6f, 0.1f));
            Valuable("Valuable Radio", new Vector3(5, 0.1f, 35), 2.5f, 800, new Vector3(0.4f, 0.3f, 0.3f));
            Valuable("Valuable Piano", new Vector3(-5, 0.1f, 37), 40f, 9000, new Vector3(1.5f, 1.2f, 0.8f));
            Extraction("Extraction Point East", new Vector3(11, 0, 16), 2000);
            Extraction("Extraction Point West", new Vector3(-11, 0, 16), 2000);
        }
        else if (kind == Level.Kind.Shop)
        {
            ShopManager.instance = Root.AddComponent<ShopManager>();
        }
        Carts(kind); Doors(kind); Containers(kind); Enemies(kind); Hazards(kind); ShopItems(kind);
        Valuables(kind);
    }

    // The level's other parts, each built in its own file.
    static partial void Carts(Level.Kind kind);
    static partial void Doors(Level.Kind kind);
    static partial void Containers(Level.Kind kind);
    static partial void Enemies(Level.Kind kind);
    static partial void Hazards(Level.Kind kind);
    static partial void ShopItems(Level.Kind kind);
    static partial void Valuables(Level.Kind kind);
}

public partial class RoundDirector
{
    /// <summary>Counts the value inside the active extraction point and completes it when the goal is met.</summary>
    private void Update()
    {
        var ep = extractionPointCurrent;
        foreach (var v in ValuableDirector.instance != null ? ValuableDirector.instance.valuableList : new List<ValuableObject>())
            if (v != null && v.physGrabObject != null && v.physGrabObject.roomVolumeCheck != null)
                v.physGrabObject.roomVolumeCheck.inExtractionPoint = extractionPointList.Any(g => g != null && Inside(g.GetComponent<ExtractionPoint>(), v.transform.position));
        if (ep == null || ep.currentState != ExtractionPoint.State.Active) return;
        var haul = 0;
        foreach (var v in ValuableDirector.instance.valuableList)
            if (v != null && Inside(ep, v.transform.position)) haul += (int)v.dollarValueCurrent;
        ep.haulCurrent = currentHaul = haul;
        if (haul < ep.haulGoal || ep.haulGoal <= 0) return;
        ep.currentState = ExtractionPoint.State.Complete;
        extractionPointActive = false; extractionPointCurrent = null; extractionPointsCompleted++;
        StatsManager.instance.runStats["currency"] += haul / 1000;
        foreach (var v in ValuableDirector.instance.valuableList.ToList())
            if (v != null && Inside(ep, v.transform.position)) { ValuableDirector.instance.valuableList.Remove(v); Destroy(v.gameObject); }
        Debug.Sink($"[game] {ep.name} is complete (${haul})");
        if (extractionPointsCompleted >= extractionPoints) { allExtractionPointsCompleted = true; Debug.Sink("[game] every extraction point is done: back to the truck"); }
    }
    public static bool Inside(ExtractionPoint ep, Vector3 p) => ep != null && ep.extractionArea != null && ep.extractionArea.GetComponent<Collider>().bounds.Contains(p + Vector3.up * 0.1f);
}
