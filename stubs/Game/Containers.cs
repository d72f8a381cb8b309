// Stand-in for the game's furniture that opens: a chest in the library, its lid a PhysGrabHinge, holding a valuable that its sides and shut lid hide.
using UnityEngine;

public static partial class LevelBuilder
{
    static partial void Containers(Level.Kind kind)
    {
        if (kind == Level.Kind.Level) Chest(new Vector3(-15f, 0, 26f));
    }

    /// <summary>A chest standing on the floor at the given point, 1.2 x 0.5 x 1 m: a tray with a high back, and a lid hinged along the back (north) edge whose rim comes down over the front and sides; a valuable inside.</summary>
    private static void Chest(Vector3 at)
    {
        var chest = new GameObject("Chest");
        chest.transform.SetParent(Root.transform, false);
        chest.transform.position = at + Vector3.up * 0.255f;
        chest.AddComponent<MeshRenderer>().size = new Vector3(1.2f, 0.51f, 1f);
        var body = new[]
        {
            Box("Chest Back", at + new Vector3(0, 0.225f, 0.475f), new Vector3(1.2f, 0.45f, 0.05f), parent: chest.transform),
            Box("Chest Front", at + new Vector3(0, 0.05f, -0.43f), new Vector3(1.1f, 0.1f, 0.04f), parent: chest.transform),
            Box("Chest Side", at + new Vector3(-0.525f, 0.05f, 0), new Vector3(0.04f, 0.1f, 0.9f), parent: chest.transform),
            Box("Chest Side", at + new Vector3(0.525f, 0.05f, 0), new Vector3(0.04f, 0.1f, 0.9f), parent: chest.transform),
        };
        var lid = PhysGrabHinge.Make("Chest Lid", chest.transform, at + new Vector3(0, 0.46f, 0.5f), Vector3.right, new Vector3(1.2f, 0.06f, 1f), new Vector3(0, 0.03f, -0.5f), 0f, 100f);
        // The rim comes down outside the tray's low sides, so no line of sight gets in while it is shut.
        Rim(lid, 1, new Vector3(0, -0.21f, -0.475f), new Vector3(1.2f, 0.37f, 0.05f));
        Rim(lid, 2, new Vector3(-0.575f, -0.21f, -0.03f), new Vector3(0.05f, 0.37f, 0.94f));
        Rim(lid, 3, new Vector3(0.575f, -0.21f, -0.03f), new Vector3(0.05f, 0.37f, 0.94f));
        // As the joint does, the lid does not collide with the chest it is hinged to.
        foreach (var a in lid.GetComponentsInChildren<Collider>())
            foreach (var b in body) Physics.IgnoreCollision(a, b.GetComponent<Collider>());
        Valuable("Valuable Necklace", at + Vector3.up * 0.02f, 0.5f, 1100, new Vector3(0.25f, 0.12f, 0.25f));
    }

    private static void Rim(PhysGrabHinge lid, int id, Vector3 local, Vector3 size)
    {
        var go = Box("Chest Lid Rim", lid.transform.TransformPoint(local), size, "PhysGrabObjectHinge", false, lid.transform);
        var c = go.AddComponent<PhysGrabObjectCollider>(); c.physGrabObject = lid.physGrabObject; c.colliderID = id;
    }
}
