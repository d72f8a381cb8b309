// Stand-in for the reply service (a Messages API) that BotAI.cs posts to: an HTTP server on 127.0.0.1 answering POST /v1/messages in that API's shape, writing each reply from the briefing (system text) and the person's words, with the action token those words ask for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ClaudeApi
{
    public static class ReplyService
    {
        private static HttpListener _http;

        /// <summary>Starts on the port UNITY_WEB_HOST (or, unset, UnityWebRequest.DefaultHost) names when it is
        /// http://127.0.0.1:port, else on a free port, and points UNITY_WEB_HOST at the server. Returns its address.</summary>
        public static string Start()
        {
            var host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
            if (string.IsNullOrEmpty(host)) host = UnityEngine.Networking.UnityWebRequest.DefaultHost;
            if (_http == null)
            {
                int port = Uri.TryCreate(host, UriKind.Absolute, out var u) && u.Host == "127.0.0.1" ? u.Port : FreePort();
                host = $"http://127.0.0.1:{port}";
                _http = new HttpListener();
                _http.Prefixes.Add(host + "/");
                _http.Start();
                Environment.SetEnvironmentVariable("UNITY_WEB_HOST", host);
                _ = Serve(_http);
            }
            return host;
        }

        /// <summary>Stops the server; UNITY_WEB_HOST still points at it, so requests then fail to connect.</summary>
        public static void Stop() { _http?.Close(); _http = null; }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static async Task Serve(HttpListener http)
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Answer(ctx));
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 200;
            JsonNode reply;
            if (req.HttpMethod != "POST" || req.Url.AbsolutePath != "/v1/messages") (status, reply) = (404, Error("not_found_error", "Not found"));
            else if (string.IsNullOrEmpty(req.Headers["x-api-key"])) (status, reply) = (401, Error("authentication_error", "x-api-key header is required"));
            else
            {
                try
                {
                    var body = JsonNode.Parse(new System.IO.StreamReader(req.InputStream).ReadToEnd());
                    string model = (string)body["model"], system = (string)body["system"] ?? "";
                    var user = body["messages"].AsArray().Last(m => (string)m["role"] == "user")["content"];
                    string said = user is JsonArray blocks ? string.Concat(blocks.Select(b => (string)b["text"])) : (string)user;
                    string text = Write(system, said);
                    UnityEngine.Debug.Sink($"[reply service] {model}: briefing for {Regex.Match(system, @"You are (\w+)").Groups[1].Value} ({system.Split('\n').Length} lines), message {said} -> {text}");
                    reply = new JsonObject
                    {
                        ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..24], ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                        ["stop_reason"] = "end_turn", ["stop_sequence"] = null,
                        ["usage"] = new JsonObject { ["input_tokens"] = (system.Length + said.Length) / 4, ["output_tokens"] = text.Length / 4 },
                    };
                }
                catch (Exception e) when (e is JsonException || e is NullReferenceException || e is InvalidOperationException)
                {
                    (status, reply) = (400, Error("invalid_request_error", "model, system and a user message are required"));
                }
            }
            if (status != 200) UnityEngine.Debug.Sink($"[reply service] refused a request ({status})");
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        private static JsonNode Error(string type, string message) =>
            new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

        /// <summary>The reply: what the person asked for, in the words of the tag the briefing offers for it and with that
        /// tag, or else the fact of the briefing nearest to their words; in the first person, within the briefing's word limit.</summary>
        public static string Write(string system, string message)
        {
            var m = Regex.Match(message, "^(.*?) says to you: \"(.*)\"$", RegexOptions.Singleline);
            string asker = m.Success ? m.Groups[1].Value : "you", words = m.Success ? m.Groups[2].Value : message;
            var said = Words(words);
            var tags = Regex.Matches(system, @"\[([A-Z]+)\] \(([^)]*)\)").Select(t => (tag: t.Groups[1].Value, does: t.Groups[2].Value)).ToList();
            string text = null;
            // A request (not a question) names what a tag does: its name, or a word of its description no other tag has
            // ("following" asks for [FOLLOW] (follow them), "stay" for [WAIT] (stay where you are)).
            if (!Regex.IsMatch(words, @"^\W*(what|where|who|why|how|when)\b", RegexOptions.IgnoreCase))
            {
                var best = tags.Select(t => (t.tag, t.does, keys: Words(t.does).Where(k => !tags.Any(o => o.tag != t.tag && Words(o.does).Contains(k))).Append(t.tag.ToLowerInvariant())))
                    .Select(t => (t.tag, t.does, hits: said.Count(w => t.keys.Any(w.StartsWith))))
                    .Where(t => t.hits > 0).OrderByDescending(t => t.hits).FirstOrDefault();
                if (best.tag != null) text = $"Sure {asker}, I'll {FirstPerson(best.does)}. [{best.tag}]";
            }
            if (text == null)
            {
                var facts = system.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ")).Select(l => l[2..]).ToList();
                var fact = facts.OrderByDescending(f => said.Count(Words(f).Contains)).FirstOrDefault() ?? "I don't know";
                text = $"{asker}, {FirstPerson(fact)}";
            }
            var limit = Regex.Match(system, @"under (\d+) words");
            var all = text.Split(' ');
            return limit.Success && all.Length >= int.Parse(limit.Groups[1].Value) ? string.Join(" ", all.Take(int.Parse(limit.Groups[1].Value) - 1)) : text;
        }

        /// <summary>The words of four letters or more, lower case.</summary>
        private static List<string> Words(string text) =>
            Regex.Matches(text.ToLowerInvariant(), @"[a-z']{4,}").Select(w => w.Value).ToList();

        private static readonly Dictionary<string, string> Turned = new()
        {
            ["you are:"] = "I'm", ["you are"] = "I am", ["you're"] = "I'm", ["your"] = "my", ["from you"] = "from me",
            ["you"] = "I", ["them"] = "you", ["they're"] = "you're",
        };

        private static string FirstPerson(string text) =>
            Regex.Replace(text, @"You are:|\b(you are|you're|your|from you|you|them|they're)\b", w => Turned[w.Value.ToLowerInvariant()], RegexOptions.IgnoreCase);
    }
}
