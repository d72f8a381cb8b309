// Stand-in for the person at the keyboard: what a player does in the game (walk, look, type in chat, grab, speak), and what the screen shows them (Status), as calls the example makes.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class PersonMover : MonoBehaviour
{
    public Vector3? goal;
    public float speed = 4f;
    private void Update()
    {
        var a = GetComponent<PlayerAvatar>();
        if (goal == null || a.isDisabled) return;
        var to = goal.Value - transform.position; to.y = 0;
        if (to.magnitude < 0.3f) { goal = null; a.isMoving = false; return; }
        a.isMoving = true;
        transform.rotation = Quaternion.LookRotation(to);
        transform.position += Vector3.ClampMagnitude(to.normalized * speed * Time.deltaTime, to.magnitude);
        a.clientPositionCurrent = transform.position;
    }
}

public static partial class Person
{
    public static PlayerAvatar Me => PlayerAvatar.instance;

    /// <summary>Everything of that name the person could mean: players, carts, valuables, heads, extraction points, chests, rooms.</summary>
    public static List<(string name, Transform t)> Things()
    {
        var l = new List<(string, Transform)>();
        foreach (var p in GameDirector.instance.PlayerList) if (p != null && p != Me) l.Add((p.playerName, p.transform));
        foreach (var c in Object.FindObjectsOfType<PhysGrabCart>()) l.Add(("cart", c.transform));
        foreach (var v in Object.FindObjectsOfType<ValuableObject>()) l.Add((v.name, v.transform));
        foreach (var h in Object.FindObjectsOfType<PlayerDeathHead>()) if (h.triggered) l.Add(("head " + h.playerAvatar?.playerName, h.transform));
        foreach (var e in Object.FindObjectsOfType<ExtractionPoint>()) l.Add((e.name, e.transform));
        foreach (var r in Object.FindObjectsOfType<RoomVolume>()) l.Add(("room " + r.name, r.transform));
        foreach (var e in Object.FindObjectsOfType<EnemyParent>()) l.Add(("enemy " + e.enemyName, e.transform));
        foreach (var i in Object.FindObjectsOfType<ItemAttributes>()) l.Add((i.name, i.transform));
        foreach (var b in Object.FindObjectsOfType<PhysGrabHinge>()) l.Add((b.transform.parent != null ? b.transform.parent.name : b.name, b.transform));
        return l;
    }

    public static Transform Find(string what)
    {
        what = what.Trim().ToLowerInvariant();
        if (what == "truck") what = "room truck";
        return Things().Where(x => x.name.ToLowerInvariant().Contains(what))
            .OrderBy(x => Vector3.Distance(x.t.position, Me.transform.position)).Select(x => x.t).FirstOrDefault();
    }

    /// <summary>Types a chat line through the game's own chat send.</summary>
    public static void Say(string text) => Me.ChatMessageSend(text);

    public static string Look(string what)
    {
        var t = Find(what);
        if (t == null) return "nothing called " + what;
        var c = t.GetComponentInChildren<Collider>();
        var to = (c != null && !c.isTrigger ? c.bounds.center : t.position + Vector3.up * 0.3f) - (Me.transform.position + Vector3.up * 1.5f);
        Me.transform.rotation = Quaternion.Euler(0, Quaternion.LookRotation(to).eulerAngles.y, 0);
        Me.localCamera.transform.rotation = Quaternion.LookRotation(to);
        CameraUtils.Instance.MainCamera.transform.position = Me.localCamera.transform.position;
        CameraUtils.Instance.MainCamera.transform.rotation = Me.localCamera.transform.rotation;
        return "looking at " + t.name;
    }

    public static string GoTo(string what)
    {
        var t = Find(what);
        if (t == null) return "nothing called " + what;
        var m = Me.GetComponent<PersonMover>() ?? Me.gameObject.AddComponent<PersonMover>();
        NavMesh.SamplePosition(t.position, out var hit, 50f, -1);
        m.goal = hit.position + (Me.transform.position - hit.position).normalized * 1f;
        return "walking to " + t.name;
    }

    public static string Grab(string what)
    {
        var t = Find(what);
        var o = t != null ? t.GetComponentInParent<PhysGrabObject>() : null;
        if (o == null) return "can't grab " + what;
        Me.transform.position = o.transform.position - (o.transform.position - Me.transform.position).normalized * 1.2f;
        o.GrabLink(Me.photonView.ViewID, 0, o.centerPoint, Vector3.forward, Vector3.up);
        return "holding " + o.name;
    }

    public static string Release() { Me.physGrabber.Let(); return "let go"; }

    public static string Status()
    {
        var sb = new StringBuilder();
        foreach (var p in GameDirector.instance.PlayerList.Where(p => p != null))
        {
            var held = p.physGrabber != null && p.physGrabber.grabbedPhysGrabObject != null ? p.physGrabber.grabbedPhysGrabObject.name : "nothing";
            var pos = p.isDisabled ? (p.playerDeathHead != null ? p.playerDeathHead.transform.position : p.transform.position) : p.transform.position;
            sb.AppendLine($"player {p.playerName} at {pos} health {p.playerHealth.health}/{p.playerHealth.maxHealth} {(p.isDisabled ? "dead" : "alive")} holding {held} color {(p.playerCosmetics.colorsEquipped.Length > 0 ? p.playerCosmetics.colorsEquipped[0] : -1)}");
        }
        foreach (var v in Object.FindObjectsOfType<ValuableObject>())
        {
            var inEp = v.physGrabObject.roomVolumeCheck != null && v.physGrabObject.roomVolumeCheck.inExtractionPoint;
            var inCart = Object.FindObjectsOfType<PhysGrabCart>().Any(c => c.itemsInCart.Contains(v.physGrabObject));
            sb.AppendLine($"valuable {v.name} at {v.transform.position} value ${v.dollarValueCurrent:0} mass {v.physGrabObject.rb.mass} {(inEp ? "in extraction" : inCart ? "in cart" : "loose")}");
        }
        foreach (var e in Object.FindObjectsOfType<ExtractionPoint>())
            sb.AppendLine($"extraction {e.name} {e.currentState} haul ${e.haulCurrent}/{e.haulGoal}");
        foreach (var e in Object.FindObjectsOfType<EnemyParent>())
            sb.AppendLine($"monster {e.enemyName} at {e.transform.position} {e.Enemy.CurrentState}");
        return sb.ToString().TrimEnd();
    }
}
