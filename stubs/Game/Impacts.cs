// Stand-in for the game's impact detector on grabbable things: a hard knock past a valuable's fragility breaks it (it loses value, more the harder the knock), and a valuable left with too little value is destroyed.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabObjectImpactDetector
{
    /// <summary>The speed lost in one physics step is the knock.</summary>
    private void FixedUpdate()
    {
        var rb = physGrabObject != null ? physGrabObject.rb : null;
        if (rb == null || rb.isKinematic) return;
        Knock(previousVelocityRaw.magnitude - rb.velocity.magnitude, physGrabObject.centerPoint);
        previousVelocityRaw = rb.velocity;
    }

    /// <summary>A knock at that speed: a valuable breaks past its safe speed (150 / fragility m/s), at level 1, 2 or 3 by how far past.</summary>
    public void Knock(float speed, Vector3 at)
    {
        var v = GetComponent<ValuableObject>();
        if (v == null || physGrabObject.dead || isIndestructible || inCart || Time.time < physGrabObject.indestructibleUntil || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var safe = 150f / Mathf.Max(1f, fragility * fragilityMultiplier);
        if (speed < safe) return;
        int level = speed < safe * 1.5f ? 1 : speed < safe * 2.5f ? 2 : 3;
        Break(v.dollarValueCurrent * (level == 1 ? 0.1f : level == 2 ? 0.3f : 0.6f), at, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel)
    {
        var v = GetComponent<ValuableObject>();
        v.dollarValueCurrent -= valueLost;
        Debug.Sink($"[game] {name} broke: -${valueLost:0} (now ${v.dollarValueCurrent:0})");
        if (v.dollarValueCurrent < v.dollarValueOriginal * 0.15f) DestroyObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject()
    {
        if (physGrabObject.dead) return;
        Debug.Sink($"[game] {name} is destroyed");
        physGrabObject.dead = true;
        foreach (var g in physGrabObject.playerGrabbing.ToArray()) g.Let();
        Object.Destroy(gameObject);
    }
}
