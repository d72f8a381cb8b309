// Stand-in for the game's player cosmetics setup: when an avatar or its head starts, each client sets up that player's cosmetics and colours from what the player picked; a player whose client sent no picks (a bot) gets none (null), another client's player the plain defaults.
using UnityEngine;

public partial class PlayerCosmetics
{
    private void Awake()
    {
        var a = GetComponent<PlayerAvatar>();
        if (a != null && deathHead == null) { playerAvatarVisuals = gameObject.AddComponent<PlayerAvatarVisuals>(); playerAvatarVisuals.playerAvatar = a; }
    }

    private void Start()
    {
        var owner = deathHead != null ? deathHead.playerAvatar : playerAvatarVisuals != null ? playerAvatarVisuals.playerAvatar : null;
        if (owner == null || owner.isLocal) return;
        // Another client's player (a guest) comes with the game's plain default picks.
        bool guest = owner.photonView.OwnerActorNr != Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        SetupCosmetics(guest ? new System.Collections.Generic.List<int>() : null);
        SetupColors(guest ? new int[4] : null);
    }
}
