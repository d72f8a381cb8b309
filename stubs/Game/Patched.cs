// Stand-in for the game's methods that src patches, with the parameter names the patches bind.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemyHunter { [PunRPC, MethodImpl(MethodImplOptions.NoInlining)] public void ShootRPC(Vector3 _hitPosition) { } }
public partial class HurtCollider
{
    /// <summary>Hurts and shoves the player, where that player's own client runs (its view is mine).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (!_player.photonView.IsMine) return;
        _player.playerHealth.Hurt(playerKill ? _player.playerHealth.health : playerDamage, !playerKill);
        PlayerController.instance?.ForceImpulse((_player.transform.position - transform.position).normalized * 4f);
    }
}
public partial class PlayerAvatar : IPunObservable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) { if (stream.IsWriting) { stream.SendNext(transform.position); stream.SendNext(transform.rotation); } }
}
public partial class PlayerLocalCamera : IPunObservable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) { if (stream.IsWriting) stream.SendNext(transform.rotation); }
}
public partial class PlayerController { [MethodImpl(MethodImplOptions.NoInlining)] public void ForceImpulse(Vector3 force) { } }
public partial class PlayerTumble { [MethodImpl(MethodImplOptions.NoInlining)] public void BreakImpact() { } }
public partial class PlayerVoiceChat
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OverrideHearSelf(float _time, float _volume) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDebug() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleMixer(bool _lobby, bool _distorted) { }
}
