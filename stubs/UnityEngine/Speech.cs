// Stand-in for UnityEngine.Windows.Speech's DictationRecognizer: no speech engine here; a phrase said into the stand-in mic (Say) reaches each running recognizer as a hypothesis, then a result.
using System;
using System.Collections.Generic;

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel { High, Medium, Low, Rejected }
    public enum DictationTopicConstraint { WebSearch, Form, Dictation }
    public enum SpeechSystemStatus { Stopped, Running, Failed }
    public enum DictationCompletionCause { Complete, AudioQualityFailure, Canceled, TimeoutExceeded, PauseLimitExceeded, NetworkFailure, MicrophoneUnavailable, UnknownError }

    public sealed class DictationRecognizer : IDisposable
    {
        public delegate void DictationHypothesisDelegate(string text);
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        public delegate void DictationCompletedDelegate(DictationCompletionCause cause);
        public delegate void DictationErrorHandler(string error, int hresult);
        public event DictationHypothesisDelegate DictationHypothesis;
        public event DictationResultDelegate DictationResult;
        public event DictationCompletedDelegate DictationComplete;
        public event DictationErrorHandler DictationError;

        private static readonly List<DictationRecognizer> Live = new();
        /// <summary>While set, every Start fails with this error (the system's speech service refusing).</summary>
        public static (string error, int hresult)? StartError;
        static DictationRecognizer() => Engine.EndOfFrame += Tick;
        /// <summary>
        /// This value is stored but never read. Only the auto silence timeout ends a session in
        /// this stub, while Unity's recognizer also stops when nothing is heard within the initial
        /// timeout.
        /// </summary>
        public float InitialSilenceTimeoutSeconds { get; set; } = 5;
        public float AutoSilenceTimeoutSeconds { get; set; } = 20;
        public SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Stopped;
        private float _heardAt;

        /// <summary>
        /// Both arguments are ignored, so every result comes at Medium confidence whatever minimum
        /// or topic is asked for.
        /// </summary>
        public DictationRecognizer(ConfidenceLevel minimum, DictationTopicConstraint topic) { }
        public void Start()
        {
            if (StartError is { } e) { Status = SpeechSystemStatus.Stopped; DictationError?.Invoke(e.error, e.hresult); return; }
            Status = SpeechSystemStatus.Running; _heardAt = Time.time; Live.Add(this);
        }
        public void Stop() { if (Status != SpeechSystemStatus.Running) return; End(DictationCompletionCause.Canceled); }
        public void Dispose() { Status = SpeechSystemStatus.Stopped; Live.Remove(this); }
        private void End(DictationCompletionCause cause) { Status = SpeechSystemStatus.Stopped; Live.Remove(this); DictationComplete?.Invoke(cause); }

        /// <summary>The person says a phrase into the system's microphone.</summary>
        public static void Say(string phrase)
        {
            foreach (var r in Live.ToArray())
            {
                if (r.Status != SpeechSystemStatus.Running) continue;
                r._heardAt = Time.time;
                var words = phrase.Split(' ');
                r.DictationHypothesis?.Invoke(words[0]);
                r.DictationResult?.Invoke(phrase, ConfidenceLevel.Medium);
            }
        }

        /// <summary>Called each frame by the stand-in: a session with no speech for its timeout ends.</summary>
        public static void Tick()
        {
            foreach (var r in Live.ToArray())
                if (r.Status == SpeechSystemStatus.Running && Time.time - r._heardAt > r.AutoSilenceTimeoutSeconds)
                    r.End(DictationCompletionCause.TimeoutExceeded);
        }
    }
}
