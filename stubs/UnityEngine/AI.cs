// Stand-in for UnityEngine.AI's NavMesh queries over registered walkable boxes, and SceneManagement (not Unity's code): written from NorsaVel's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Walkable space is only registered boxes, and areaMask is ignored; CalculatePath returns a
    /// straight two-corner line between ends snapped within 2 units, unlike Unity's baked NavMesh
    /// routing.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<Bounds> areas = new List<Bounds>();
        public static void AddWalkableArea(Bounds area) => areas.Add(area);
        public static void ClearAreas() => areas.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity), distance = Mathf.Infinity };
            foreach (var b in areas)
            {
                Vector3 p = b.ClosestPoint(sourcePosition);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < hit.distance) hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true };
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0];
            if (!SamplePosition(sourcePosition, out var a, 2f, areaMask) || !SamplePosition(targetPosition, out var b, 2f, areaMask)) return false;
            path.corners = new[] { a.position, b.position };
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
