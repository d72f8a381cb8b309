// Stand-in for the game's cart (PhysGrabCart): its grab object, body, handle with grab area and inCart volume; what lies in the volume is counted and rides along; whoever grabs it pulls it (by the handle, it goes the way the holder faces).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static partial class LevelBuilder
{
    static partial void Carts(Level.Kind kind)
    {
        if (kind == Level.Kind.Level) Cart("Cart", new Vector3(0, 0, 8));
    }

    public static PhysGrabCart Cart(string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObjectCart") };
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        // The floor of the cart rides on wheels 0.2 above the ground; the cart moves itself, so its body is kinematic.
        var pgo = Prefabs.Grabbable(go, 8f, new Vector3(1f, 0.1f, 1.4f));
        go.GetComponent<BoxCollider>().center = new Vector3(0, 0.25f, 0);
        pgo.rb.isKinematic = true;
        var handle = Box("Handle", at + new Vector3(0, 0.9f, -0.85f), new Vector3(0.9f, 0.06f, 0.06f), "PhysGrabObjectCart", parent: go.transform);
        var hc = handle.AddComponent<PhysGrabObjectCollider>(); hc.physGrabObject = pgo; hc.colliderID = 1;
        var area = Box("Grab Area", handle.transform.position, new Vector3(1f, 0.3f, 0.3f), "PhysGrabObjectCart", true, go.transform);
        var inCart = new GameObject("In Cart").transform;
        inCart.SetParent(go.transform, false);
        inCart.localPosition = new Vector3(0, 0.55f, 0); inCart.localScale = new Vector3(0.9f, 0.5f, 1.2f);
        var c = go.AddComponent<PhysGrabCart>();
        c.physGrabObject = pgo; c.rb = pgo.rb; c.handlePoint = handle.transform; c.inCart = inCart;
        c.physGrabObjectGrabArea = go.AddComponent<PhysGrabObjectGrabArea>();
        c.physGrabObjectGrabArea.grabAreas.Add(new PhysGrabObjectGrabArea.GrabArea { grabAreaTransform = area.transform, grabAreaColliders = { area.GetComponent<Collider>() } });
        return c;
    }
}

public partial class PhysGrabCart
{
    private PhysGrabber _holder;
    private float _reach;

    private void FixedUpdate()
    {
        // Who holds it by the handle (the grab area) puts it in handle mode.
        var area = physGrabObjectGrabArea.grabAreas[0];
        var box = area.grabAreaColliders[0].bounds; box.Expand(0.2f);
        area.listOfGrabbers = physGrabObject.playerGrabbing.Where(g => g != null && g.physGrabPoint != null && box.Contains(g.physGrabPoint.position)).ToList();
        physGrabObjectGrabArea.listOfAllGrabbers = area.listOfGrabbers.ToList();
        cartActive = area.listOfGrabbers.Count > 0;
        var holder = cartActive ? area.listOfGrabbers[0] : physGrabObject.playerGrabbing.FirstOrDefault(g => g != null);
        if (holder != _holder) { _holder = holder; _reach = 0; }

        // Pulled by its holder: on the handle, kept ahead of the holder the way they face; held elsewhere, it trails at the distance it was grabbed from.
        var was = transform.position; var wasRot = transform.rotation;
        var v = Vector3.zero;
        if (holder != null)
        {
            var from = holder.transform.position; from.y = was.y;
            if (_reach == 0) _reach = cartActive ? 1.7f : Mathf.Max(1.2f, (was - from).magnitude);
            var dir = cartActive ? holder.transform.forward : was - from; dir.y = 0;
            if (dir.sqrMagnitude > 1e-4f)
            {
                v = Vector3.ClampMagnitude((from + dir.normalized * _reach - was) * 10f, 4f);
                if (cartActive) transform.rotation = Quaternion.RotateTowards(wasRot, Quaternion.LookRotation(dir), 180f * Time.deltaTime);
            }
        }
        rb.velocity = v;
        transform.position = was + v * Time.deltaTime;

        // What lay in it rides along (unless someone holds it); then what lies in it now is counted.
        var turn = transform.rotation * Quaternion.Inverse(wasRot);
        foreach (var o in itemsInCart)
            if (o != null && o.playerGrabbing.Count == 0) o.transform.position = transform.position + turn * (o.transform.position - was);
        var now = Object.FindObjectsOfType<PhysGrabObject>().Where(o => o != physGrabObject && Holds(o.centerPoint)).ToList();
        foreach (var o in itemsInCart.Concat(now)) if (o != null && o.impactDetector != null) o.impactDetector.inCart = now.Contains(o);
        itemsInCart = now;
        itemsInCartCount = now.Count;
        haulCurrent = (int)now.Sum(o => o.GetComponent<ValuableObject>() is ValuableObject vo ? vo.dollarValueCurrent : 0);
        physGrabObject.roomVolumeCheck.inExtractionPoint = RoundDirector.instance != null
            && RoundDirector.instance.extractionPointList.Any(g => g != null && RoundDirector.Inside(g.GetComponent<ExtractionPoint>(), transform.position));
    }

    private bool Holds(Vector3 p)
    {
        var l = inCart.InverseTransformPoint(p);
        return Mathf.Abs(l.x) <= 0.5f && Mathf.Abs(l.y) <= 0.6f && Mathf.Abs(l.z) <= 0.5f;
    }
}
