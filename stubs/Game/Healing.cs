// Stand-in for the game's healing: by the neck (PlayerHealthGrab), a player holding another's neck gives them health, 10 a second; the truck healer that opens when every extraction point is done.
using UnityEngine;

public partial class PlayerHealthGrab
{
    private float _nextAt;

    private void Update()
    {
        if (staticGrabObject == null || playerAvatar == null || Time.time < _nextAt) return;
        _nextAt = Time.time + 1f;
        // A grabber that let go (or holds something else) no longer counts.
        staticGrabObject.playerGrabbing.RemoveAll(g => g == null || !g.grabbed || g.grabbedObject != gameObject);
        foreach (var g in staticGrabObject.playerGrabbing)
        {
            var healer = g.playerAvatar;
            var patient = playerAvatar.playerHealth;
            if (healer == null || healer == playerAvatar || healer.isDisabled || playerAvatar.isDisabled) continue;
            if (healer.playerHealth.health <= 10 || patient.health >= patient.maxHealth) continue;
            healer.playerHealth.Hurt(10, false, -1, true);
            if (playerAvatar.isLocal) patient.Heal(10);
            else patient.HealOther(10, true);
            Debug.Sink($"[game] {healer.playerName} gives {playerAvatar.playerName} health ({patient.health}/{patient.maxHealth})");
        }
    }
}

public partial class TruckHealer
{
    /// <summary>Opens once every extraction point is done, for the heal of those who come back to the truck.</summary>
    private void Update()
    {
        if (currentState != State.Closed || RoundDirector.instance == null || !RoundDirector.instance.allExtractionPointsCompleted) return;
        currentState = State.Open;
        Debug.Sink("[truck] the truck healer opens");
    }
}
