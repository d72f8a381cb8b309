/*
 * Tests how the host sends bot state to guests through its own event instead of the game's
 * serialisation. Each event holds an int array of bot view ids and a float array with fourteen
 * floats per bot, sent to the other clients twenty times a second. AsGuest turns this client into
 * a guest and runs an optional setup step. It then delivers a state event as if it came from the
 * master, runs the check, and always turns back into the host. LastSent unpacks the latest state
 * event sent.
 */
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class SyncTests
{
    private static (int[] ids, float[] f) LastSent()
    {
        // The content is an object array holding the ids first and the floats second.
        var data = (object[])PhotonNetwork.SentEvents.Last(e => e.code == BotNet.StateEvent).content;
        return ((int[])data[0], (float[])data[1]);
    }

    private static void AsGuest(object content, System.Action check, System.Action before = null)
    {
        PhotonNetwork.SetMaster(false);
        try
        {
            before?.Invoke();
            // The sender is the master's actor number, so the event reads as coming from the host.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = BotNet.StateEvent, CustomData = content, Sender = PhotonNetwork.MasterClient.ActorNumber });
            check();
        }
        finally { PhotonNetwork.SetMaster(true); }
    }

    [Fact]
    public void GamesOwnSerializationSkipsBots()
    {
        GameFixture.HostLevel(1);
        var bot = BotRegistry.Bots.Values.First().Avatar.photonView;
        var since = Time.time;
        Engine.Run(1f);
        var sent = PhotonNetwork.SentSerialized.Where(s => s.at > since).ToList();
        Assert.Contains(sent, s => s.view == Person.Me.photonView && s.observed is PlayerLocalCamera);
        Assert.DoesNotContain(sent, s => s.view == bot);
    }

    [Fact]
    public void HostSendsBotStateTwentyTimesASecondAndGuestAppliesIt()
    {
        GameFixture.HostLevel(2);
        // Waits up to 40 seconds until some bot holds something, so the held-object slots carry
        // real values.
        for (int i = 0; i < 40 && BotRegistry.Bots.Values.All(b => b.HeldView == 0); i++) Engine.Run(1f);
        var recent = PhotonNetwork.SentEvents.Where(e => e.code == BotNet.StateEvent && e.at >= Time.time - 1f).ToList();
        Assert.InRange(recent.Count, 15, 21); // one every 50 ms: every 3rd frame at 60 a second, or the 4th where float time falls just short
        Assert.All(recent, e => Assert.Equal(ReceiverGroup.Others, e.options.Receivers));
        var (ids, f) = LastSent();
        var avatars = ids.Select(id => PhotonView.Find(id).GetComponent<PlayerAvatar>()).ToArray();
        Assert.Equal(BotRegistry.Bots.Keys.OrderBy(a => a.playerName), avatars.OrderBy(a => a.playerName));
        for (int i = 0; i < ids.Length; i++)
            Assert.True(Vector3.Distance(avatars[i].transform.position, new Vector3(f[i * 14], f[i * 14 + 1], f[i * 14 + 2])) < 0.3f);
        Assert.All(BotRegistry.Bots.Values.SelectMany(b => b.Views), v => Assert.False(v.IsMine));
        // Float 9 is the held view id, where zero means empty hands, so this finds the first bot
        // that is carrying something.
        int held = Enumerable.Range(0, ids.Length).First(i => f[i * 14 + 9] != 0);

        AsGuest(new object[] { ids, f }, () =>
        {
            Engine.Run(0.5f);
            for (int i = 0; i < ids.Length; i++)
            {
                Assert.True(Vector3.Distance(avatars[i].transform.position, new Vector3(f[i * 14], f[i * 14 + 1], f[i * 14 + 2])) < 0.3f);
                // Float 8 holds flag bits, and the bit with value 4 is crouching.
                Assert.Equal(((int)f[i * 14 + 8] & 4) != 0, avatars[i].isCrouching);
            }
            var g = avatars[held].physGrabber;
            Assert.Equal(new Vector3(f[held * 14 + 10], f[held * 14 + 11], f[held * 14 + 12]), g.physGrabPointPullerPosition);
            Assert.Equal(PhotonView.Find((int)f[held * 14 + 9]).gameObject, g.grabbedObject);
        }, () => { foreach (var a in avatars) { a.transform.position = a.clientPosition = new Vector3(0, 0, -20); a.isCrouching = true; } });
    }

    [Fact]
    public void StateLayoutRoundTripsAndUnknownViewIsIgnored()
    {
        GameFixture.HostLevel(1);
        var info = BotRegistry.Bots.Values.Single();
        void Set(Vector3 p, bool on)
        {
            // Every field gets a distinct value derived from p, so two swapped slots in the layout
            // would change State.
            info.Position = p; info.Yaw = p.x; info.Pitch = p.y; info.Velocity = p * 2; info.HeldView = on ? 4321 : 0; info.Puller = p * 3;
            info.Moving = info.Crouching = info.Grounded = on;
            info.Sprinting = info.Crawling = info.HoldingStatic = !on;
        }
        string State() => $"{info.Position} {info.Yaw} {info.Pitch} {info.Velocity} {info.HeldView} {info.Puller} {info.Moving}{info.Sprinting}{info.Crouching}{info.Crawling}{info.Grounded}{info.HoldingStatic}";
        var send = typeof(BotNet).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static);

        Set(new Vector3(1, 2, 3), true);
        var sent = State();
        send.Invoke(null, null);
        var (ids, f) = LastSent();
        // One bot gives exactly one 14-float block.
        Assert.Equal(14, f.Length);
        Set(Vector3.zero, false);
        // After the fields are cleared, applying the sent event must rebuild the identical state
        // string.
        AsGuest(new object[] { ids, f }, () => Assert.Equal(sent, State()));

        Set(Vector3.zero, false);
        var before = State();
        // An id that matches no bot changes nothing.
        AsGuest(new object[] { new[] { 987654 }, f }, () => Assert.Equal(before, State()));
    }
}
