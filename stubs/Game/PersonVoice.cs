// Stand-in for the person speaking into the game's mic and pressing its mute toggle, and for a guest in the room speaking into theirs.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Windows.Speech;

public static partial class Person
{
    /// <summary>The person says a phrase into the microphone.</summary>
    public static string Speak(string phrase) { DictationRecognizer.Say(phrase); return null; }

    /// <summary>Toggles the game's mic mute.</summary>
    public static string Mute(string arg)
    {
        DataDirector.instance.toggleMute = !DataDirector.instance.toggleMute;
        return DataDirector.instance.toggleMute ? "mic muted" : "mic open";
    }

    /// <summary>A guest (an avatar of another client, made on first use) says a phrase into their mic: their client
    /// hears it and sends what it raises to the master client, which gets it as a guest's event.</summary>
    public static string GuestSpeak(string phrase)
    {
        var guest = GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.playerName == "Guest");
        if (guest == null)
        {
            var actor = PhotonNetwork.AddPlayer("Guest").ActorNumber;
            guest = PhotonNetwork.Instantiate(NetworkManager.instance.playerAvatarPrefab.name, Vector3.zero, Quaternion.identity, 0).GetComponent<PlayerAvatar>();
            guest.photonView.OwnerActorNr = guest.photonView.ControllerActorNr = actor;
            guest.playerName = "Guest";
            guest.Spawn(Me.transform.position + Vector3.right * 2f, Quaternion.identity);
            Prefabs.Outfit(guest, false);
        }
        var sent = PhotonNetwork.SentEvents.Count;
        PhotonNetwork.SetMaster(false);
        DictationRecognizer.Say(phrase);
        PhotonNetwork.SetMaster(true);
        var events = PhotonNetwork.SentEvents.Skip(sent).Where(e => e.options?.Receivers == ReceiverGroup.MasterClient).ToList();
        foreach (var e in events)
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = e.code, CustomData = e.content, Sender = guest.photonView.OwnerActorNr });
        return events.Count == 0 ? "the guest's client sent nothing" : string.Join("\n", events.Select(e => $"the host got event {e.code} from the guest"));
    }
}
