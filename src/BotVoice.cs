using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

// A bot has no microphone, so its voice chat is built only from the parts that deliver
// TTS: the TTS prefab, plus patches that switch off the methods the game calls on it
// that touch a microphone. Every patch checks the set of fake voices first.
internal static class BotVoice
{
    private static readonly Dictionary<PlayerVoiceChat, BotInfo> Fakes = new();
    /// <summary>
    /// Shared buffer for GetSpectrumData; 1024 is a power of two as Unity requires, and reuse
    /// avoids an allocation per bot per frame.
    /// </summary>
    private static readonly float[] Spectrum = new float[1024];

    public static bool IsFake(PlayerVoiceChat v)
        => v != null && Fakes.ContainsKey(v);

    public static void Ensure(BotInfo info)
    {
        var avatar = info.Avatar;
        // Voice chat only exists in multiplayer outside menus, and an avatar that already has a
        // voice is left alone.
        if (avatar == null || !SemiFunc.IsMultiplayer() || SemiFunc.MenuLevel()) return;
        if (avatar.voiceChatFetched && avatar.voiceChat != null) return;

        var src = PlayerVoiceChat.instance;
        if (src == null && RunManager.instance != null)
        {
            foreach (var chat in RunManager.instance.voiceChats)
            {
                // Falls back to any real player's voice chat as the source of the prefab and
                // mixers; the last one found is used.
                if (chat != null && !IsFake(chat)) src = chat;
            }
        }
        if (src == null || src.TTSprefab == null) return;

        var go = new GameObject("RepoBots voice " + info.Name);
        // Kept inactive until the fields are filled in, so nothing runs on a
        // half-built component.
        go.SetActive(false);
        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.outputAudioMixerGroup = src.mixerMicrophoneSound;

        var v = go.AddComponent<PlayerVoiceChat>();
        // Registered before the component's fields are set so the Awake and Start patches already
        // see it as fake when the object is activated.
        Fakes[v] = info;
        v.TTSprefab = src.TTSprefab;
        v.mixerMicrophoneSound = src.mixerMicrophoneSound;
        v.mixerMicrophoneSoundDistorted = src.mixerMicrophoneSoundDistorted;
        v.mixerMicrophoneSpectate = src.mixerMicrophoneSpectate;
        v.mixerTTSSound = src.mixerTTSSound;
        v.mixerTTSSpectate = src.mixerTTSSpectate;
        v.audioSource = audio;
        v.playerAvatar = avatar;

        GameObject ttsGo = Object.Instantiate(src.TTSprefab, go.transform);
        ttsGo.transform.localPosition = Vector3.zero;
        ttsGo.transform.localRotation = Quaternion.identity;
        v.ttsVoice = ttsGo.GetComponent<TTSVoice>();
        v.ttsAudioSource = v.ttsVoice != null ? v.ttsVoice.GetComponent<AudioSource>() : null;
        if (v.ttsVoice == null || v.ttsAudioSource == null)
        {
            // Unregistered first so the OnDestroy patch lets the game's own cleanup run on this
            // object.
            Fakes.Remove(v);
            Object.Destroy(go);
            Plugin.Log.LogWarning("Couldn't build a bot voice (TTS prefab changed?)");
            return;
        }
        v.lowPassLogicTTS = v.ttsAudioSource.GetComponent<AudioLowPassLogic>();
        if (v.lowPassLogicTTS != null) v.lowPassLogicTTS.Fetch = true;
        v.ttsVoice.playerAvatar = avatar;
        v.ttsAudioSource.outputAudioMixerGroup = src.mixerTTSSound;
        v.TTSinstantiated = true;
        v.inLobbyMixer = false;
        v.inLobbyMixerTTS = false;

        // 1.5 units up puts the voice about head height above the avatar's feet.
        go.transform.position = avatar.transform.position + Vector3.up * 1.5f;
        go.SetActive(true);
        // Marked fetched so the game does not search for and replace this voice chat with a real
        // player's.
        avatar.voiceChat = v;
        avatar.voiceChatFetched = true;
        Plugin.Log.LogInfo(info.Name + " has a voice");
    }

    // A bot's player can leave like any other, which takes its voice chat with it.
    public static void Prune()
    {
        List<PlayerVoiceChat> gone = null;
        foreach (var kv in Fakes)
        {
            // Unity's overloaded null check catches a destroyed component as well as one whose
            // avatar has gone.
            if (kv.Key == null || kv.Value.Avatar == null)
            {
                (gone ??= new List<PlayerVoiceChat>()).Add(kv.Key);
            }
        }
        if (gone == null) return;
        foreach (var v in gone)
        {
            if (v != null) Object.Destroy(v.gameObject);
            // Removal happens after Destroy, so the fake entry is still present if OnDestroy runs
            // during the same call.
            Fakes.Remove(v);
        }
    }

    // The game's own loudness logic only runs for a microphone, so the clip loudness —
    // which is what the head, the mouth and AudioLowPassLogic all read — is measured
    // from the TTS channel instead.
    public static void Tick(PlayerVoiceChat v)
    {
        var avatar = v.playerAvatar;
        if (avatar == null) return;
        float dt = Time.deltaTime;

        v.OverridePitchLogic();
        v.OverrideVolumeStutterLogic();

        float loudness = 0f;
        if (v.ttsVoice != null && v.ttsAudioSource != null && v.ttsAudioSource.isPlaying)
        {
            v.ttsAudioSource.GetSpectrumData(Spectrum, 0, FFTWindow.Blackman);
            float max = 0f;
            foreach (float s in Spectrum) if (s > max) max = s;
            // The peak spectrum bin doubled; for example a peak of 0.03 gives 0.06, above every
            // threshold below.
            loudness = max * 2f;
        }
        v.clipLoudnessTTS = loudness;
        v.clipLoudnessNoTTS = 0f;
        v.clipLoudness = loudness + v.overrideAddToClipLoudness;
        // The crawl count is a streak, one step up on every loud frame and reset on every
        // quiet one.
        v.clipLoudnessCrawlingCounter = v.clipLoudness > 0.05f ? v.clipLoudnessCrawlingCounter + 1 : 0;

        if (v.clipLoudness > 0.005f)
        {
            if (!v.isTalking) v.isTalkingStartTime = Time.time;
            v.isTalking = true;
            // Talking lasts half a second past the last loud frame, so short pauses between words
            // don't toggle it.
            v.isTalkingTimer = 0.5f;
        }
        else if (v.isTalkingTimer > 0f)
        {
            v.isTalkingTimer -= dt;
            if (v.isTalkingTimer <= 0f) v.isTalking = false;
        }
        // Enemies investigate what they hear, so a talking bot reports where it is, with
        // the threshold depending on whether it crawls, crouches or stands.
        if (SemiFunc.IsMasterClient() && !avatar.isDisabled)
        {
            // Crawling needs more than 10 loud frames in a row; crouching needs 0.05 and standing
            // only 0.025.
            var crawlLoud = avatar.isCrawling && v.clipLoudnessCrawlingCounter > 10;
            var crouchLoud = !avatar.isCrawling && avatar.isCrouching && v.clipLoudness > 0.05f;
            var standLoud = !avatar.isCrawling && !avatar.isCrouching && v.clipLoudness > 0.025f;
            // The one-second timer limits investigate calls to at most one per second per bot.
            if ((crawlLoud || crouchLoud || standLoud) && v.investigateTimer <= 0f && EnemyDirector.instance != null)
            {
                v.investigateTimer = 1f;
                // The 5 is passed straight to the game's SetInvestigate along with the bot's
                // vision position.
                EnemyDirector.instance.SetInvestigate(avatar.PlayerVisionTarget.VisionTransform.position, 5f, false);
            }
        }
        if (v.investigateTimer >= 0f) v.investigateTimer -= dt;

        // Lobby or spectate audio is heard flat rather than from a position in the world.
        if (v.SpatialDisableTimer > 0f || v.inLobbyMixer)
        {
            v.audioSource.spatialBlend = 0f;
            v.SpatialDisableTimer -= dt;
        }
        else
        {
            v.audioSource.spatialBlend = 1f;
        }
        if (v.lowPassLogicTTS != null)
        {
            // Crouching speaks at 80% volume.
            v.lowPassLogicTTS.Volume = (avatar.isCrouching ? 0.8f : 1f) * v.overrideVolumeStutterCurrent;
        }
        if (v.overrideMuteTimer > 0f)
        {
            v.overrideMuteTimer -= dt;
            v.clipLoudness = 0f;
            v.isTalking = false;
            if (v.lowPassLogicTTS != null) v.lowPassLogicTTS.Volume = 0f;
        }
        if (avatar.isDisabled && avatar.playerDeathHead != null && avatar.playerDeathHead.physGrabObject != null)
        {
            // A dead bot's voice follows its severed head.
            v.transform.position = avatar.playerDeathHead.physGrabObject.centerPoint;
        }
        if (v.overridePositionTimer > 0f)
        {
            v.overridePositionTimer -= dt;
            if (avatar.isDisabled) v.transform.position = v.overridePosition;
        }
        if (v.overrideNoTalkAnimationTimer > 0f) v.overrideNoTalkAnimationTimer -= dt;
    }

    // Each bot's Steam id picks how deep its voice is, applied on top of the pitch the
    // game set for the TTS channel.
    public static void Pitch(PlayerVoiceChat v)
    {
        if (Fakes.TryGetValue(v, out var info) && v.ttsAudioSource != null)
        {
            // Multiplies after the game's own LateUpdate has set the pitch, so both effects stack
            // each frame.
            v.ttsAudioSource.pitch *= BotPersona.VoicePitch(info.SteamId);
        }
    }
}

[HarmonyPatch(typeof(PlayerVoiceChat), "Awake")]
internal static class VoiceAwakePatch
{
    /// <summary>
    /// Awake and Start would look for a microphone and network view the fake object lacks; its
    /// fields are set in Ensure instead.
    /// </summary>
    static bool Prefix(PlayerVoiceChat __instance) => !BotVoice.IsFake(__instance);
}

[HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
internal static class VoiceStartPatch
{
    static bool Prefix(PlayerVoiceChat __instance) => !BotVoice.IsFake(__instance);
}

[HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
internal static class VoiceUpdatePatch
{
    static bool Prefix(PlayerVoiceChat __instance)
    {
        if (!BotVoice.IsFake(__instance)) return true;
        // The game's Update is replaced entirely by Tick for fake voices.
        BotVoice.Tick(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(PlayerVoiceChat), "LateUpdate")]
internal static class VoiceLateUpdatePatch
{
    static void Postfix(PlayerVoiceChat __instance)
    {
        if (BotVoice.IsFake(__instance)) BotVoice.Pitch(__instance);
    }
}

[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.ToggleMixer))]
internal static class VoiceToggleMixerPatch
{
    static bool Prefix(PlayerVoiceChat __instance, bool _lobby, bool _distorted)
    {
        if (!BotVoice.IsFake(__instance)) return true;
        // Routes to the same mixers the game uses, without touching microphone objects.
        __instance.inLobbyMixer = _lobby;
        if (__instance.audioSource != null)
        {
            __instance.audioSource.outputAudioMixerGroup = _lobby
                ? __instance.mixerMicrophoneSpectate
                : (_distorted ? __instance.mixerMicrophoneSoundDistorted : __instance.mixerMicrophoneSound);
        }
        if (!_lobby && __instance.ttsAudioSource != null)
        {
            __instance.ttsAudioSource.outputAudioMixerGroup = __instance.mixerTTSSound;
        }
        return false;
    }
}

// These methods are called on anyone's voice chat and expect a microphone,
// which a fake component doesn't have.
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.OverrideHearSelf))]
internal static class VoiceHearSelfPatch
{
    static bool Prefix(PlayerVoiceChat __instance) => !BotVoice.IsFake(__instance);
}

[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.SetDebug))]
internal static class VoiceSetDebugPatch
{
    static bool Prefix(PlayerVoiceChat __instance) => !BotVoice.IsFake(__instance);
}

[HarmonyPatch(typeof(PlayerVoiceChat), "OnDestroy")]
internal static class VoiceDestroyPatch
{
    /// <summary>
    /// Skipped only while the voice is registered; Prune and a failed Ensure unregister before or
    /// around Destroy.
    /// </summary>
    static bool Prefix(PlayerVoiceChat __instance) => !BotVoice.IsFake(__instance);
}
