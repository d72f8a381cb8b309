// Stand-in for the game's room map: a room a player walks into is marked explored (RoomVolume.Explored), and the map tool a player takes out (MapToolController).
using Photon.Pun;
using UnityEngine;

public partial class RoomVolume
{
    private void Update()
    {
        if (Explored || GameDirector.instance == null) return;
        var room = GetComponent<Collider>().bounds;
        foreach (var p in GameDirector.instance.PlayerList)
            if (p != null && !p.isDisabled && room.Contains(p.transform.position + Vector3.up * 0.5f)) { Explored = true; return; }
    }
}

public partial class MapToolController
{
    public bool Active;
    [PunRPC]
    public void SetActiveRPC(bool active)
    {
        if (Active == active) return;
        Active = active;
        var who = GetComponentInParent<PlayerAvatar>();
        Debug.Sink($"[map] {(who != null ? who.playerName : name)} {(active ? "takes out" : "puts away")} the map");
    }
}
