// Stand-in for the game's hinged doors and lids (PhysGrabHinge on a body whose HingeJoint turns as pulls and shoves move it, within the joint's limits) and the level's door between the hallway and the bedroom.
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabHinge
{
    private Vector3 _pivot;

    /// <summary>A hinged body under parent: a box of the given size whose centre sits at offset from the pivot (world), turning about axis.</summary>
    public static PhysGrabHinge Make(string name, Transform parent, Vector3 pivot, Vector3 axis, Vector3 size, Vector3 offset, float min, float max)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObjectHinge") };
        go.transform.SetParent(parent, false);
        go.transform.position = pivot + offset;
        go.AddComponent<PhotonView>();
        var h = go.AddComponent<PhysGrabHinge>();
        h.physGrabObject = Prefabs.Grabbable(go, 5f, size);
        go.GetComponent<BoxCollider>().center = Vector3.zero;
        h.joint = go.AddComponent<HingeJoint>();
        h.joint.anchor = -offset; h.joint.axis = axis;
        h.joint.useLimits = true; h.joint.limits = new JointLimits { min = min, max = max };
        h._pivot = pivot;
        return h;
    }

    /// <summary>The joint: what pushes and pulls moved the body by (a grabber's pull, a shove) turns it about the hinge line, within the limits; only the swing is kept of its speed, slowed a little.</summary>
    private void FixedUpdate()
    {
        if (joint == null || physGrabObject == null || broken || dead) return;
        var axis = transform.TransformDirection(joint.axis).normalized;
        var arm = Vector3.ProjectOnPlane(transform.rotation * -joint.anchor, axis);
        var moved = Vector3.ProjectOnPlane(transform.position - _pivot, axis);
        float want = joint.angle + (moved.sqrMagnitude > 1e-4f ? Vector3.SignedAngle(arm, moved, axis) : 0);
        joint.SetAngle(want);
        transform.position = _pivot - transform.rotation * joint.anchor;
        var rb = physGrabObject.rb;
        var swing = Vector3.Cross(axis, transform.position - _pivot).normalized;
        rb.velocity = Mathf.Abs(joint.angle - want) < 0.01f ? swing * Vector3.Dot(rb.velocity, swing) * 0.95f : Vector3.zero;
    }
}

public static partial class LevelBuilder
{
    /// <summary>Double doors in the bedroom's doorway, each leaf hinged on its outer edge, swinging either way.</summary>
    static partial void Doors(Level.Kind kind)
    {
        if (kind != Level.Kind.Level) return;
        var doorway = new GameObject("Doorway Bedroom");
        doorway.transform.SetParent(Root.transform, false);
        foreach (var side in new[] { -1f, 1f })
            PhysGrabHinge.Make(side < 0 ? "Door West" : "Door East", doorway.transform, new Vector3(1.2f * side, 0.02f, 30f), Vector3.up, new Vector3(1.2f, 2.1f, 0.08f), new Vector3(-0.6f * side, 1.05f, 0), -100f, 100f);
    }
}
