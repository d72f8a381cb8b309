// Stand-in for the person running the reply service's stand-in (stubs/ClaudeApi) on this machine.
using ClaudeApi;

public static partial class Person
{
    /// <summary>`replies on` starts the stand-in reply service and points UNITY_WEB_HOST at it; `replies off` stops it.</summary>
    public static string Replies(string onOff)
    {
        if (onOff == "off") { ReplyService.Stop(); return "reply service stopped"; }
        return "reply service at " + ReplyService.Start() + " (UNITY_WEB_HOST)";
    }
}
