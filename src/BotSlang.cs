using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RepoBots;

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
            var candidates = new List<int>();
            for (var i = 0; i < ws.Length; i++)
                if (ws[i].Length >= 5 && Regex.IsMatch(ws[i], "^[a-z]+$")) candidates.Add(i);
            if (candidates.Count > 0)
            {
                var i = candidates[Range(0, candidates.Count)];
                var word = ws[i];
                // Candidate words have at least five letters, so k falls in 1 .. length-3 and k+1
                // never reaches the last letter; the first and last letters never move. Example:
                // "house" can swap o/u or u/s.
                var k = Range(1, word.Length - 2);
                var a = word.ToCharArray();
                (a[k], a[k + 1]) = (a[k + 1], a[k]);
                var broken = new string(a);
                // Swapping two equal letters ("ll") changes nothing, so no typo and no correction
                // is produced then.
                if (broken != word)
                {
                    ws[i] = broken;
                    msg = string.Join(" ", ws);
                    if (R < 0.5f) fix = "*" + word;
                }
            }
        }
        return msg;
    }
}
