// Stand-in for the game's truck at a level's end: which room a player or thing stands in (RoomVolumeCheck), the truck screen a player grabs, and the countdown that leaves those outside behind.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class RoomVolume
{
    public static readonly List<RoomVolume> All = new();
    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);
}

public partial class RoomVolumeCheck
{
    /// <summary>The rooms whose volume holds this object; in the truck when one of them is the truck.</summary>
    private void Update() => Check();
    public void Check()
    {
        var at = transform.position + Vector3.up * 0.3f;
        CurrentRooms.Clear();
        CurrentRooms.AddRange(RoomVolume.All.Where(r => r != null && r.GetComponent<Collider>().bounds.Contains(at)));
        inTruck = CurrentRooms.Any(r => r.Truck);
    }
}

public partial class TruckScreenText
{
    /// <summary>The screen can be grabbed (a player holds it to type on it).</summary>
    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("StaticGrabObject");
        var box = gameObject.AddComponent<BoxCollider>(); box.size = new Vector3(1f, 0.6f, 0.1f); box.isTrigger = true;
        gameObject.AddComponent<StaticGrabObject>().colliderTransform = transform;
    }

    /// <summary>Players are still outside: the screen counts down, those outside are destroyed, then the truck leaves.</summary>
    public IEnumerator LeaveWithSlackers()
    {
        playerChatBoxState = PlayerChatBoxState.LockedDestroySlackers;
        Debug.Sink("[truck] players are outside: the truck leaves in 5 seconds");
        yield return new WaitForSeconds(5f);
        photonView.RPC("SelfDestructPlayersOutsideTruckRPC", RpcTarget.All);
        yield return new WaitForSeconds(15f);
        Game.NextLevel();
    }
}
