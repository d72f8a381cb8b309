using System.Collections;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace RepoBots;

/// <summary>Optional Claude voice for replies that don't match a scripted intent.</summary>
internal static class BotAI
{
    const string ApiUrl = "https://api.anthropic.com/v1/messages";
    // The bots only say one or two sentences per reply, so keep the ceiling tight: enough for a short explanation, not an essay.
    const int MaxReplyTokens = 120;
    static int _inFlight; // a server shouldn't be able to burn the client's API budget by spamming chat

    public static bool Enabled => !string.IsNullOrWhiteSpace(Plugin.AIApiKey.Value);

    public static void Reply(BotBrain bot, PlayerAvatar from, string message)
    {
        if (!Enabled || BotManager.Runner == null)
        {
            bot.AnswerLater(0.3f, BotChat.Ask.Unknown, from, null); // AI off: fall back to the scripted shrug
            return;
        }

        // At most two requests run at once; any message beyond that gets no reply at all, not even
        // the scripted shrug.
        if (_inFlight >= 2) return;

        BotManager.Runner.StartCoroutine(Ask(bot, from, message));
    }

    static IEnumerator Ask(BotBrain bot, PlayerAvatar from, string message)
    {
        _inFlight++;
        string briefing = bot.AIBriefing(from);

        JObject payload = new()
        {
            ["model"] = Plugin.AIModel.Value,
            ["max_tokens"] = MaxReplyTokens,
            ["system"] = briefing,
            ["messages"] = new JArray { new JObject { ["role"] = "user", ["content"] = from.playerName + " says to you: \"" + message + "\"" } }
        };

        byte[] body = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
        using UnityWebRequest req = new(ApiUrl, "POST");
        req.uploadHandler = new UploadHandlerRaw(body);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("content-type", "application/json");
        // Trimmed so stray whitespace in the configured key doesn't end up in the header.
        req.SetRequestHeader("x-api-key", Plugin.AIApiKey.Value.Trim());
        req.SetRequestHeader("anthropic-version", "2023-06-01");
        // In seconds.
        req.timeout = 12;

        yield return req.SendWebRequest();
        // The slot is freed as soon as the response arrives, before parsing, so a reply that fails
        // to parse still releases it.
        _inFlight--;

        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning("Claude reply failed (" + req.responseCode + "): " + req.error + " " + Truncate(req.downloadHandler?.text, 300));
            bot.AnswerLater(0f, BotChat.Ask.Unknown, from, null); // use the scripted shrug again rather than going silent
            yield break;
        }

        string text = null;
        try
        {
            JObject result = JObject.Parse(req.downloadHandler.text);
            // A reply may hold several text blocks, so they are joined; a missing "content" reads
            // as no blocks.
            foreach (JToken part in result["content"] ?? new JArray())
                if ((string)part["type"] == "text") text += (string)part["text"];
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Couldn't read Claude's reply: " + e.Message);
        }

        // An empty or unreadable reply leaves the bot silent, unlike a failed request, which still
        // gets the shrug.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        bot.FromAI(text.Trim(), from);
    }

    /// <summary>
    /// With n = 3, "abcdef" gives "abc"; null gives an empty string so the log line still builds.
    /// </summary>
    static string Truncate(string s, int n) => s == null ? "" : s.Length > n ? s[..n] : s;

    /// <summary>Claude is allowed to choose an action, not just chat: it may put one bracketed token in its reply. We strip it
    /// (so it's never spoken aloud) and act on it in BotBrain.FromAI, gated by that bot's obedience like any other order.</summary>
    public static string TakeAction(ref string text)
    {
        // Only the first recognised token counts, in any case: "[follow] then [wait]" returns
        // "FOLLOW".
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"\[(FOLLOW|COME|WAIT|FREE|TRUCK|GRAB|BRING|CART|NONE)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // This strips every bracketed token of letters and underscores, known or not, so stray
        // tokens are never spoken either.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[[A-Z_]+\]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }
}
