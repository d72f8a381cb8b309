// Stand-in for the game's per-frame methods that src patches (Awake, Start, Update, LateUpdate, OnDestroy and the like), doing the game's plain part.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar
{
    /// <summary>A remote avatar (not this client's) moves toward its clientPosition, as the game does.</summary>
    private void Update()
    {
        FinalHealCheck();
        if (isLocal || isDisabled || photonView == null || photonView.IsMine) return;
        transform.position = Vector3.Lerp(transform.position, clientPosition, Mathf.Min(1f, 20f * Time.deltaTime));
        if ((transform.position - clientPosition).magnitude > 5f) transform.position = clientPosition;
        transform.rotation = clientRotation;
        clientPositionCurrent = transform.position;
    }
}

public partial class PlayerLocalCamera
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (playerAvatar != null && playerAvatar.isLocal) transform.position = playerAvatar.transform.position + Vector3.up * 1.5f; }
}

public partial class PlayerVisionTarget
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (VisionTransform != null) VisionTransform.localPosition = Vector3.Lerp(VisionTransform.localPosition, TargetPosition == Vector3.zero ? StandPosition : TargetPosition, 0.5f); }
}

public partial class PlayerAvatarCollision
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class PlayerVoiceChat
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { if (RunManager.instance != null && !RunManager.instance.voiceChats.Contains(this)) RunManager.instance.voiceChats.Add(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (TTSprefab == null || ttsVoice != null) return;
        var tts = Object.Instantiate(TTSprefab, transform);
        ttsVoice = tts.GetComponent<TTSVoice>(); ttsVoice.playerAvatar = playerAvatar;
        ttsAudioSource = tts.GetComponent<AudioSource>();
        TTSinstantiated = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (playerAvatar != null) transform.position = playerAvatar.transform.position + Vector3.up * 1.5f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { isTalking = ttsAudioSource != null && ttsAudioSource.isPlaying; if (ttsAudioSource != null) ttsAudioSource.pitch = 1f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { RunManager.instance?.voiceChats.Remove(this); }
}

public partial class GumballValuable
{
    private void Update() { if (SemiFunc.PerSecond(2f, this)) CheckForLeftPlayers(); }
    /// <summary>Reads its per-player lists by each player's index, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForLeftPlayers()
    {
        var players = SemiFunc.PlayerGetList();
        for (int i = 0; i < players.Count; i++)
        {
            var seen = playerInSight[i] || previouslySeenList[i];
            hypnosisLines[i].SetActive(seen && players[i] != null && !players[i].isDisabled);
        }
    }
}

public partial class MenuPageLobby
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public partial class EnemySpinny
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => Wheel();
}

public partial class Sound
{
    public float Volume = 1f;
    /// <summary>Plays the sound at a position; returns the source that plays it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        var go = new GameObject("Sound");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.volume = Volume * volumeMultiplier; src.maxDistance = 15f * falloffMultiplier;
        src.Play();
        Object.Destroy(go, 1f);
        return src;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f)
    {
        if (Source == null) return;
        if (playing && !Source.isPlaying) Source.Play();
        if (!playing) Source.Stop();
    }
}
