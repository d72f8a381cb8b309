using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// What is written down about the bots for each save: the bot count and per-player counters, one file per save.
/// </summary>
internal static class BotSave
{
    private static readonly string[] AllFolders = { "saves", "personas", "colors" };
    private static string _save;
    private static readonly Dictionary<string, int> Data = new();

    private static string Root => Path.Combine(Paths.ConfigPath, "RepoBots");
    private static string Folder => Path.Combine(Root, "saves");
    public static string Current => _save;

    private static bool _pruned;

    /// <summary>The game's own idea of which save this is, or null when it has none.</summary>
    private static string GameSave()
    {
        var s = StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : null;
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>A save that does not exist yet, so nothing is carried over.</summary>
    public static void OnCreated(string save)
    {
        _save = save;
        Data.Clear();
        // Clamped to the number of bot names, so the count never asks for more bots than there are
        // names.
        Data["count"] = Mathf.Clamp(Plugin.BotCount.Value, 0, BotManager.Names.Length);
        Plugin.Log.LogInfo($"New save {save}: bots start fresh");
    }

    public static void OnLoaded(string save)
    {
        _save = save;
        Read(save);
        // A saved number replaces the menu's value; without one the menu's value is taken.
        if (Data.TryGetValue("count", out var count))
        {
            count = Mathf.Clamp(count, 0, BotManager.Names.Length);
            if (Plugin.BotCount.Value != count) Plugin.BotCount.Value = count;
        }
        else Data["count"] = Plugin.BotCount.Value;
        Plugin.Log.LogInfo($"Loaded bots for save {save} ({Plugin.BotCount.Value} bots)");
    }

    public static void OnSaved(string save)
    {
        if (string.IsNullOrEmpty(save)) return;
        if (_save != save) _save = save;
        Data["count"] = Mathf.Clamp(Plugin.BotCount.Value, 0, BotManager.Names.Length);
        Write(save);
    }

    public static void OnDeleted(string save)
    {
        if (string.IsNullOrEmpty(save)) return;
        foreach (var part in AllFolders)
            try
            {
                var path = Path.Combine(Root, part, save + ".txt");
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't delete bot file for {save}: {e.Message}"); }
        if (_save == save) { _save = null; Data.Clear(); }
    }

    /// <summary>
    /// Once a run, files left behind by saves deleted outside the game are removed.
    /// </summary>
    private static void Prune()
    {
        try
        {
            var saves = Path.Combine(Application.persistentDataPath, "saves");
            if (!Directory.Exists(saves)) return;
            foreach (var part in AllFolders)
            {
                var folder = Path.Combine(Root, part);
                if (!Directory.Exists(folder)) continue;
                foreach (var file in Directory.GetFiles(folder, "REPO_SAVE_*.txt"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The save the game has open is kept even if its folder is not on disk yet.
                    if (Directory.Exists(Path.Combine(saves, name)) || name == GameSave()) continue;
                    File.Delete(file);
                    Plugin.Log.LogInfo($"Removed bot file for deleted save {name}");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't tidy old bot files: {e.Message}"); }
    }

    /// <summary>
    /// Catches a save loaded some way that didn't go through LoadGame.
    /// </summary>
    public static void Tick()
    {
        // Pruning runs once per run, on the first tick.
        if (!_pruned) { _pruned = true; Prune(); }
        var save = GameSave();
        // A different game save than the current one is loaded in, whatever path loaded it.
        if (save != null && save != _save) OnLoaded(save);
        if (_save != null)
        {
            // Kept in step with the menu before the game saves, so it is written already right.
            Data["count"] = Mathf.Clamp(Plugin.BotCount.Value, 0, BotManager.Names.Length);
        }
    }

    public static int Get(string steamId, string key) => Data.TryGetValue(steamId + "." + key, out var v) ? v : 0;

    /// <summary>Counts something a person did, so the bots can remember it.</summary>
    public static void Add(string steamId, string key, int amount = 1)
    {
        // Nothing is counted until a save is known, nor for an empty id; a zero amount writes no
        // key.
        if (string.IsNullOrEmpty(steamId) || _save == null || amount == 0) return;
        var k = steamId + "." + key;
        Data.TryGetValue(k, out var v);
        Data[k] = v + amount;
    }

    private static void Read(string save)
    {
        // Cleared first, so a missing or unreadable file leaves no counts from the save before.
        Data.Clear();
        try
        {
            var path = Path.Combine(Folder, save + ".txt");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                // The last '=' splits key from value, so a key holding '=' still reads back. Lines
                // without a valid integer are skipped.
                var i = line.LastIndexOf('=');
                if (i > 0 && int.TryParse(line.Substring(i + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var v))
                {
                    Data[line.Substring(0, i)] = v;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read bot save data: {e.Message}"); }
    }

    private static void Write(string save)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var lines = new List<string>();
            foreach (var kv in Data) lines.Add(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            // Sorted so the file order does not depend on dictionary order.
            lines.Sort();
            File.WriteAllLines(Path.Combine(Folder, save + ".txt"), lines);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't write bot save data: {e.Message}"); }
    }
}

// When a save is made and when one is loaded, the bots are handled. Postfix.
[HarmonyLib.HarmonyPatch(typeof(StatsManager), "SaveFileCreate")]
internal static class SaveCreatePatch
{
    private static void Postfix(StatsManager __instance) => BotSave.OnCreated(__instance.saveFileCurrent);
}

[HarmonyLib.HarmonyPatch(typeof(StatsManager), "LoadGame")]
internal static class SaveLoadPatch
{
    private static void Postfix(StatsManager __instance, string fileName)
    {
        // Only when the load actually switched the current save to this file.
        if (__instance.saveFileCurrent == fileName) BotSave.OnLoaded(fileName);
    }
}

// Saving the game, on the host only. Postfix.
[HarmonyLib.HarmonyPatch(typeof(StatsManager), "SaveGame")]
internal static class SaveWritePatch
{
    private static void Postfix(string fileName)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) BotSave.OnSaved(fileName);
    }
}

[HarmonyLib.HarmonyPatch(typeof(StatsManager), "SaveFileDelete")]
internal static class SaveDeletePatch
{
    private static void Postfix(string saveFileName) => BotSave.OnDeleted(saveFileName);
}

/// <summary>
/// Writes down what the bots can hear: sounds played close to a known enemy, kept for about two seconds.
/// </summary>
internal static class BotSenses
{
    /// <summary>Whether anyone is going to read this list. No point storing it for a level with no bots.</summary>
    public static bool Listening => PhotonNetwork.IsMasterClient && BotRegistry.Bots.Count > 0;

    /// <summary>Every heard sound, about two seconds of them, newest last.</summary>
    public static readonly List<HeardSound> Recent = new();

    /// <summary>
    /// Takes the nearest enemy within three units of the sound as the one that made it.
    /// </summary>
    public static void Report(Vector3 pos, float range)
    {
        // Below this it is footsteps and small noises.
        if (range <= 0.5f) return;
        EnemyParent enemy = null;
        // Only an enemy closer than three units counts as the source; the nearest one wins.
        var best = 3f;
        foreach (var threat in BotThreats.All())
        {
            var d = Vector3.Distance(threat.Position, pos);
            if (d < best) { best = d; enemy = threat.Parent; }
        }
        // A cart, and anything else that isn't a monster, comes through here too.
        if (enemy == null) return;

        var t = Time.time;
        Recent.Add(new HeardSound { Position = pos, Range = range, Time = t, Enemy = enemy });
        // Kept short, so a bot never reacts to an old noise.
        var drop = 0;
        while (drop < Recent.Count && t - Recent[drop].Time > 2f) drop++;
        if (drop > 0) Recent.RemoveRange(0, drop);
    }

    private static readonly Dictionary<Sound, float> LoopThrottle = new();
    public static void ResetLevel() { Recent.Clear(); LoopThrottle.Clear(); }

    /// <summary>
    /// Looping sounds are reported for as long as they keep playing, at most once every half second each.
    /// </summary>
    public static void ReportLoop(Sound s)
    {
        if (s.Source == null || !s.Source.isPlaying || s.Source.volume < 0.05f) return;
        var t = Time.time;
        // Keyed by Sound, one entry per loop; cleared with the level so stale Sound objects are
        // not held.
        if (LoopThrottle.TryGetValue(s, out var due) && t < due) return;
        LoopThrottle[s] = t + 0.5f;
        Report(s.Source.transform.position, s.Source.maxDistance);
    }
}

/// <summary>
/// Every sound that plays goes through this, for all bots at once.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Sound), "Play", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
internal static class SoundPlayPatch
{
    private static void Postfix(AudioSource __result, Vector3 position)
    {
        if (__result == null || !BotSenses.Listening) return;
        BotSenses.Report(position, __result.maxDistance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Sound), "PlayLoop")]
internal static class SoundLoopPatch
{
    private static void Postfix(Sound __instance, bool playing)
    {
        if (!playing || !BotSenses.Listening) return;
        BotSenses.ReportLoop(__instance);
    }
}

/// <summary>
/// How much slang a bot writes, the word it keeps coming back to, and how often it makes typos.
/// </summary>
internal class SlangStyle
{
    public float Level; // 0.1 .. 1.0
    public string Pet;
    public float Typos;

    public int SincePet = 9; // started above zero so a bot does not open with its pet

    private static readonly string[] Pets = { "bro", "dude", "bruh", "man", "yall", "chat", "guys", "lol" };

    /// <summary>
    /// Derived from the Steam id and the save, never from rng, so a bot keeps its slang for the whole run and starting
    /// another level does not redraw it.
    /// </summary>
    public static SlangStyle For(string steamId, BotPersona p)
    {
        // With no stats manager the save part is empty, so a bot then gets the same style in every
        // save.
        var save = StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : "";
        var h = 2166136261u;
        var s = steamId + "|" + save;
        // FNV-1a over the Steam id and save name; the same pair always yields the same hash, so
        // the style is stable across levels and restarts of the same save.
        for (var i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
        // Extra mixing so the low 16 bits (level) and high 16 bits (pet) are not tied to each
        // other; both are read from this one hash.
        h ^= h >> 15; h *= 0x2c1b3c6d; h ^= h >> 12;
        // Mixes a hash-derived base of 0 to 0.75 with persona terms and a 0.12 floor. Example:
        // hash part 0.5, Chatty 0.5, Careful 0.5 gives 0.375 + 0 + 0 + 0.12 = 0.495. A very
        // chatty, careless bot can exceed 1 before the clamp; a quiet, careful one can reach 0.
        var level = Mathf.Clamp01(((h & 0xffff) / 65535f) * 0.75f + (p.Chatty - 0.5f) * 0.4f +
            (0.5f - p.Careful) * 0.3f + 0.12f);
        return new SlangStyle
        {
            Level = level,
            Pet = Pets[(int)((h >> 16) % (uint)Pets.Length)],
            // Careful bots make fewer typos
            Typos = Mathf.Lerp(0.010f, 0.050f, 1f - p.Careful)
        };
    }
}

internal static class BotSlang
{
    private static readonly System.Random Rng = new();
    private static float R => (float)Rng.NextDouble();
    private static int Range(int a, int b) => Rng.Next(a, b);
    private static string Pick(params string[] s) => s[Range(0, s.Length)];

    // First element is how often the swap is tried at level 1, before the level multiplies it
    private static readonly (float chance, Regex from, string[] to)[] Swaps =
    {
        (0.90f, new("\\bgoing to\\b"), new[] { "gonna" }),
        (0.90f, new("\\bwant to\\b"), new[] { "wanna" }),
        (0.85f, new("\\b(got to|have to)\\b"), new[] { "gotta" }),
        (0.85f, new("\\bkind of\\b"), new[] { "kinda" }),
        (0.60f, new("\\bbecause\\b"), new[] { "cuz", "bc" }),
        (0.35f, new("\\bprobably\\b"), new[] { "prob", "prolly" }),
        (0.45f, new("\\byou\\b"), new[] { "u" }),
        (0.35f, new("\\byour\\b"), new[] { "ur" }),
        (0.35f, new("\\byoure\\b"), new[] { "ur" }),
        (0.60f, new("\\b(okay)\\b"), new[] { "ok", "k", "aight" }),
        (0.50f, new("^yes$"), new[] { "yea", "ye", "yep", "yuh" }),
        (0.50f, new("^no$"), new[] { "nah", "nope", "nahh" }),
        (0.50f, new("\\breally\\b"), new[] { "rly", "hella", "lowkey" }),
        (0.30f, new("\\bsomething\\b"), new[] { "smth", "somethin" }),
        (0.60f, new("\\bthough\\b"), new[] { "tho" }),
        (0.50f, new("\\bright now\\b"), new[] { "rn" }),
        (0.80f, new("\\bi dont know\\b"), new[] { "idk" }),
        (0.80f, new("\\bto be honest\\b"), new[] { "tbh", "ngl" }),
        (0.80f, new("\\boh my god\\b"), new[] { "omg" }),
        (0.40f, new("\\bnothing\\b"), new[] { "nothin" }),
        (0.40f, new("\\bwhat\\b"), new[] { "wut", "wat" }),
        (0.35f, new("\\bthanks\\b"), new[] { "ty", "thx" }),
        (0.50f, new("\\bon my way\\b"), new[] { "omw" })
    };

    private static readonly Regex NegativeWords = new Regex(
        @"\b(dead|died|die|dying|hurt|broke|broken|ow|ouch|help|chasing|lost|cant|stuck|great|rude|why|ugh|no|nah|again|bad|low|rip|scared|wtf|mean)\b");
    private static readonly Regex GoodWords = new Regex(@"\b(got|nice|delivered|found|lets|money|easy|ez|bet|done|cha|gg|win|worth|secured|rich)\b");
    private static readonly Regex Opinion = new Regex(
        @"\b(think|kinda|kind of|pretty|really|so|creepy|scary|weird|cursed|close|bad|mid|fire|hate|love|like|crazy|insane|wild|sus|dark|big|huge|heavy|tired|lost|fun|boring|ugly|cute|smells?|easy|hard)\b");
    private static readonly Regex QuestionStart = new Regex(@"^(how|what|where|who|why|when|which|you|u|did|do|does|is|are|anyone|any|can|should)\b");

    /// <summary>
    /// Returns the message the player will see. <paramref name="fix"/> is set when the sent line got a typo worth
    /// correcting with a "*word" line. The game's chat has no edit, so the correction comes as another line.
    /// Lines that start with "*" are left alone.
    /// </summary>
    public static string Apply(string text, SlangStyle st, bool urgent, out string fix)
    {
        fix = null;
        // Lines starting with "*" are the corrections this method produces, so they pass through
        // unchanged.
        if (st == null || string.IsNullOrEmpty(text) || text.StartsWith("*")) return text;
        float L = st.Level;
        var msg = text;

        // Contractions and spelling first
        foreach (var (chance, from, use) in Swaps)
            if (from.IsMatch(msg) && R < chance * L)
                msg = from.Replace(msg, m => Pick(use), 1);

        if (urgent)
        {
            // Fear and warnings do not get dressed up much: the loudness only
            if (R < 0.25f * L && msg.Length < 30) msg = msg.ToUpperInvariant();
            return msg;
        }

        // Counted after the swaps, so "going to" turned into "gonna" is one word fewer.
        var words = msg.Split(' ').Length;
        st.SincePet++;
        // SincePet starts at 9 and is counted up on every non-urgent line, so the pet is due from
        // the first line and then after every two lines without it.
        var petDue = st.SincePet >= 3;
        // The opener or closer follows what the line says.
        bool question = QuestionStart.IsMatch(msg);
        bool bad = NegativeWords.IsMatch(msg);
        bool good = !bad && GoodWords.IsMatch(msg);
        bool opinion = Opinion.IsMatch(msg);

        // Length, the way a fast typist does it
        if (R < 0.35f * L)
        {
            msg = Regex.Replace(msg, @"\blets go$", m => "lets go" + new string('o', Range(2, 5)));
            // Stretches the last letter of a one-word line, as "no" to "nooo".
            msg = Regex.Replace(msg, @"^(no|bro|yo|nice|bruh)$", m => m.Value + new string(m.Value[^1], Range(2, 4)));
        }

        if (words >= 2 && R < 0.30f * L && !msg.StartsWith(st.Pet + " "))
        {
            // The pet is the word the bot keeps coming back to
            string pre = petDue && R < 0.5f && st.Pet != "lol" && st.Pet != "chat" && st.Pet != "yall"
                ? st.Pet
                : bad ? Pick("bro", "bruh", "dude", "nah", "man", "yo")
                : good ? Pick("yo", "yooo", "ayy", "ok", "lets go")
                : question ? Pick("yo", "ay", "aye", "wait")
                : opinion ? Pick("ngl", "lowkey", "honestly", "bro", "yo")
                : Pick("yo", "ok", "alright");
            // "ngl", "lowkey" and "honestly" read badly in front of a question, so for questions
            // they are dropped rather than picked again.
            if (!question || (pre != "ngl" && pre != "lowkey" && pre != "honestly"))
                msg = pre + " " + msg;
        }
        else if (words >= 2 && R < 0.30f * L)
        {
            string post = petDue && R < 0.5f && st.Pet != "guys" ? st.Pet
                : question ? Pick("bro", "fr", "tho", "rn")
                : bad ? Pick("lol", "lmao", "bro", "smh", "rip")
                : good ? Pick("lets go", "ez", "W", "lets gooo")
                : opinion ? Pick("fr", "ngl", "tbh", "lol", "fr fr", "no cap", "deadass")
                : null;
            if (post == null) post = "";
            if (post.Length > 0 && !msg.EndsWith(" " + post)) msg += " " + post;
        }

        // Any use of the pet, chosen or already in the text, restarts the spacing, so the pet
        // comes back at most every third line on purpose.
        if (Regex.IsMatch(msg, @"(^|\s)" + Regex.Escape(st.Pet) + @"(\s|$)")) st.SincePet = 0;

        // A typo dropped into an already-fine line
        // Letters inside a word only, never on a whole word, so the meaning stays
        if (R < st.Typos)
        {
            var ws = msg.Split(' ');
            var ok = new List<int>();
            for (var i = 0; i < ws.Length; i++)
                if (ws[i].Length >= 5 && Regex.IsMatch(ws[i], "^[a-z]+$")) ok.Add(i);
            if (ok.Count > 0)
            {
                var i = ok[Range(0, ok.Count)];
                var o = ws[i];
                // Candidate words have at least five letters, so k falls in 1 .. length-3 and k+1
                // never reaches the last letter; the first and last letters never move. Example:
                // "house" can swap o/u or u/s.
                var k = Range(1, o.Length - 2);
                var a = o.ToCharArray();
                (a[k], a[k + 1]) = (a[k + 1], a[k]);
                var broken = new string(a);
                // Swapping two equal letters ("ll") changes nothing, so no typo and no correction
                // is produced then.
                if (broken != o)
                {
                    ws[i] = broken;
                    msg = string.Join(" ", ws);
                    if (R < 0.5f) fix = "*" + o;
                }
            }
        }
        return msg;
    }
}

/// <summary>
/// The end of a level at the truck.
///
/// When everyone is in the truck and a bot was the last one in, that bot goes to the truck screen. Bots still
/// outside when the game starts killing those left behind count down in chat and die if they do not make it back.
/// </summary>
internal static class BotTruck
{
    private static readonly Dictionary<PlayerAvatar, bool> WasInTruck = new();

    public static void ResetLevel()
    {
        WasInTruck.Clear();
        _lastIn = null;
        _allInSince = -1f;
        _sent = false;
        Doomed.Clear();
    }

    private static PlayerAvatar _lastIn;
    private static bool _sent;
    private static float _sentAt;

    /// <summary>
    /// When <see cref="SemiFunc.PlayersAllInTruck"/> went true, or -1. The bot waits a moment before going to the screen.
    /// </summary>
    private static float _allInSince = -1f;

    private static float _checkAt;

    public static void Tick()
    {
        KillSlackers();
        // The last-in scan runs four times a second; the countdown above runs every frame so its
        // numbers stay on time.
        if (Time.time < _checkAt) return;
        _checkAt = Time.time + 0.25f;
        if (TruckScreenText.instance == null || GameDirector.instance == null) return;

        // Remember who walked in last
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (p == null || p.isDisabled || p.RoomVolumeCheck == null) continue;
            var now = p.RoomVolumeCheck.inTruck;
            WasInTruck.TryGetValue(p, out var before);
            // Only a change from outside to inside counts, so standing in the truck never makes
            // someone last in again.
            if (now && !before) _lastIn = p;
            WasInTruck[p] = now;
        }

        // Only at the end of a level, never in the shop, is a bot sent to the screen.
        var shop = BotBrain.TruckTime() && !SemiFunc.RunIsShop();
        // If the game never answers, try again rather than waiting out the level
        if (_sent && Time.time - _sentAt > 35f && TruckScreenText.instance.playerChatBoxState == TruckScreenText.PlayerChatBoxState.Idle)
            _sent = false;
        if (!shop || _sent || TruckScreenText.instance.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle ||
            !SemiFunc.PlayersAllInTruck())
        {
            // Any break in the conditions restarts the wait from zero.
            _allInSince = -1f;
            return;
        }

        if (_allInSince < 0f) _allInSince = Time.time;
        // Waits 2.5 seconds after everyone is in, so a player stepping in and out does not trigger
        // it.
        if (_lastIn == null || !BotRegistry.IsBot(_lastIn) || Time.time - _allInSince < 2.5f) return;

        var brain = BotManager.BrainOf(_lastIn);
        if (brain == null) return;
        _sent = true;
        _sentAt = Time.time;
        Plugin.Log.LogInfo($"{_lastIn.playerName} was last in the truck and is going to the screen");
        brain.StartScreen();
    }

    private static readonly Dictionary<PlayerAvatar, float> Doomed = new();
    private const int GraceSeconds = 10;
    private static readonly string[] Countdown = { "10...", "9...", "8...", "7...", "6...", "5...", "4...", "3...", "2...", "1..." };
    private static readonly Dictionary<PlayerAvatar, int> Said = new();

    public static void StartSlackers()
    {
        foreach (var info in BotRegistry.Bots.Values)
        {
            var p = info.Avatar;
            if (p == null || p.isDisabled || p.RoomVolumeCheck == null || p.RoomVolumeCheck.inTruck) continue;
            Plugin.Log.LogInfo($"{info.Name} was left behind");
            // One second beyond the countdown, so the last "10..." line is shown for a moment
            // before the kill.
            Doomed[p] = Time.time + GraceSeconds + 1;
            // Head back rather than stand where the timer catches up, and say what has happened.
            BotManager.BrainOf(p)?.ForceTruck();
            p.ChatMessageSend("I need to get to the truck in...");
        }
    }

    // Counts down in chat and kills the bots that are still outside the truck when their time is up
    private static void KillSlackers()
    {
        if (Doomed.Count == 0) return;
        List<PlayerAvatar> done = null;
        foreach (var kv in Doomed)
        {
            var p = kv.Key;
            if (p == null || p.isDisabled || (p.RoomVolumeCheck != null && p.RoomVolumeCheck.inTruck))
            {
                (done ??= new List<PlayerAvatar>()).Add(p);
                continue;
            }

            // One number a second
            var second = Mathf.Clamp((int)(10f - (kv.Value - 1f - Time.time)), 0, GraceSeconds);
            Said.TryGetValue(p, out var last);
            // Said starts at 0, so each number is sent once and in rising order; a skipped frame
            // just jumps ahead rather than repeating.
            if (second > last && second <= Countdown.Length)
            {
                p.ChatMessageSend(Countdown[second - 1]);
                Said[p] = second;
            }

            // The kill runs only after the whole grace time; a bot that reaches the truck first is
            // dropped above.
            if (Time.time < kv.Value) continue;
            Plugin.Log.LogInfo($"{p.playerName} didn't make it to the truck");
            p.ChatMessageSend("betrayal detected");
            p.playerHealth.health = 0;
            // Health is set locally and pushed to the other clients before the death, so all of
            // them see zero health.
            p.playerHealth.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, new object[]
                {0, p.playerHealth.maxHealth, true, false});
            p.PlayerDeath(-1);
            (done ??= new List<PlayerAvatar>()).Add(p);
        }
        // Removal is deferred because the dictionary cannot change while it is being enumerated.
        if (done != null) foreach (var p in done) { Doomed.Remove(p); Said.Remove(p); }
    }
}

// The game starts the truck timer and kills anyone not standing in it. Postfix.
[HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "SelfDestructPlayersOutsideTruckRPC")]
internal static class SlackerPatch
{
    private static void Postfix() { if (PhotonNetwork.IsMasterClient) BotTruck.StartSlackers(); }
}

/// <summary>
/// An enemy the bots pay attention to.
/// </summary>
internal class Threat
{
    public EnemyParent Parent;

    /// <summary>What kind of enemy it is.</summary>
    public string Kind;

    public string State;
    public PlayerAvatar Target;
    public Vector3 Position;

    public ThreatRule Rule;
    public bool Aggressive;
    public bool Calm;
}
