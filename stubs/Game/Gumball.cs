// Stand-in for the game's gumball valuable: per-player lists (in sight, seen before, a hypnosis line each) built for the players present when it starts and read by each player's index; one lies in each level.
using UnityEngine;

public partial class GumballValuable
{
    private static GameObject _line;

    private void Start()
    {
        foreach (var p in SemiFunc.PlayerGetList())
        {
            playerInSight.Add(false);
            previouslySeenList.Add(false);
            var line = Object.Instantiate(hypnosisLine, HypnosisLinesParenTransform);
            line.GetComponent<EyeLines>().InitializeLine(p);
            line.SetActive(false);
            hypnosisLines.Add(line);
        }
    }

    public static GameObject LinePrefab()
    {
        if (_line != null) return _line;
        _line = new GameObject("Hypnosis Line") { isPrefab = true };
        Object.DontDestroyOnLoad(_line);
        _line.AddComponent<EyeLines>();
        return _line;
    }
}

public static partial class LevelBuilder
{
    static partial void Valuables(Level.Kind kind)
    {
        if (kind != Level.Kind.Level) return;
        var v = Valuable("Valuable Gumball", new Vector3(8, 0.1f, 39), 1f, 600, new Vector3(0.3f, 0.4f, 0.3f));
        var g = v.gameObject.AddComponent<GumballValuable>();
        g.hypnosisLine = GumballValuable.LinePrefab();
        g.HypnosisLinesParenTransform = v.transform;
    }
}
