using UnityEngine;

namespace RepoBots;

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
