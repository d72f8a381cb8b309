// Stand-in for the game's player cosmetics setup: when an avatar or its head starts, each client sets up that player's cosmetics and colours from what the player picked; a player whose client sent no picks (a bot) gets none (null).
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
        SetupCosmetics(null);
        SetupColors(null);
    }
}
