/*
 * Lets a bot pick up and drop physics objects and static grab objects through its own avatar's
 * grabber, sending the same grab RPCs a player's grab sends. Grab releases any current hold, picks
 * a hold point with PickPoint, checks the eye line with GrabLine and then hands off to GrabAt.
 * CanGrab and WhyNot run the same checks for planning and for logging. The held view ID, the
 * static-hold flag and the puller point live in BotInfo, and Apply keeps writing that point back
 * to the grabber.
 */
using Photon.Pun;
using UnityEngine;

namespace RepoBots
{
    // Grabbing and letting go for a bot, through its own grabber and the game's grab RPCs.
    internal static class BotGrab
    {
        /// <summary>
        /// Layers that can block a grab line; trigger colliders are left out separately by each
        /// raycast.
        /// </summary>
        private static readonly int BlockMask = LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");

        // The object this bot is holding, if any.
        public static PhysGrabObject Held(BotInfo info)
            => info.HeldView != 0 && PhotonView.Find(info.HeldView) is PhotonView pv ? pv.GetComponent<PhysGrabObject>() : null;

        /// <summary>
        /// Any current hold is released before the point is picked, so a failed pick or a blocked
        /// line still leaves the bot holding nothing.
        /// </summary>
        public static bool Grab(BotInfo info, PhysGrabObject obj, Vector3 eye, Collider area)
        {
            PhysGrabber g = info.Avatar.physGrabber;
            // A view ID of 0 gives the RPCs below nothing to address.
            if (!g || !obj || !obj.photonView || obj.photonView.ViewID == 0) return false;
            if (info.HeldView != 0) Release(info);
            if (!PickPoint(obj, eye, area, out Vector3 point, out PhysGrabObjectCollider best)) return false;
            if (!GrabLine(info, eye, point, obj.transform)) return false;
            return GrabAt(info, obj, point, best);
        }

        // Take hold of the object at the given point through the given collider.
        public static bool GrabAt(BotInfo info, PhysGrabObject obj, Vector3 point, PhysGrabObjectCollider collider)
        {
            PlayerAvatar a = info.Avatar;
            PhysGrabber g = a.physGrabber;
            if (!g || !obj || !collider || !obj.photonView || obj.photonView.ViewID == 0) return false;
            if (info.HeldView != 0) Release(info);
            Transform cam = a.localCamera.transform;
            // A sleeping body is made indestructible and has its break effects overridden for half
            // a second as the grab wakes it.
            if (obj.rb && obj.rb.IsSleeping()) { obj.OverrideIndestructible(0.5f); obj.OverrideBreakEffects(0.5f); }
            // The object's forward and up are passed to GrabLink in the camera's local space
            // rather than in world space.
            Vector3 relForward = cam.InverseTransformDirection(obj.transform.forward);
            Vector3 relUp = cam.InverseTransformDirection(obj.transform.up);
            int viewId = g.photonView.ViewID;
            // Apply reads info.Puller to keep the grabber pulling toward this point after the
            // grab.
            info.Puller = point;
            // The puller starts at the grab point, so the hold begins where the grab does.
            g.physGrabPointPullerPosition = point;
            obj.GrabLink(viewId, collider.colliderID, point, relForward, relUp);
            // The grab start goes to the master only, while the beam activation goes to every
            // client.
            obj.photonView.RPC("GrabStartedRPC", RpcTarget.MasterClient, viewId);
            g.photonView.RPC("PhysGrabBeamActivateRPC", RpcTarget.All);
            // HeldView is set only after the link and the RPCs; Held, Apply and Release all key
            // off it being non-zero.
            info.HeldView = obj.photonView.ViewID;
            return true;
        }

        // The solid collider closest to the area's centre (or to the eye), and the point to hold it by.
        public static bool PickPoint(PhysGrabObject obj, Vector3 eye, Collider area, out Vector3 point, out PhysGrabObjectCollider best)
        {
            Vector3 target = area != null ? area.bounds.center : eye;
            // If no collider qualifies, point is left at centerPoint but the method returns false.
            best = null; point = obj.centerPoint;
            float bestDist = float.MaxValue;
            foreach (PhysGrabObjectCollider pc in obj.GetComponentsInChildren<PhysGrabObjectCollider>())
            {
                Collider c = pc.GetComponent<Collider>();
                // Disabled colliders and triggers are not candidates.
                if (!c || !c.enabled || c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(target);
                float dist = (p - target).sqrMagnitude;
                // Squared distances rank the same as real ones: closest points 1 m and 2 m away
                // give 1 and 4, so the first collider wins.
                if (dist < bestDist) { bestDist = dist; best = pc; point = p; }
            }
            if (best == null) return false;
            // With an area, the hold point becomes the area's centre, not the surface point the
            // collider was chosen by; without one, an object whose room-volume size is under 0.5
            // is held by its chosen collider's bounds centre.
            if (area != null) point = area.bounds.center;
            else if (obj.roomVolumeCheck != null && obj.roomVolumeCheck.currentSize.magnitude < 0.5f)
                point = best.GetComponent<Collider>().bounds.center;
            return true;
        }

        /// <summary>
        /// True when nothing blocks, when the first blocking hit lies on the target, or when it is
        /// within 2 cm of the point; hits on the bot's own avatar or body are passed over, and a
        /// point under 1 cm from the eye counts as clear.
        /// </summary>
        public static bool GrabLine(BotInfo info, Vector3 eye, Vector3 point, Transform target)
        {
            Vector3 dir = point - eye;
            float len = dir.magnitude;
            if (len < 0.01f) return true;
            // The ray runs 5 cm past the point so the surface the point sits on is hit too, and
            // the hits are sorted because RaycastAll returns them unordered.
            RaycastHit[] hits = Physics.RaycastAll(eye, dir / len, len + 0.05f, BlockMask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            Transform own = info.Avatar.transform.root;
            foreach (RaycastHit h in hits)
            {
                Transform t = h.collider.transform;
                if (t.root == own) continue;
                if (info.Body != null && t.IsChildOf(info.Body.transform)) continue;
                if (target != null && t.IsChildOf(target)) return true;
                // With len 3.0 a hit at 2.99 passes (at least 2.98) while one at 2.5 blocks the
                // grab.
                return h.distance >= len - 0.02f;
            }
            return true;
        }

        // Why a grab from this eye position would fail, as text for the log.
        public static string WhyNot(BotInfo info, PhysGrabObject obj, Vector3 eye, float reach)
        {
            // No area is passed, so the point is the nearest solid surface to the eye, not an area
            // centre.
            if (!obj || !PickPoint(obj, eye, null, out Vector3 point, out var _)) return "no solid collider";
            float dist = (point - eye).magnitude;
            if (dist > reach) return $"{dist:0.0}m away, eye y {eye.y:0.0}, point y {point.y:0.0}";
            Vector3 dir = (point - eye) / dist;
            RaycastHit[] hits = Physics.RaycastAll(eye, dir, dist + 0.05f, BlockMask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            Transform own = info.Avatar.transform.root;
            foreach (RaycastHit hit in hits)
            {
                Transform t = hit.collider.transform;
                if (t.root == own) continue;
                if (info.Body != null && t.IsChildOf(info.Body.transform)) continue;
                if (t.IsChildOf(obj.transform)) continue;
                // Unlike GrabLine there is no 2 cm tolerance here: the first hit on anything but
                // the target, the bot or its body is reported.
                return $"blocked by {t.name} under {t.root.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}) at {hit.distance:0.00} of {dist:0.00}m";
            }
            return "clear now";
        }

        // Somewhere this character could stand and take hold: close enough and a clear eye line.
        public static bool CanGrab(BotInfo info, PhysGrabObject obj, Vector3 eye, Collider area, float reach)
        {
            if (!obj || !PickPoint(obj, eye, area, out Vector3 point, out var _)) return false;
            // Reach is measured to the point PickPoint returns, which is the area centre whenever
            // an area is given.
            return (point - eye).magnitude <= reach && GrabLine(info, eye, point, obj.transform);
        }

        /// <summary>
        /// Drops the object held through HeldView; HeldView is zeroed before any early return, so
        /// the bot counts as empty-handed even when it has no grabber.
        /// </summary>
        public static void Release(BotInfo info)
        {
            PlayerAvatar avatar = info.Avatar;
            PhysGrabber g = avatar != null ? avatar.physGrabber : null;
            // Held reads HeldView, so it must be looked up before the next line clears it.
            PhysGrabObject obj = Held(info);
            info.HeldView = 0;
            if (g == null) return;
            // Leave the puller where the grab point is, so nothing is yanked on release.
            if (g.physGrabPoint != null) g.physGrabPointPullerPosition = g.physGrabPoint.position;
            // The end of the grab is sent only when the held object can still be found; the beam
            // is turned off and local state cleared in either case.
            if (obj != null && obj.photonView) obj.photonView.RPC("GrabEndedRPC", RpcTarget.MasterClient, g.photonView.ViewID);
            g.photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.All);
            ClearLocal(g);
        }

        // Clears the grabber's local hold state.
        public static void ClearLocal(PhysGrabber g)
        {
            g.grabbed = false;
            g.grabbedObject = null;
            g.grabbedObjectTransform = null;
            g.grabbedPhysGrabObject = null;
        }

        // A static grab object is held the same way, through its own grab link.
        public static void GrabStatic(BotInfo info, StaticGrabObject sgo, Vector3 point)
        {
            // No view ID or current-hold check here; a static hold is tracked by HoldingStatic,
            // not by HeldView.
            PhysGrabber g = info.Avatar.physGrabber;
            if (!g || !sgo) return;
            int viewId = g.photonView.ViewID;
            info.Puller = point;
            g.physGrabPointPullerPosition = point;
            sgo.GrabLink(viewId, point);
            sgo.photonView.RPC("GrabStartedRPC", RpcTarget.MasterClient, viewId);
            g.photonView.RPC("PhysGrabBeamActivateRPC", RpcTarget.All);
            info.HoldingStatic = true;
        }

        public static void ReleaseStatic(BotInfo info, StaticGrabObject sgo)
        {
            // HoldingStatic is cleared before the grabber check, so the flag drops even when there
            // is no grabber.
            PhysGrabber g = info.Avatar != null ? info.Avatar.physGrabber : null;
            info.HoldingStatic = false;
            if (g == null) return;
            if (sgo != null) sgo.photonView.RPC("GrabEndedRPC", RpcTarget.MasterClient, g.photonView.ViewID);
            g.photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.All);
            ClearLocal(g);
        }

        // Keeps the bot's grabber pulling toward the point it holds.
        public static void Apply(BotInfo info)
        {
            PhysGrabber g = info.Avatar != null ? info.Avatar.physGrabber : null;
            if (g == null) return;
            if (info.HeldView != 0 || info.HoldingStatic)
            {
                // Both the pull position field and the puller transform are set to the stored
                // point, whichever of them the grabber reads.
                g.physGrabPointPullerPosition = info.Puller;
                if (g.physGrabPointPuller != null) g.physGrabPointPuller.position = info.Puller;
            }
            else if (g.grabbed && !PhotonNetwork.IsMasterClient)
            {
                // Off the master a bot's grabber holds nothing of its own; clear what is left over.
                ClearLocal(g);
            }
        }
    }
}
