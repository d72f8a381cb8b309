// Stand-in for the game's own classes: the fields src reads and writes, by the game's names. What they do is in Game*.cs beside this.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, VoiceChat, Chat, Map, Tumble }

public class SpringFloat { public float speed = 10f, damping = 0.5f, lastPosition; }

public partial class AssetManager { public static AssetManager instance; public Vector3 physDisabledPosition = new Vector3(0, -500, 0); public Color colorYellow = new Color(1f, 0.55f, 0f); }
public partial class AudioManager { public static AudioManager instance; public bool pushToTalk; }
public partial class CameraUtils { public static CameraUtils Instance; public Camera MainCamera; }
public partial class DataDirector { public static DataDirector instance; public bool toggleMute; public void PhotonSetRegion() { } public void PhotonSetVersion() { } public void PhotonSetAppId() { } }
public partial class MetaManager { public static MetaManager instance; public List<Color> colors = new(); }
public partial class SessionManager { public static SessionManager instance; public string micDeviceCurrent; }
public partial class NetworkManager { public static NetworkManager instance; public GameObject playerAvatarPrefab; }
public partial class MenuManager
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Tick, Close }
    public static MenuManager instance;
}
public partial class MenuButton { public string buttonTextString; }
public partial class MenuPageLobby { public MenuButton inviteButton, customizeButton; }
public partial class NetworkConnect { public string RoomName; public GameObject punVoiceClient; }
public partial class TruckSafetySpawnPoint : MonoBehaviour { public static TruckSafetySpawnPoint instance; }
public partial class SpawnPoint { public bool debug; }
public partial class ValuableVolume { public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall } }
public partial class ValuableDirector { public static ValuableDirector instance; public List<ValuableObject> valuableList = new(); }
public partial class ShopManager { public static ShopManager instance; public Transform extractionPoint; }

public partial class GameDirector
{
    public enum gameState { Load, NoPlayers, Start, Main, MainRoutine, Outro, End, EndWait, Death, Credits }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new();
}

public partial class RunManager
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public static RunManager instance;
    public List<PlayerVoiceChat> voiceChats = new();
    public bool restarting, allPlayersDeadCheckDisabled, runStarted;
    public int levelsCompleted;
}

public partial class RoundDirector
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted, extractionPointActive;
    public int currentHaul, extractionHaulGoal, extractionPoints, extractionPointsCompleted;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new();
}

public partial class TruckHealer
{
    public enum State { Closed, Opening, Open, Closing }
    public static TruckHealer instance;
    public State currentState;
}

public partial class TruckScreenText
{
    public enum PlayerChatBoxState { Idle, Typing, LockedDestroySlackers, LockedStartingTruck, None }
    public static TruckScreenText instance;
    public PlayerChatBoxState playerChatBoxState = PlayerChatBoxState.Idle;
    public bool chatActive;
}

public partial class LevelGenerator
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new();
    public GameObject PlayerDeathHeadPrefab, PlayerTumblePrefab;
    public bool Generated;
}
public partial class LevelPoint { public RoomVolume Room; public bool Truck, inStartRoom; public List<LevelPoint> ConnectedPoints = new(); }
public partial class RoomVolume { public bool Explored, Truck, Extraction; public Module Module; }
public class Module : MonoBehaviour { }
public partial class RoomVolumeCheck { public bool inTruck, inExtractionPoint; public Vector3 currentSize = Vector3.one; public List<RoomVolume> CurrentRooms = new(); }

public partial class ExtractionPoint
{
    public enum State { Idle, Active, Success, Warning, Cancel, Extracting, Complete, Surplus }
    public State currentState = State.Idle;
    public GameObject extractionArea;
    public bool isLocked, isShop;
    public int haulCurrent, haulGoal;
    public bool StateIs(State s) => currentState == s;
}

public partial class EnemyDirector { public static EnemyDirector instance; public List<EnemyParent> enemiesSpawned = new(); }
public partial class EnemyParent { public Enemy Enemy; public bool Spawned = true; public string enemyName; }
/// <summary>
/// This class only holds numbers. Nothing in it lowers health or marks a death, so callers write
/// healthCurrent and dead themselves, as the gnome does. The game's EnemyHealth takes damage and
/// handles dying through its own methods.
/// </summary>
public class EnemyHealth : MonoBehaviour { public bool dead; public int healthCurrent = 100, health = 100; }
public partial class Enemy
{
    public enum EnemyState { None, Spawn, Roaming, ChasingBegin, Chasing, LookUnder, ChasingEnd, Investigate, Sneaking, Stunned, Despawn }
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Roaming;
    public PlayerAvatar TargetPlayerAvatar;
    public LayerMask VisionMask = ~0;
    public bool HasHealth;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public bool HasOnScreen;
    public EnemyOnScreen OnScreen;
}
public partial class EnemyRigidbody { public Rigidbody rb; public PhysGrabObject physGrabObject; }
public partial class EnemyOnScreen { public float maxDistance = 30f, paddingWidth = 0.1f, paddingHeight = 0.1f; public List<Transform> points = new(); public Dictionary<int, bool> OnScreenPlayer = new(), CulledPlayer = new(); }
public partial class EnemyHunter
{
    public enum State { Spawn, Idle, Roam, Investigate, Aim, Shoot, ShootEnd, Leave, Despawn }
    public State currentState = State.Idle;
    public HurtCollider hurtCollider;
    public Vector3 investigatePoint;
}
public partial class EnemyBombThrowerHead { public enum State { Idle, Throw, Inflate, Explode } public State currentState; }
public partial class EnemySpinny
{
    public enum State { Idle, Roam, Investigate, Roulette, Leave, Stun, Despawn }
    public enum Colors { Red, Green, Blue, Gold, Purple, Black }
    public State currentState = State.Idle;
    public PlayerAvatar playerTarget;
    public float targetAngleDegrees;
    public bool effectDone;
}

public partial class HurtCollider { public bool deathPit, playerKill; public int playerDamage = 10; public float playerDamageCooldown = 0.5f; }

public partial class PhysGrabObject
{
    public Rigidbody rb;
    public bool dead;
    public PhysGrabObjectImpactDetector impactDetector;
    public List<PhysGrabber> playerGrabbing = new();
    public RoomVolumeCheck roomVolumeCheck;
    public Vector3 centerPoint => rb != null ? rb.worldCenterOfMass : transform.position;
}
public partial class PhysGrabObjectCollider { public int colliderID; public PhysGrabObject physGrabObject; }
public partial class PhysGrabObjectGrabArea
{
    [System.Serializable] public class GrabArea { public Transform grabAreaTransform; public List<Collider> grabAreaColliders = new(); public List<PhysGrabber> listOfGrabbers = new(); }
    public List<GrabArea> grabAreas = new();
    public List<PhysGrabber> listOfAllGrabbers = new();
}
public partial class PhysGrabObjectImpactDetector { public float fragility = 50f, fragilityMultiplier = 1f; public bool isIndestructible, inCart; public PhysGrabObject physGrabObject; public Vector3 previousVelocityRaw; }
public partial class PhysGrabCart
{
    public bool cartActive;
    public Transform handlePoint, inCart;
    public int haulCurrent, itemsInCartCount;
    public List<PhysGrabObject> itemsInCart = new();
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public Rigidbody rb;
}
public partial class PhysGrabHinge { public bool broken, dead; public HingeJoint joint; public PhysGrabObject physGrabObject; }
public partial class StaticGrabObject { public Transform colliderTransform; public List<PhysGrabber> playerGrabbing = new(); }
public partial class PhysGrabber
{
    public bool grabbed;
    public GameObject grabbedObject;
    public Transform grabbedObjectTransform, physGrabPoint, physGrabPointPuller;
    public PhysGrabObject grabbedPhysGrabObject;
    public Vector3 physGrabPointPullerPosition;
    public float initialPressTimer;
    public PlayerAvatar playerAvatar;
}

public partial class ValuableObject { public float dollarValueCurrent = 100f, dollarValueOriginal = 100f; public PhysGrabObject physGrabObject; public ValuableVolume.Type volumeType = ValuableVolume.Type.Small; }
public partial class GumballValuable { public List<bool> playerInSight = new(), previouslySeenList = new(); public List<GameObject> hypnosisLines = new(); public GameObject hypnosisLine; public Transform HypnosisLinesParenTransform; }
public partial class EyeLines { public PlayerAvatar target; public void InitializeLine(PlayerAvatar p) { target = p; } }

public class Item : ScriptableObjectLike { public SemiFunc.itemType itemType; public string itemName; public int maxAmountInShop = 3; }
/// <summary>
/// This class derives straight from UnityEngine.Object, so an Item in this stub is not a
/// ScriptableObject as the game's items are. ScriptableObject.CreateInstance cannot create one, and
/// it gets none of a ScriptableObject's lifecycle messages.
/// </summary>
public class ScriptableObjectLike : Object { }
public partial class ItemAttributes { public Item item; public bool shopItem; public int value; public RoomVolumeCheck roomVolumeCheck; public string itemName => item != null ? item.itemName : name; }
public partial class ItemHealthPack { public bool used; public int healAmount = 25; }
public partial class ItemToggle { public bool disabled, toggleState; }
public partial class ItemUpgrade { public bool isPlayerUpgrade; }

public partial class PlayerHealth { public int health = 100, maxHealth = 100; public bool healthSet, godMode; public float invincibleTimer; public PlayerAvatar playerAvatar; }
public partial class PlayerHealthGrab { public PlayerAvatar playerAvatar; public StaticGrabObject staticGrabObject; }
public partial class PlayerDeathHead { public bool inExtractionPoint, inTruck, triggered, setup; public PlayerCosmetics playerCosmetics; public PhysGrabObject physGrabObject; public PlayerAvatar playerAvatar; }
public partial class PlayerLocalCamera { public PlayerAvatar playerAvatar; public Transform overrideTransform; public Transform GetOverrideTransform() => overrideTransform != null ? overrideTransform : transform; }
public partial class PlayerTumble
{
    public int impactHurtDamage = 5;
    public float impactHurtTimer, notMovingTimer;
    public bool isTumbling, tumbleOverride;
    public PhysGrabObject physGrabObject;
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
}
public partial class PlayerVisionTarget
{
    public PlayerAvatar PlayerAvatar;
    public Transform VisionTransform;
    public Vector3 CrawlPosition = new Vector3(0, 0.4f, 0), CrouchPosition = new Vector3(0, 0.9f, 0), StandPosition = new Vector3(0, 1.5f, 0), TargetPosition;
    public Quaternion TargetRotation = Quaternion.identity;
}
public partial class PlayerAvatarCollision { public PlayerAvatar PlayerAvatar; public Vector3 Scale = Vector3.one; }
public partial class PlayerCollision { public static PlayerCollision instance; public Transform StandCollision, CrouchCollision; }
public partial class PlayerCosmetics
{
    public int[] colorsEquipped = new int[0];
    public PlayerDeathHead deathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
}
public class PlayerAvatarVisuals : MonoBehaviour { public PlayerAvatar playerAvatar; }
public partial class PlayerController
{
    public static PlayerController instance;
    public float MoveSpeed = 2f, SprintSpeed = 3f, CrouchSpeed = 1f, CustomGravity = 25f, JumpForce = 12f, MoveFriction = 4f, SprintAcceleration = 2f, EnergySprintDrain = 3f, EnergyStart = 40f;
    public float playerOriginalMoveSpeed, playerOriginalSprintSpeed, playerOriginalCrouchSpeed, playerOriginalCustomGravity;
    public PhysicMaterial PhysicMaterialIdle = new PhysicMaterial("idle"), PhysicMaterialMove = new PhysicMaterial("move");
    public Collider col;
    public Rigidbody rb;
    public PlayerAvatar playerAvatarScript;
}

public partial class PlayerVoiceChat
{
    public static PlayerVoiceChat instance;
    public GameObject TTSprefab;
    public bool microphoneEnabled = true;
    public bool TTSinstantiated, inLobbyMixer, inLobbyMixerTTS, isTalking;
    public AudioSource audioSource, ttsAudioSource;
    public TTSVoice ttsVoice;
    public AudioLowPassLogic lowPassLogicTTS;
    public AudioMixerGroup mixerMicrophoneSound, mixerMicrophoneSoundDistorted, mixerMicrophoneSpectate, mixerTTSSound, mixerTTSSpectate;
    public float clipLoudness, clipLoudnessNoTTS, clipLoudnessTTS, overrideAddToClipLoudness, isTalkingStartTime, isTalkingTimer, investigateTimer;
    public int clipLoudnessCrawlingCounter;
    public float SpatialDisableTimer, overrideMuteTimer, overrideNoTalkAnimationTimer, overridePositionTimer, overrideVolumeStutterCurrent = 1f;
    public Vector3 overridePosition;
    public PlayerAvatar playerAvatar;
    /// <summary>
    /// Both methods do nothing in this stub, so the pitch override and the volume stutter are never
    /// applied. The override fields above change nothing audible, unlike in the game, where these
    /// methods apply them to the voice.
    /// </summary>
    public void OverridePitchLogic() { }
    public void OverrideVolumeStutterLogic() { }
}
public partial class TTSVoice { public PlayerAvatar playerAvatar; }
public partial class AudioLowPassLogic { public bool Fetch; public float Volume = 1f; }

public partial class PlayerAvatar
{
    public static PlayerAvatar instance;
    public string playerName = "Player", steamID = "";
    public PhotonView photonView;
    public bool spawned;
    public bool isLocal, isDisabled, deadSet, isTumbling, isCrouching, isCrawling, isSprinting, isSliding, isMoving, isGrounded = true, Interact;
    public bool finalHeal, levelAnimationCompleted, outroDone, voiceChatFetched, rotationDisabled, rotationOverrideActive, clientPhysRiding;
    public Vector3 InputDirection, InputDirectionRaw, rbVelocity, rbVelocityRaw, clientPosition, clientPositionCurrent;
    public float clientPositionDelta, deadTime = 0.5f, deadTimer;
    public Quaternion clientRotation = Quaternion.identity;
    public Collider collider;
    public Rigidbody rb;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerLocalCamera localCamera;
    public MapToolController mapToolController;
    public SpringFloat overridePupilSizeSpring = new SpringFloat();
    public PhysGrabber physGrabber;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerCosmetics playerCosmetics;
    public PlayerDeathHead playerDeathHead;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;
}

public partial class Sound { public AudioSource Source; }

public partial class StatsManager
{
    public static StatsManager instance;
    public string saveFileCurrent = "";
    public Dictionary<string, int> playerUpgradeSpeed = new(), playerUpgradeStamina = new(), playerUpgradeHealth = new(), playerHealth = new(), playerColor = new();
    public Dictionary<string, string> playerNames = new();
    /// <summary>
    /// This dictionary starts with only these two keys. Reading any other key with the indexer
    /// throws KeyNotFoundException, while the game's StatsManager keeps more run stats in this
    /// dictionary.
    /// </summary>
    public Dictionary<string, int> runStats = new() { ["currency"] = 0, ["chargingStationChargeTotal"] = 100 };
}

public partial class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, cart_cannon, cart_laser, tool }
}
