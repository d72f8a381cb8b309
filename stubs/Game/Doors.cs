// Stand-in for the game's hinged doors and lids (PhysGrabHinge with its HingeJoint, turning toward where its holders pull, within the joint's limits) and the level's door between the hallway and the bedroom.
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabHinge
{
    private Vector3 _pivot;

    /// <summary>A hinged part under parent: a box of the given size whose centre sits at offset from the pivot (world), turning about axis.</summary>
    public static PhysGrabHinge Make(string name, Transform parent, Vector3 pivot, Vector3 axis, Vector3 size, Vector3 offset, float min, float max)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObjectHinge") };
        go.transform.SetParent(parent, false);
        go.transform.position = pivot + offset;
        go.AddComponent<PhotonView>();
        var h = go.AddComponent<PhysGrabHinge>();
        h.physGrabObject = Prefabs.Grabbable(go, 5f, size);
        h.physGrabObject.rb.isKinematic = true;
        go.GetComponent<BoxCollider>().center = Vector3.zero;
        h.joint = go.AddComponent<HingeJoint>();
        h.joint.anchor = -offset; h.joint.axis = axis;
        h.joint.useLimits = true; h.joint.limits = new JointLimits { min = min, max = max };
        h._pivot = pivot;
        return h;
    }

    /// <summary>Turns toward the angle at which each holder's grab point would meet its pull point (at most 120° a second).</summary>
    private void FixedUpdate()
    {
        if (joint == null || physGrabObject == null || broken || dead) return;
        var axis = transform.TransformDirection(joint.axis);
        float turn = 0;
        foreach (var g in physGrabObject.playerGrabbing)
        {
            if (g == null || g.physGrabPoint == null || g.physGrabPoint.parent != transform) continue;
            var to = g.physGrabPointPuller != null ? g.physGrabPointPuller.position : g.physGrabPointPullerPosition;
            var from = Vector3.ProjectOnPlane(g.physGrabPoint.position - _pivot, axis);
            var toward = Vector3.ProjectOnPlane(to - _pivot, axis);
            if (from.sqrMagnitude > 0.01f && toward.sqrMagnitude > 0.01f) turn += Vector3.SignedAngle(from, toward, axis);
        }
        if (Mathf.Abs(turn) < 0.5f) return;
        joint.SetAngle(joint.angle + Mathf.Clamp(turn * 5f * Time.fixedDeltaTime, -2.4f, 2.4f));
        transform.position = _pivot - transform.rotation * joint.anchor;
    }
}

public static partial class LevelBuilder
{
    /// <summary>A door in the bedroom's doorway, hinged on its west edge, swinging either way.</summary>
    static partial void Doors(Level.Kind kind)
    {
        if (kind != Level.Kind.Level) return;
        var doorway = new GameObject("Doorway Bedroom");
        doorway.transform.SetParent(Root.transform, false);
        PhysGrabHinge.Make("Door", doorway.transform, new Vector3(-0.6f, 0, 30f), Vector3.up, new Vector3(1.2f, 2.1f, 0.08f), new Vector3(0.6f, 1.05f, 0), -100f, 100f);
    }
}
