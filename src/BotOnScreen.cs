/*
 * Fills in each enemy's per-player on-screen and culled flags for bots, which have no camera. At
 * most every 0.2 s, Tick uses the host camera's field of view and aspect (70° and 16:9 if there is
 * none) for a virtual view from each bot's eye. It then tests each enemy's on-screen points
 * against that view. A point inside the padded frustum clears "culled", and a raycast from the
 * point to the eye decides "on screen". Only entries already in the enemy's `OnScreenPlayer`
 * dictionary are overwritten. A disabled or tumbling bot reads as off-screen and culled.
 */
using Photon.Pun;
using UnityEngine;

namespace RepoBots;

// The enemy AI's targeting path reads each player's OnScreenPlayer flag. Bots have no
// camera, so the host works the flag out for them from each bot's own eye.

internal static class BotOnScreen
{
    /// <summary>
    /// Next Time.time at which Tick does work; the check runs at most five times a second.
    /// </summary>
    private static float _nextAt;

    public static void Tick()
    {
        if (!PhotonNetwork.IsMasterClient || Time.time < _nextAt) return;
        _nextAt = Time.time + 0.2f;
        if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null || BotRegistry.Bots.Count == 0) return;

        var cam = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        float fov = cam != null ? cam.fieldOfView : 70f;
        float aspect = cam != null && cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
        // Half-angle tangents of the frustum. Example: fov 70 gives tanV ≈ 0.700, times 16/9 gives
        // tanH ≈ 1.245.
        float tanV = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        float tanH = tanV * aspect;

        foreach (var enemyParent in EnemyDirector.instance.enemiesSpawned)
        {
            var enemy = enemyParent != null ? enemyParent.Enemy : null;
            if (enemy == null || !enemy.HasOnScreen || enemy.OnScreen == null) continue;
            if (!enemy.gameObject.activeInHierarchy) continue;
            var os = enemy.OnScreen;

            foreach (var info in BotRegistry.Bots.Values)
            {
                var avatar = info.Avatar;
                if (avatar == null || avatar.photonView == null) continue;
                int id = avatar.photonView.ViewID;
                // Bots the enemy isn't tracking are left alone rather than added.
                if (!os.OnScreenPlayer.ContainsKey(id)) continue;

                // Defaults used when the bot is down or tumbling: not seen and culled.
                bool on = false, culled = true;
                if (!avatar.isDisabled && !avatar.isTumbling)
                    Check(os, enemy, info, tanH, tanV, out on, out culled);

                os.OnScreenPlayer[id] = on;
                os.CulledPlayer[id] = culled;
            }
        }
    }

    private static void Check(EnemyOnScreen os, Enemy e, BotInfo info, float tanH, float tanV, out bool on, out bool culled)
    {
        on = false;
        culled = true;
        // The body's own eye rather than the capsule's middle, which sits well below it.
        var eye = info.Position + Vector3.up * (info.Crawling ? 0.45f : info.Crouching ? 1f : 1.5f);
        // Inverse of the bot's look rotation, turning world offsets into eye space with +z
        // forward.
        var inverse = Quaternion.Inverse(Quaternion.Euler(info.Pitch, info.Yaw, 0f));
        var points = os.points;
        if (points == null) return;

        foreach (var t in points)
        {
            if (t == null) continue;
            var wp = t.position;
            if (Vector3.Distance(wp, eye) > os.maxDistance) continue;
            var local = inverse * (wp - eye);
            // Points behind or almost at the eye are skipped, which also avoids dividing by near
            // zero.
            if (local.z <= 0.05f) continue;
            // Normalised screen position where ±1 is the frustum edge. Example: local (1, 0, 2)
            // with tanH 1.245 gives hx ≈ 0.40, inside.
            float hx = local.x / (local.z * tanH);
            float hy = local.y / (local.z * tanV);
            // Padding widens the accepted range on each side by twice its value.
            if (hx < -1f - 2f * os.paddingWidth || hx > 1f + 2f * os.paddingWidth) continue;
            if (hy < -1f - 2f * os.paddingHeight || hy > 1f + 2f * os.paddingHeight) continue;
            // In the frustum is enough to uncull, even if a wall then blocks the view.
            culled = false;
            if (!ClearToward(wp, eye, e, info)) continue;
            on = true;
            return;
        }
    }

    // A wall somewhere between the enemy's point and the bot's eye turns the bot
    // off, same as a person.
    private static readonly RaycastHit[] Hits = new RaycastHit[16]; // RaycastNonAlloc

    private static bool ClearToward(Vector3 from, Vector3 eye, Enemy e, BotInfo info)
    {
        var d = eye - from;
        // The ray is capped at 12 m, so blockers farther than that from the enemy's point are
        // ignored.
        float dist = Mathf.Min(d.magnitude, 12f);
        int count = Physics.RaycastNonAlloc(from, d.normalized, Hits, dist, (int)e.VisionMask, QueryTriggerInteraction.Ignore);
        var mine = info.Avatar != null ? info.Avatar.transform.root : null;
        for (int i = 0; i < count; i++)
        {
            var t = Hits[i].transform;
            // The enemy's own body, enemy rigidbodies, the bot's avatar and body and other players
            // are all skipped; any other hit blocks the view.
            if (t == null || t.root == e.transform.root) continue;
            if (t.GetComponentInParent<EnemyRigidbody>() != null) continue;
            if (t.root == mine) continue;
            if (info.Body != null && t.root == info.Body.transform.root) continue;
            // Other players don't block lines of sight.
            if (t.CompareTag("Player") || t.GetComponentInParent<PlayerTumble>() != null) continue;
            return false;
        }
        return true;
    }
}
