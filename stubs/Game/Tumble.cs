// Stand-in for the game's tumbling player (PlayerTumble): the ragdoll that takes the player's place while they tumble, and its hard impacts (BreakImpact).
using UnityEngine;

public partial class PlayerTumble
{
    private Vector3 _lastVelocity;

    /// <summary>Starting to tumble puts the ragdoll where the player is and lets it fly; standing up stops it where it lies.</summary>
    public void Ragdoll(bool on)
    {
        if (rb == null || playerAvatar == null || rb.isKinematic != on) return;
        // The player's own body doesn't push its ragdoll.
        foreach (var c in playerAvatar.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(GetComponent<Collider>(), c);
        if (on) { transform.position = playerAvatar.transform.position + Vector3.up * 0.3f; rb.velocity = _lastVelocity = Vector3.zero; notMovingTimer = 0f; }
        rb.isKinematic = !on;
    }

    /// <summary>While tumbling: how long the ragdoll has been still, and a hard knock (a sudden loss of speed) is an impact.</summary>
    private void FixedUpdate()
    {
        if (impactHurtTimer > 0f) impactHurtTimer -= Time.fixedDeltaTime;
        if (!isTumbling || rb == null || rb.isKinematic) return;
        var v = rb.velocity;
        notMovingTimer = v.magnitude < 0.3f ? notMovingTimer + Time.fixedDeltaTime : 0f;
        if (_lastVelocity.magnitude - v.magnitude > 3f) BreakImpact();
        _lastVelocity = v;
    }
}
