// Stand-in for what crosses the network: the sync events this host sent (Photon's RaiseEvent record, decoded), and the same event handed to a guest's client as the guest would get it.
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public static partial class Person
{
    private const byte BotState = 147;

    /// <summary>`net`: the host's sync events in the last second and the last one decoded; `net guest`: that event handed to a guest, and where the guest's avatars then are.</summary>
    public static string Net(string arg)
    {
        var sent = PhotonNetwork.SentEvents.Where(e => e.code == BotState).ToList();
        if (sent.Count == 0) return "no sync events sent";
        var last = sent[^1];
        var sb = new StringBuilder();
        if (arg.Trim() == "guest")
        {
            PhotonNetwork.SetMaster(false);
            try
            {
                PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = last.code, CustomData = last.content, Sender = PhotonNetwork.MasterClient.ActorNumber });
                Engine.Run(0.5f);
                foreach (var id in (int[])((object[])last.content)[0])
                {
                    var a = PhotonView.Find(id)?.GetComponent<PlayerAvatar>();
                    if (a == null) continue;
                    var held = a.physGrabber.grabbedObject != null ? a.physGrabber.grabbedObject.name : "nothing";
                    sb.AppendLine($"guest sees {a.playerName} at {a.transform.position} yaw {a.transform.rotation.eulerAngles.y:0} {Posture(a.isMoving, a.isSprinting, a.isCrouching, a.isCrawling, a.isGrounded)} holding {held} pulled to {a.physGrabber.physGrabPointPullerPosition}");
                }
            }
            finally { PhotonNetwork.SetMaster(true); }
            return sb.ToString().TrimEnd();
        }
        sb.AppendLine($"{sent.Count(e => e.at >= Time.time - 1f)} sync events in the last second, to {last.options.Receivers}");
        var data = (object[])last.content;
        var ids = (int[])data[0];
        var f = (float[])data[1];
        for (int i = 0; i < ids.Length; i++)
        {
            int o = i * 14, flags = (int)f[o + 8];
            var name = PhotonView.Find(ids[i])?.GetComponent<PlayerAvatar>()?.playerName ?? "?";
            sb.AppendLine($"view {ids[i]} ({name}) at {new Vector3(f[o], f[o + 1], f[o + 2])} yaw {f[o + 3]:0} pitch {f[o + 4]:0} velocity {new Vector3(f[o + 5], f[o + 6], f[o + 7])} "
                + $"{Posture((flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, (flags & 16) != 0)} holding view {f[o + 9]:0} pulled to {new Vector3(f[o + 10], f[o + 11], f[o + 12])} static {f[o + 13]:0}");
        }
        return sb.ToString().TrimEnd();
    }

    private static string Posture(bool moving, bool sprinting, bool crouching, bool crawling, bool grounded) =>
        (crawling ? "crawling" : crouching ? "crouching" : "standing") + (sprinting ? " sprinting" : moving ? " moving" : " still") + (grounded ? " grounded" : " in the air");
}
