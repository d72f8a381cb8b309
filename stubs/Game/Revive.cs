// Stand-in for the game's death head (PlayerDeathHead): where it lies (in the truck, in an extraction point), and the revive once it has been a second in the truck or an active extraction point.
using System.Linq;
using UnityEngine;

public partial class PlayerDeathHead
{
    private float _insideSince = -1f;

    private void Update()
    {
        if (!triggered || playerAvatar == null || !playerAvatar.isDisabled) { _insideSince = -1f; return; }
        var at = physGrabObject != null ? physGrabObject.centerPoint : transform.position;
        inTruck = RoomVolume.All.Any(r => r != null && r.Truck && r.GetComponent<Collider>().bounds.Contains(at));
        var ep = RoundDirector.instance != null ? RoundDirector.instance.extractionPointList.Select(g => g != null ? g.GetComponent<ExtractionPoint>() : null).FirstOrDefault(e => RoundDirector.Inside(e, at)) : null;
        inExtractionPoint = ep != null;
        if (!inTruck && (ep == null || ep.currentState != ExtractionPoint.State.Active)) { _insideSince = -1f; return; }
        if (_insideSince < 0f) _insideSince = Time.time;
        if (Time.time - _insideSince >= 1f && SemiFunc.IsMasterClientOrSingleplayer()) playerAvatar.Revive(at);
    }
}
