using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Windows.Speech;

namespace RepoBots
{
    // Lets the player give bots voice commands. Windows' speech recognizer listens, and the words
    // are sent to the master client as a Photon event.
    internal class BotListen : MonoBehaviour
    {
        // Everyone's speech to the master client.
        public const byte VoiceEvent = 148;

        /// <summary>
        /// Created on first use in Update and disposed in OnDestroy; Update restarts it whenever
        /// its status reads Stopped.
        /// </summary>
        private DictationRecognizer _rec;
        private bool _broken; // recognizer needs something Windows won't give us; don't loop
        private int _fails;   // consecutive failures before genuinely giving up
        /// <summary>
        /// Time before which Update does nothing; every pass that reaches the recognizer pushes it
        /// one second ahead, and failures push it further.
        /// </summary>
        private float _restartAt;
        private bool _subscribed;
        /// <summary>
        /// Set by a hypothesis that arrives while the game mic is live, and cleared by the result
        /// that follows, so each utterance is judged on its own.
        /// </summary>
        private bool _uttOk;
        /// <summary>
        /// Starts far in the past so nothing counts as spoken through an open mic until MicOpen has
        /// actually returned true.
        /// </summary>
        private float _micOpenAt = -99f;
        private string _shown;
        private float _shownUntil;
        private GUIStyle _style;
        private bool _micChecked;
        private float _hypLogAt = -99f;

        // What the game's own voice chat sends the speakers, recently. Whatever mic the recognizer
        // picks up can hear that too, and parts of it read back as commands.
        private static readonly List<KeyValuePair<string, float>> Recent = new List<KeyValuePair<string, float>>();

        // What a bot's name sounds like when the recognizer gets it wrong.
        private static readonly Dictionary<string, string> Misheard = new Dictionary<string, string>
        {
            ["Cog"] = "cogg|cogs|kog|kogg|cogue",
            ["Pip"] = "pipp|pep|pips|pippa",
            ["Tater"] = "tator|tayter|tatar|tatter|tatum",
            ["Dingus"] = "dinghus|dingis|dingess|dangus|dinkus|dingos",
            ["Rusty"] = "rusti|rustie|rustee",
            ["Gizmo"] = "gismo|gizmoe|gizmos",
            ["Noodle"] = "noodles|nudle|newdle",
            ["Widget"] = "widgit|wigit|widgets|wiget",
            ["Sprocket"] = "sprockett|sprockets|spocket|procket",
            ["Bolt"] = "bolts|boult|volt",
        };

        /// <summary>
        /// Keeps the last 20 lines, oldest dropped first, in the same canonical form IsEcho
        /// compares against, so spelling and case differences don't hide an echo.
        /// </summary>
        public static void OthersSaid(string text)
        {
            Recent.Add(new KeyValuePair<string, float>(BotChat.Canonical(BotChat.Normalize(text)), Time.time));
            if (Recent.Count > 20) Recent.RemoveAt(0);
        }

        // Whether my game mic is actually live right now.
        private static bool MicOpen()
        {
            // Any one of mute, push-to-talk without the key held, or a disabled avatar mic means
            // the player isn't talking into the game.
            if (DataDirector.instance != null && DataDirector.instance.toggleMute) return false;
            if (AudioManager.instance != null && AudioManager.instance.pushToTalk &&
                !SemiFunc.InputHold(InputKey.VoiceChat)) return false;
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (me != null && me.voiceChat != null && !me.voiceChat.microphoneEnabled) return false;
            return true;
        }

        private static bool Wanted()
        {
            // Listening needs voice commands switched on, at least one bot, a running level and a
            // local avatar; anything else stops the recognizer.
            if (!Plugin.VoiceCommands.Value || BotRegistry.Bots.Count == 0) return false;
            GameDirector gd = GameDirector.instance;
            return gd != null && gd.currentState == GameDirector.gameState.Main && SemiFunc.PlayerAvatarLocal() != null;
        }

        private void Update()
        {
            // Subscribed once, from the first frame that has a networking client, so the handler
            // is never added twice.
            if (!_subscribed && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
            }

            bool want = !_broken && Wanted();
            // Refreshed on every frame where the mic is live, so the recognizer's callbacks can
            // tell whether speech came through an open game mic.
            if (want && MicOpen()) _micOpenAt = Time.time;
            if (!want)
            {
                // Release Windows' mic rather than holding it open for the whole run.
                if (_rec != null && _rec.Status == SpeechSystemStatus.Running) _rec.Stop();
                return;
            }
            if (Time.time < _restartAt) return;

            try
            {
                if (_rec == null) Create();
                CheckMic();
                if (_rec != null && _rec.Status == SpeechSystemStatus.Stopped)
                {
                    _rec.Start();
                    Plugin.Log.LogInfo("Voice commands: listening");
                }
            }
            catch (Exception e) { Fail("couldn't start speech recognition: " + e.Message); }
            // Even a successful pass waits a second before checking again, so Start is never
            // retried every frame; a failure's longer wait stands.
            _restartAt = Mathf.Max(_restartAt, Time.time + 1f);
        }

        private void Create()
        {
            // Low confidence lets more results through; rejected ones are still dropped in
            // OnResult.
            _rec = new DictationRecognizer(ConfidenceLevel.Low, DictationTopicConstraint.Dictation);
            // Long timeouts keep the session open through quiet stretches; when it does end,
            // DictationComplete schedules a restart.
            _rec.InitialSilenceTimeoutSeconds = 60;
            _rec.AutoSilenceTimeoutSeconds = 60;

            _rec.DictationHypothesis += text =>
            {
                // A hypothesis only counts as game speech if the mic was live within the last 0.3
                // seconds.
                if (Time.time - _micOpenAt < 0.3f) _uttOk = true;
                if (Time.time - _hypLogAt > 60f) // once a minute at most
                {
                    _hypLogAt = Time.time;
                    Plugin.Log.LogInfo("Voice commands: hearing speech (\"" + text + "\")" +
                        (_uttOk ? "" : " but the game mic is closed (mute / push to talk)"));
                }
            };
            _rec.DictationResult += OnResult;
            _rec.DictationComplete += cause =>
            {
                // These are the ordinary ways a session ends; only an unusual cause gets logged,
                // but every cause leads to a restart 0.3 seconds later.
                if (cause != DictationCompletionCause.Complete && cause != DictationCompletionCause.TimeoutExceeded
                    && cause != DictationCompletionCause.PauseLimitExceeded && cause != DictationCompletionCause.Canceled)
                    Plugin.Log.LogInfo("Voice commands: recognizer stopped (" + cause + ")");
                _restartAt = Time.time + 0.3f;
            };
            _rec.DictationError += (error, hresult) =>
            {
                // This HRESULT, or an error mentioning privacy, is treated as a permanent block:
                // it doesn't count toward the failure limit and marks the component broken at
                // once.
                if (hresult == unchecked((int)0x80045509) || error.IndexOf("rivacy", StringComparison.Ordinal) >= 0)
                {
                    _broken = true; // retrying won't turn this on for the player
                    Plugin.Log.LogWarning("Voice commands: Windows online speech recognition is off. Turn it on in " +
                        "Settings > Privacy & security > Speech.");
                    Show("Voice commands need Windows online speech recognition: Settings > Privacy & security > Speech", 15f);
                    return;
                }
                Fail(error + " (0x" + unchecked((uint)hresult).ToString("X8") + ")");
            };
        }

        // Windows' speech recognizer captures the *default input device*. That isn't always the one
        // the user picked in the game - if it's not, everything they say is silence. This compares
        // the two and says so plainly, because neither side produces an error on its own.
        private void CheckMic()
        {
            // BotMicCheck may need several frames to finish; Update calls this every pass until
            // the result is done, and the check then runs only once.
            if (_micChecked) return;
            BotMicCheck.Start();
            if (!BotMicCheck.Done) return;
            _micChecked = true;

            string windows = BotMicCheck.Result;               // null = Windows has none of its own
            string game = SessionManager.instance != null ? SessionManager.instance.micDeviceCurrent : null;

            Plugin.Log.LogInfo("Voice commands: Windows default mic is '" + (windows ?? "?") +
                "', game mic is '" + (string.IsNullOrEmpty(game) ? "default" : game) + "'");
            if (windows == null) return;

            // A named game mic is compared by name; if the game uses the default device, a warning
            // is given only when the Windows default looks virtual.
            bool differ = !string.IsNullOrEmpty(game) && !BotMicCheck.SameMic(game, windows);
            bool virtualDefault = string.IsNullOrEmpty(game) && BotMicCheck.LooksVirtual(windows);
            if (!differ && !virtualDefault) return;

            string msg = "Voice commands listen to the Windows default mic (" + windows + ")" +
                (differ ? ", not your game mic (" + game + ")" : "") +
                ". Set your real mic as default in Windows Settings > System > Sound > Input.";
            Plugin.Log.LogWarning("Voice commands: " + msg);
            Show(msg, 15f);
        }

        private void Fail(string why)
        {
            // Five failures in a row, each at least ten seconds apart, make the component give up
            // until it is recreated; a successful result resets the count.
            _fails++;
            Plugin.Log.LogWarning("Voice commands: " + why);
            _restartAt = Time.time + 10f; // give Windows's speech engine time to recover
            if (_fails >= 5)
            {
                _broken = true;
                Plugin.Log.LogWarning("Voice commands: giving up for this session");
                Show("Voice commands aren't working: " + why, 12f);
            }
        }

        private void OnResult(string text, ConfidenceLevel confidence)
        {
            // The mic also counts as open if it was live within the last 1.5 seconds, which covers
            // results that finish after push-to-talk is released.
            bool uttOk = _uttOk || Time.time - _micOpenAt < 1.5f;
            _uttOk = false;
            // Wanted is checked again because a level can end while the recognizer is still
            // producing the last result.
            if (!uttOk || confidence == ConfidenceLevel.Rejected || string.IsNullOrWhiteSpace(text) || !Wanted())
            {
                Plugin.Log.LogInfo("Voice commands: dropped \"" + text + "\" (" +
                    (!uttOk ? "game mic was closed" : confidence == ConfidenceLevel.Rejected ? "too unsure" : "not in a level") + ")");
                return;
            }
            _fails = 0;
            Heard(text.Trim());
        }

        // Misheard bot names are put right, speaker echo is dropped, and the rest goes to the master client.
        internal void Heard(string text)
        {
            // Names are corrected before the echo test, so both this text and the recorded speech
            // are compared in the same form.
            text = FixNames(text);

            if (IsEcho(text))
            {
                Plugin.Log.LogInfo("Voice commands: ignored \"" + text + "\" (someone else's voice through the speakers)");
                return;
            }
            Plugin.Log.LogInfo("Voice commands: heard \"" + text + "\"");
            if (Plugin.VoiceShowText.Value) Show("\"" + text + "\"", 3.5f);

            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (me == null) return;
            // The master client acts directly; every other client sends its text to the master
            // reliably as VoiceEvent.
            if (PhotonNetwork.IsMasterClient) BotChat.HeardVoice(me, text);
            else PhotonNetwork.RaiseEvent(VoiceEvent, new object[] { text },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // Master client only. Accepts from the player whose client sent it - nobody else's.
        private static void OnEvent(EventData ev)
        {
            // Other clients ignore the event, so only the master ever passes speech on to bots.
            if (ev.Code != VoiceEvent || !PhotonNetwork.IsMasterClient) return;
            if (!(ev.CustomData is object[] d) || d.Length < 1 || !(d[0] is string text)) return;
            // Over-long text is dropped unread, which limits what a single sender can push into
            // the command handling.
            if (text.Length > 200) return;

            foreach (PlayerAvatar a in SemiFunc.PlayerGetList())
            {
                // The speaker is whoever owns the sending client's avatar, never a bot, so a
                // client can only speak for its own avatar.
                if (a != null && a.photonView != null && a.photonView.Owner != null &&
                    a.photonView.Owner.ActorNumber == ev.Sender && !BotRegistry.IsBot(a))
                {
                    BotChat.HeardVoice(a, text);
                    return;
                }
            }
        }

        // True if these words are substantially what someone else just said. The test is "most of
        // them", not "all of them" - a microphone rarely returns a clean transcript of the thing playing.
        private static bool IsEcho(string text)
        {
            string[] heard = BotChat.Canonical(BotChat.Normalize(text)).Split(' ');
            // Splitting an empty string gives one empty word, and that case counts as no words at
            // all.
            if (heard.Length == 0 || heard[0].Length == 0) return false;
            foreach (KeyValuePair<string, float> r in Recent)
            {
                // Recent speech stays eligible for 4 seconds plus 0.08 seconds per character; 50
                // characters gives 8 seconds.
                if (Time.time - r.Value > 4f + r.Key.Length * 0.08f) continue;
                HashSet<string> said = new HashSet<string>(r.Key.Split(' '));
                int hit = 0;
                foreach (string w in heard) if (said.Contains(w)) hit++;
                // At least 60% of the heard words, rounded up, must match, and never fewer than
                // one; for 4 words, ceil(2.4) = 3 hits.
                if (hit >= Mathf.Max(1, Mathf.CeilToInt(heard.Length * 0.6f))) return true;
            }
            return false;
        }

        private static string FixNames(string text)
        {
            foreach (BotInfo b in BotRegistry.Bots.Values)
            {
                if (b == null || b.Name == null) continue;
                if (!Misheard.TryGetValue(b.Name, out string mis)) continue;
                // Word boundaries stop a variant from matching inside a longer word. Only names
                // listed in Misheard for bots in the registry are corrected.
                text = Regex.Replace(text, @"\b(" + mis + @")\b", b.Name, RegexOptions.IgnoreCase);
            }
            return text;
        }

        private void Show(string text, float seconds)
        {
            _shown = text;
            _shownUntil = Time.time + seconds;
        }

        private void OnGUI()
        {
            if (_shown == null || Time.time > _shownUntil) return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, wordWrap = true };
            }
            // The text stays fully opaque until the last 0.6 seconds and then fades to nothing.
            float fade = Mathf.Clamp01((_shownUntil - Time.time) / 0.6f);
            Rect r = new Rect(Screen.width * 0.2f, Screen.height * 0.78f, Screen.width * 0.6f, 50f);
            GUI.color = new Color(0f, 0f, 0f, 0.7f * fade);
            // A dark copy drawn 1.5 pixels down and to the right acts as a drop shadow for the
            // text.
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), _shown, _style);
            GUI.color = new Color(1f, 1f, 1f, 0.9f * fade);
            GUI.Label(r, _shown, _style);
            GUI.color = Color.white;
        }

        private void OnDestroy()
        {
            if (_rec != null)
            {
                if (_rec.Status == SpeechSystemStatus.Running) _rec.Stop();
                _rec.Dispose();
            }
        }
    }
}
