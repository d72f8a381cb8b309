// Stand-in for the game's player: health (hurt, heal, their RPCs), death leaving a head, chat that is shown and spoken, spawning, the grabber that pulls what it holds toward its pull point.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerHealth
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (playerAvatar == null || playerAvatar.deadSet || godMode || invincibleTimer > 0f || damage <= 0) return;
        if (savingGrace && damage >= health && health > 5) damage = health - 1;
        health = Mathf.Max(0, health - damage);
        Debug.Sink($"[game] {playerAvatar.playerName} took {damage} damage ({health}/{maxHealth})");
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
        => photonView.RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex, false);
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info = default)
        => Hurt(damage, savingGrace, enemyIndex, hurtByHeal);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int healAmount, bool effect = true)
    {
        if (playerAvatar == null || playerAvatar.deadSet || healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
    public void HealOther(int healAmount, bool effect) => photonView.RPC("HealOtherRPC", RpcTarget.All, healAmount, effect);
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void HealOtherRPC(int healAmount, bool effect) => Heal(healAmount, effect);
    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurtByHeal) { health = healthNew; maxHealth = healthMax; }
}

public partial class PlayerAvatar
{
    public bool isTalking;
    private void Awake()
    {
        instanceCheck();
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        collider = GetComponentInChildren<Collider>();
        GameDirector.instance?.PlayerList.Add(this);
        playerName = PhotonNetwork.NickName;
    }
    private void instanceCheck() { if (instance == null || instance.destroyed) { instance = this; isLocal = true; } }
    private void Start() { deadTimer = deadTime; SoundsSetup(); StartCoroutine(LateStart()); }
    private void OnDestroy() { GameDirector.instance?.PlayerList.Remove(this); if (instance == this) instance = null; }

    public void SoundsSetup() { }
    public IEnumerator LateStart() { yield return null; spawned = true; }

    /// <summary>Places the avatar in the level and wakes it.</summary>
    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position; transform.rotation = rotation;
        clientPosition = clientPositionCurrent = position; clientRotation = rotation;
        if (rb != null) rb.velocity = Vector3.zero;
        spawned = true; isDisabled = false; deadSet = false;
        gameObject.SetActive(true);
        if (RoomVolumeCheck != null) RoomVolumeCheck.Check();
    }

    public void ChatMessageSend(string _message) => photonView.RPC("ChatMessageSendRPC", RpcTarget.All, _message);

    /// <summary>A chat line: shown on screen and spoken by the speaker's voice.</summary>
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string _message)
    {
        Debug.Sink($"[chat] {playerName}: {_message}");
        if (voiceChat != null && voiceChat.ttsVoice != null) voiceChat.ttsVoice.TTSSpeakNow(_message, false);
    }

    /// <summary>Dies: the body is disabled and the head is left where the player fell.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
    }
    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true; isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        Debug.Sink($"[game] {playerName} died");
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.5f;
            if (playerDeathHead.physGrabObject != null && playerDeathHead.physGrabObject.rb != null) playerDeathHead.physGrabObject.rb.velocity = Vector3.zero;
            playerDeathHead.triggered = true;
        }
        transform.position = AssetManager.instance != null ? AssetManager.instance.physDisabledPosition : transform.position;
        if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
    }

    /// <summary>Brought back by its head, at the head's place.</summary>
    public void Revive(Vector3 at)
    {
        deadSet = false; isDisabled = false;
        if (rb != null) rb.isKinematic = false;
        transform.position = at;
        if (playerHealth != null) playerHealth.health = Mathf.Max(1, Mathf.Min(playerHealth.maxHealth, 25));
        if (playerDeathHead != null) { playerDeathHead.triggered = false; playerDeathHead.inTruck = playerDeathHead.inExtractionPoint = false; playerDeathHead.transform.position = AssetManager.instance.physDisabledPosition; }
        Debug.Sink($"[game] {playerName} was revived");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalHealCheck()
    {
        if (finalHeal || isDisabled || !isLocal) return;
        if (RoundDirector.instance == null || !RoundDirector.instance.allExtractionPointsCompleted || RoomVolumeCheck == null || !RoomVolumeCheck.inTruck) return;
        photonView.RPC("FinalHealRPC", RpcTarget.All);
    }
    [PunRPC]
    public void FinalHealRPC() { if (finalHeal) return; finalHeal = true; if (isLocal) playerHealth?.Heal(50, true); Debug.Sink($"[game] {playerName} is healed by the truck"); }
}

public partial class PhysGrabber
{
    private Vector3 _grabLocal;

    /// <summary>Holds the object: from now on it is pulled toward the pull point.</summary>
    public void Hold(PhysGrabObject o, Vector3 point)
    {
        grabbed = true; grabbedPhysGrabObject = o; grabbedObject = o.gameObject; grabbedObjectTransform = o.transform;
        // The grab point follows the object without being its child, so it outlives the object.
        _grabLocal = o.transform.InverseTransformPoint(point);
        if (physGrabPoint != null) physGrabPoint.position = point;
        if (!o.playerGrabbing.Contains(this)) o.playerGrabbing.Add(this);
    }
    public void Let()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false; grabbedPhysGrabObject = null; grabbedObject = null; grabbedObjectTransform = null;
    }
    /// <summary>
    /// Both RPCs do nothing in this stub, so no grab beam appears or vanishes on any client; in the
    /// game they switch the visible grab beam on and off.
    /// </summary>
    [PunRPC] public void PhysGrabBeamActivateRPC() { }
    [PunRPC] public void PhysGrabBeamDeactivateRPC() { }

    private void Update() { if (grabbed && grabbedPhysGrabObject != null && physGrabPoint != null) physGrabPoint.position = grabbedPhysGrabObject.transform.TransformPoint(_grabLocal); }

    private void FixedUpdate()
    {
        var o = grabbedPhysGrabObject;
        if (!grabbed || o == null || o.dead || o.rb == null) { if (grabbed && (o != null ? o.dead : grabbedObject == null)) Let(); return; }
        var target = physGrabPointPuller != null ? physGrabPointPuller.position : physGrabPointPullerPosition;
        var hold = o.transform.TransformPoint(_grabLocal);
        if (physGrabPoint != null) physGrabPoint.position = hold;
        // A damped spring toward the pull point that carries the object's weight; heavy things follow slower.
        var pull = ((target - hold) * 40f - o.rb.velocity * 12f) * Mathf.Min(1f, 4f / o.rb.mass);
        o.rb.AddForce(Vector3.ClampMagnitude(pull, 40f) - Physics.gravity, ForceMode.Acceleration);
    }
}

public partial class TTSVoice
{
    /// <summary>Speaks a line: one printed line with the voice's pitch.</summary>
    public void TTSSpeakNow(string text, bool crouch)
    {
        // No speech is made from the text in this stub. The AudioSource only replays whatever clip
        // it already holds, which is silence if it has none, and the line goes to the log. The
        // game's TTSVoice turns the text itself into spoken audio.
        var src = GetComponent<AudioSource>();
        if (src != null) src.Play();
        Debug.Sink($"[voice] {(playerAvatar != null ? playerAvatar.playerName : name)} (pitch {(src != null ? src.pitch : 1f):0.00}): {text}");
    }
}

public partial class Enemy
{
    public Vector3? investigating;
    public void Investigate(Vector3 at) => investigating = at;
}
