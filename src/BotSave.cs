using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
