// Stand-in for what the person sees of the level's rooms and hinged things: the map's explored rooms, and how far each door and lid stands open.
using System.Linq;
using UnityEngine;

public static partial class Person
{
    public static string Rooms(string arg) =>
        string.Join("\n", Object.FindObjectsOfType<RoomVolume>().Select(r => $"room {r.name} {(r.Explored ? "explored" : "not explored")}"));

    public static string Hinges(string arg) =>
        string.Join("\n", Object.FindObjectsOfType<PhysGrabHinge>().Select(h => $"{h.name} of {h.transform.parent.name} at {h.joint.angle:0}°"));
}
