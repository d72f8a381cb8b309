/*
 * Gives each bot, keyed by steam id, six trait values between 0 and 1. The values are kept in a
 * static dictionary tied to the current save and written as one text file per save under the
 * config folder. For reloads that file whenever the save name changes, then returns a stored
 * persona or rolls a new one and stores it at once. When personalities are switched off, For
 * returns one shared persona with every trait at 0.5. Describe turns the traits into words, and
 * VoicePitch derives a pitch from the id without storing it.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Per-save personalities for bots: a small cast that feels consistent within a run and reshuffles next save.
/// </summary>
internal class BotPersona
{
    public float Brave = 0.5f, Greed = 0.5f, Helpful = 0.5f,
                 Chatty = 0.5f, Social = 0.5f, Careful = 0.5f;

    /// <summary>
    /// Holds only the personas of the save named by _loadedFor; Load clears it when the save
    /// changes.
    /// </summary>
    private static readonly Dictionary<string, BotPersona> Saved = new();
    private static string _loadedFor;
    /// <summary>
    /// Shared by every bot while personalities are off, so changing its fields would change all of
    /// them.
    /// </summary>
    private static readonly BotPersona Plain = new();

    /// <summary>
    /// Deterministic per bot, never saved: hashed from the steam id rather than drawn.
    /// </summary>
    public static float VoicePitch(string steamId)
    {
        int h = 17;
        string s = steamId ?? "";
        // Integer overflow wraps. For the id "a", h becomes 17 * 31 + 97 = 624, 624 % 37 = 32, so
        // the pitch is 1.14.
        for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
        return 0.82f + (Mathf.Abs(h) % 37) / 100f;   // 0.82 .. 1.18
    }

    private static string Folder => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RepoBots", "personas");

    public string Describe()
    {
        List<string> traits = new();
        // Each trait adds at most one word, and only above 0.7 or below 0.3, so a persona with
        // every trait in between reads "pretty average".
        if (Brave > 0.7f) traits.Add("brave"); else if (Brave < 0.3f) traits.Add("jumpy");
        if (Greed > 0.7f) traits.Add("greedy"); else if (Greed < 0.3f) traits.Add("easygoing");
        if (Helpful > 0.7f) traits.Add("helpful"); else if (Helpful < 0.3f) traits.Add("independent");
        if (Chatty > 0.7f) traits.Add("chatty"); else if (Chatty < 0.3f) traits.Add("quiet");
        if (Social > 0.7f) traits.Add("clingy"); else if (Social < 0.3f) traits.Add("a lone wolf");
        if (Careful > 0.7f) traits.Add("careful"); else if (Careful < 0.3f) traits.Add("clumsy");
        return traits.Count > 0 ? string.Join(", ", traits) : "pretty average";
    }

    public static BotPersona For(string steamId)
    {
        // Nothing is loaded or stored while personalities are off.
        if (!Plugin.Personalities.Value) return Plain;
        Load();
        if (Saved.TryGetValue(steamId, out BotPersona p)) return p;
        // An unknown id gets a new persona, and the whole file for the save is rewritten.
        p = Roll();
        Saved[steamId] = p;
        Store();
        return p;
    }

    private static BotPersona Roll()
    {
        BotPersona p = new BotPersona();
        float[] v = new float[6];
        // The mean of two uniform draws peaks at 0.5 and thins towards 0 and 1.
        for (int i = 0; i < 6; i++) v[i] = (UnityEngine.Random.value + UnityEngine.Random.value) * 0.5f;

        // Most traits are average. Two deliberate extremes so a lobby has characters.
        int firstExtreme = UnityEngine.Random.Range(0, 6);
        // An offset of 1..5 modulo 6 never lands back on firstExtreme, so two different traits always become
        // extreme.
        int secondExtreme = (firstExtreme + UnityEngine.Random.Range(1, 6)) % 6;
        // An extreme lands in 0-0.18 or 0.82-1, past Describe's 0.3 and 0.7 thresholds, so both
        // chosen traits always show up as words.
        v[firstExtreme] = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0f, 0.18f) : UnityEngine.Random.Range(0.82f, 1f);
        v[secondExtreme] = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0f, 0.18f) : UnityEngine.Random.Range(0.82f, 1f);
        p.Brave = v[0]; p.Greed = v[1]; p.Helpful = v[2];
        p.Chatty = v[3]; p.Social = v[4]; p.Careful = v[5];
        return p;
    }

    private static string SaveName()
    {
        string s = StatsManager.instance != null ? StatsManager.instance.saveFileCurrent : null;
        // Without a StatsManager or a save name, the personas go to a shared "_nosave" file.
        return !string.IsNullOrEmpty(s) ? s : "_nosave";
    }

    private static void Load()
    {
        string key = SaveName();
        // The file is read only when the save changes; edits made on disk later are not seen until
        // then.
        if (_loadedFor == key) return;
        _loadedFor = key;
        // Cleared before reading, so a missing or unreadable file leaves no personas and every bot
        // rolls again.
        Saved.Clear();
        try
        {
            string path = System.IO.Path.Combine(Folder, key + ".txt");
            if (!System.IO.File.Exists(path)) return;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string[] kv = line.Split('=');
                // Lines must be id=values; a line with no '=' or with more than one is skipped.
                if (kv.Length != 2) continue;
                string[] v = kv[1].Split(',');
                float F(int i)
                {
                    // Culture has to be pinned: under de-DE the writer's "." reads back as a thousands separator and
                    // every persona collapses to 0.
                    return float.TryParse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? UnityEngine.Mathf.Clamp01(f) : 0.5f;
                }
                // Fewer than six values skips the line; an unparsable value becomes 0.5 and an
                // out-of-range one is clamped.
                if (v.Length >= 6)
                    Saved[kv[0]] = new BotPersona
                    {
                        Brave = F(0), Greed = F(1), Helpful = F(2),
                        Chatty = F(3), Social = F(4), Careful = F(5)
                    };
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't read bot personalities: " + e.Message); }
    }

    private static void Store()
    {
        // Two decimals in the invariant culture match Load's parse; a rolled 0.8234 is stored and
        // read back as 0.82.
        string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            List<string> lines = new();
            foreach (KeyValuePair<string, BotPersona> kv in Saved)
            {
                BotPersona p = kv.Value;
                lines.Add(kv.Key + "=" + F(p.Brave) + "," + F(p.Greed) + "," + F(p.Helpful) + ","
                          + F(p.Chatty) + "," + F(p.Social) + "," + F(p.Careful));
            }
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Folder, SaveName() + ".txt"), lines);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't save bot personalities: " + e.Message); }
    }
}
