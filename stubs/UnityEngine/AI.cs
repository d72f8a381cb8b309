// Stand-in for UnityEngine.AI's NavMesh: the floor is a set of boxes the level registers; a path is the straight line between two floor points.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public bool hit;
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => points;
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>The walkable floor: flat boxes (their top face is the floor).</summary>
        public static readonly List<Bounds> Floors = new();

        private static bool Nearest(Vector3 p, out Vector3 best, out Bounds area)
        {
            best = default; area = default;
            float bd = float.MaxValue;
            foreach (var f in Floors)
            {
                var q = new Vector3(Mathf.Clamp(p.x, f.min.x, f.max.x), f.max.y, Mathf.Clamp(p.z, f.min.z, f.max.z));
                var d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; area = f; }
            }
            return bd < float.MaxValue;
        }

        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Nearest(p, out var q, out _) || (q - p).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = q, normal = Vector3.up, distance = (q - p).magnitude, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
        {
            // Unlike Unity, which searches the navigation mesh and can give a partial or invalid
            // path, this stub ignores Floors and areaMask and always returns a two-corner straight
            // line marked PathComplete.
            path.points = new[] { from, to };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!Nearest(p, out var q, out var f)) return false;
            float dx0 = q.x - f.min.x, dx1 = f.max.x - q.x, dz0 = q.z - f.min.z, dz1 = f.max.z - q.z;
            float m = Mathf.Min(Mathf.Min(dx0, dx1), Mathf.Min(dz0, dz1));
            Vector3 e = q, n;
            if (m == dx0) { e.x = f.min.x; n = Vector3.right; }
            else if (m == dx1) { e.x = f.max.x; n = Vector3.left; }
            else if (m == dz0) { e.z = f.min.z; n = Vector3.forward; }
            else { e.z = f.max.z; n = Vector3.back; }
            hit = new NavMeshHit { position = e, normal = n, distance = (e - p).magnitude, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool isStopped;
        public Vector3 destination;
        /// <summary>
        /// This stub only stores the target and returns true; unlike Unity's agent, nothing here
        /// ever moves the object toward it.
        /// </summary>
        public bool SetDestination(Vector3 p) { destination = p; return true; }
    }
}
