// Stand-in for the Unity engine's navigation (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshAgent).
// Plain: the walkable world is the set of surfaces the host registers (flat boxes), or everywhere
// when none is registered, and an agent walks straight toward its destination each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Walkable boxes; a point is snapped onto the nearest box's top.</summary>
        public static readonly List<Bounds> Surfaces = new List<Bounds>();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (Surfaces.Count == 0)
            {
                hit = new NavMeshHit { position = sourcePosition };
                return true;
            }
            float best = maxDistance;
            bool found = false;
            foreach (Bounds b in Surfaces)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= best) { best = d; found = true; hit = new NavMeshHit { position = p }; }
            }
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private const float Speed = 3.5f;
        private Vector3 _destination;
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public Vector3 destination { get => _destination; set => SetDestination(value); }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            hasPath = true;
            return true;
        }
        public void ResetPath() => hasPath = false;

        private void Update()
        {
            if (!hasPath) return;
            Vector3 next = Vector3.MoveTowards(transform.position, _destination, Speed * Time.deltaTime);
            transform.position = next;
            if (Vector3.Distance(next, _destination) <= 0.01f) hasPath = false;
        }
    }
}
