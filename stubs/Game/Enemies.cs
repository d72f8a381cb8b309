// Stand-in for the game's monsters: the enemy director's spawns (EnemyParent, Enemy, a brain per kind with its state and target), their walk at a target, their cries and breath, their hurt zones and who looks at them; the huntsman's shot, the roulette wheel, the gnome.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyDirector
{
    public static readonly Dictionary<string, System.Type> Kinds = new()
        { ["animal"] = typeof(EnemyAnimal), ["hunter"] = typeof(EnemyHunter), ["spinny"] = typeof(EnemySpinny), ["gnome"] = typeof(EnemyGnome) };

    /// <summary>Spawns a monster of that kind at a floor spot, with that player as its target.</summary>
    public EnemyParent Spawn(string kind, Vector3 at, PlayerAvatar target)
    {
        if (!Kinds.TryGetValue(kind, out var type)) return null;
        NavMesh.SamplePosition(at, out var hit, 10f, -1);
        var go = new GameObject("Enemy " + type.Name.Substring(5)) { layer = LayerMask.NameToLayer("Enemy") };
        go.transform.SetParent(LevelBuilder.Root.transform, false);
        go.transform.position = hit.position;
        go.AddComponent<PhotonView>();
        var ep = go.AddComponent<EnemyParent>(); ep.enemyName = type.Name.Substring(5);
        var e = ep.Enemy = go.AddComponent<Enemy>();
        e.CenterTransform = new GameObject("Center").transform;
        e.CenterTransform.SetParent(go.transform, false);
        e.CenterTransform.localPosition = Vector3.up * (type == typeof(EnemyGnome) ? 0.3f : 1f);
        e.OnScreen = go.AddComponent<EnemyOnScreen>(); e.HasOnScreen = true;
        e.OnScreen.points.Add(e.CenterTransform);
        e.VisionMask = LayerMask.GetMask("Default");
        e.TargetPlayerAvatar = target;
        e.Breath.Source = go.AddComponent<AudioSource>(); e.Breath.Source.maxDistance = 12f;
        var zone = new GameObject("Hurt Collider") { layer = LayerMask.NameToLayer("HurtCollider") };
        zone.transform.SetParent(go.transform, false);
        var box = zone.AddComponent<BoxCollider>(); box.size = new Vector3(1.6f, 2f, 1.6f); box.center = Vector3.up; box.isTrigger = true;
        e.Hurt = zone.AddComponent<HurtCollider>(); e.Hurt.playerDamageCooldown = 1f;
        zone.SetActive(false);
        go.AddComponent(type);
        enemiesSpawned.Add(ep);
        foreach (var p in GameDirector.instance.PlayerList) if (p != null) e.PlayerAdded(p.photonView.ViewID);
        Debug.Sink($"[game] monster {ep.enemyName} appears at {go.transform.position}{(target != null ? " after " + target.playerName : "")}");
        return ep;
    }
}

public partial class Enemy
{
    public HurtCollider Hurt;
    public Sound Cry = new(), Breath = new();
    private float _cryAt;
    private string _said;

    /// <summary>Walks toward a point on the floor at that speed.</summary>
    public void WalkTo(Vector3 p, float speed)
    {
        var to = p - transform.position; to.y = 0;
        if (to.magnitude < 0.05f) return;
        transform.rotation = Quaternion.LookRotation(to);
        transform.position += Vector3.ClampMagnitude(to.normalized * speed * Time.deltaTime, to.magnitude);
    }

    /// <summary>Cries out every few seconds: a sound heard some way off, walls or not.</summary>
    public void CryOut(float every)
    {
        if (Time.time < _cryAt) return;
        _cryAt = Time.time + every;
        Cry.Play(CenterTransform.position, 1f, 2f);
    }

    /// <summary>Whether no wall stands between it and that player.</summary>
    public bool Sees(PlayerAvatar p) => p != null && !Physics.Linecast(CenterTransform.position, p.transform.position + Vector3.up * 1.2f, VisionMask, QueryTriggerInteraction.Ignore);

    /// <summary>A player within range who has it on screen (looks at it), if any.</summary>
    public PlayerAvatar Watcher(float range)
    {
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !p.isDisabled && OnScreen.OnScreenPlayer.TryGetValue(p.photonView.ViewID, out var on) && on
                && Vector3.Distance(p.transform.position, transform.position) < range) return p;
        return null;
    }

    /// <summary>Takes a brain's state and target, printing the change a person would see.</summary>
    public void Show(object state, PlayerAvatar target)
    {
        TargetPlayerAvatar = target;
        CurrentState = target != null ? EnemyState.Chasing : EnemyState.Roaming;
        var now = state + (target != null ? " " + target.playerName : "");
        if (now != _said) Debug.Sink($"[game] {GetComponent<EnemyParent>().enemyName}: {now}");
        _said = now;
    }

    /// <summary>Each player the game knows is tracked on screen, not yet seen.</summary>
    public void PlayerAdded(int photonId)
    {
        if (OnScreen == null) return;
        OnScreen.OnScreenPlayer.TryAdd(photonId, false);
        OnScreen.CulledPlayer.TryAdd(photonId, true);
    }
}

/// <summary>A hurt zone: hurts each player inside it, once every cooldown.</summary>
public partial class HurtCollider
{
    private readonly Dictionary<PlayerAvatar, float> _hitAt = new();
    private void Update()
    {
        var box = GetComponent<Collider>();
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (p == null || p.isDisabled || !box.bounds.Contains(p.transform.position + Vector3.up * 0.5f)) continue;
            if (_hitAt.TryGetValue(p, out var at) && Time.time - at < playerDamageCooldown) continue;
            _hitAt[p] = Time.time;
            PlayerHurt(p);
        }
    }
}

/// <summary>A monster that chases its target, strikes when close, and gives up after a while; roaming, after a rest, it comes for whoever looks at it.</summary>
public class EnemyAnimal : MonoBehaviour
{
    public enum State { Spawn, Idle, Roam, Investigate, Chase, Attack, Leave, Despawn }
    public State currentState = State.Investigate;
    public PlayerAvatar playerTarget;
    private Enemy _e;
    private float _until;

    private void Start()
    {
        _e = GetComponent<Enemy>(); playerTarget = _e.TargetPlayerAvatar;
        _until = playerTarget != null ? Time.time + 12f : -99f;
        if (playerTarget == null) currentState = State.Roam;
    }

    private void Update()
    {
        if (currentState != State.Roam && (playerTarget == null || playerTarget.isDisabled || Time.time > _until))
        {
            currentState = State.Roam; playerTarget = null;
        }
        if (currentState == State.Roam && Time.time > _until + 10f && _e.Watcher(12f) is PlayerAvatar w)
        {
            playerTarget = w; currentState = State.Chase; _until = Time.time + 12f;
        }
        if (playerTarget != null)
        {
            _e.CryOut(2f);
            float d = Vector3.Distance(playerTarget.transform.position, transform.position);
            currentState = !_e.Sees(playerTarget) ? State.Investigate : d < (currentState == State.Attack ? 2.5f : 1.3f) ? State.Attack : State.Chase;
            if (currentState != State.Investigate) _e.WalkTo(playerTarget.transform.position, 1.5f);
        }
        _e.Breath.PlayLoop(playerTarget != null, 1f, 1f);
        _e.Hurt.gameObject.SetActive(currentState == State.Attack);
        _e.Show(currentState, playerTarget);
    }
}

/// <summary>The huntsman: blind, it goes where a player moves, aims there and shoots.</summary>
public partial class EnemyHunter
{
    private Enemy _e;
    private float _at;

    private void Start()
    {
        _e = GetComponent<Enemy>();
        hurtCollider = _e.Hurt; hurtCollider.playerDamage = 50;
        if (_e.TargetPlayerAvatar != null) { investigatePoint = _e.TargetPlayerAvatar.transform.position; currentState = State.Investigate; }
    }

    private void Update()
    {
        var loud = Loud();
        if (loud != null && currentState <= State.Investigate) { investigatePoint = loud.transform.position; currentState = State.Investigate; }
        if (currentState == State.Investigate)
        {
            _e.WalkTo(investigatePoint, 1.5f);
            if (Vector3.Distance(investigatePoint, transform.position) < 7f) { currentState = State.Aim; _at = Time.time + 1.5f; }
        }
        else if (currentState == State.Aim && Time.time > _at)
        {
            Debug.Sink($"[game] the huntsman shoots at {investigatePoint}");
            photonView.RPC("ShootRPC", RpcTarget.All, investigatePoint + Vector3.up);
            currentState = State.ShootEnd; _at = Time.time + 2f;
        }
        else if (currentState == State.ShootEnd && Time.time > _at) currentState = State.Idle;
        _e.Show(currentState, null);
    }

    /// <summary>A player walking upright within 14 m: the huntsman hears them.</summary>
    private PlayerAvatar Loud()
    {
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !p.isDisabled && p.isMoving && !p.isCrouching && !p.isCrawling
                && Vector3.Distance(p.transform.position, transform.position) < 14f) return p;
        return null;
    }
}

/// <summary>The roulette monster: comes to its target and spins its wheel on it; the colour it settles on is the outcome.</summary>
public partial class EnemySpinny
{
    private Enemy _e;
    private float _spinUntil;

    private void Start() { _e = GetComponent<Enemy>(); playerTarget = _e.TargetPlayerAvatar; currentState = State.Roam; }

    private void Wheel()
    {
        if (currentState == State.Roam && playerTarget != null)
        {
            _e.WalkTo(playerTarget.transform.position, 1.5f);
            if (Vector3.Distance(playerTarget.transform.position, transform.position) < 3f)
            {
                currentState = State.Roulette; effectDone = false;
                targetAngleDegrees = Random.Range(0f, 360f); _spinUntil = Time.time + 3f;
            }
        }
        else if (currentState == State.Roulette && !effectDone && Time.time > _spinUntil)
        {
            effectDone = true;
            Debug.Sink($"[game] the wheel settles on {GetCurrentColorbyAngle(targetAngleDegrees)} for {playerTarget.playerName}");
        }
        else if (currentState == State.Roulette && effectDone && Time.time > _spinUntil + 1f) { currentState = State.Leave; playerTarget = null; }
        _e.Show(currentState, playerTarget);
    }
}

/// <summary>The gnome: stands about; hard knocks (a slam into the floor) hurt it until it dies.</summary>
public class EnemyGnome : MonoBehaviour
{
    public enum State { Spawn, Idle, Stun, Despawn }
    public State currentState = State.Idle;
    private Enemy _e;
    private Vector3 _v;
    private float _deadAt;

    private void Start()
    {
        _e = GetComponent<Enemy>();
        gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        var body = Prefabs.Grabbable(gameObject, 1f, new Vector3(0.3f, 0.6f, 0.3f));
        _e.Rigidbody = gameObject.AddComponent<EnemyRigidbody>();
        _e.Rigidbody.rb = body.rb; _e.Rigidbody.physGrabObject = body;
        _e.HasHealth = true;
        _e.Health = gameObject.AddComponent<EnemyHealth>();
        _e.Health.health = _e.Health.healthCurrent = 30;
    }

    private void FixedUpdate()
    {
        var v = _e.Rigidbody.rb.velocity;
        float knock = (_v - v).magnitude;
        _v = v;
        if (_e.Health.dead || knock < 4f) return;
        int damage = Mathf.RoundToInt(knock * 2f);
        _e.Health.healthCurrent -= damage;
        Debug.Sink($"[game] the gnome takes {damage} damage ({Mathf.Max(0, _e.Health.healthCurrent)}/{_e.Health.health})");
        if (_e.Health.healthCurrent > 0) return;
        _e.Health.dead = true; currentState = State.Despawn; _deadAt = Time.time;
        Debug.Sink("[game] the gnome dies");
    }

    private void Update()
    {
        if (_e.Health.dead && Time.time - _deadAt > 2f) Destroy(gameObject);
        _e.Show(currentState, null);
    }
}
