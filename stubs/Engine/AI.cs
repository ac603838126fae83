// Stand-in for the Unity engine's navigation (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshAgent).
// Plain: the walkable world is the set of surfaces the host registers (flat boxes), or everywhere
// when none is registered, and an agent walks straight toward its destination each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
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
                hit = new NavMeshHit { position = sourcePosition, hit = true };
                return true;
            }
            float best = maxDistance;
            bool found = false;
            foreach (Bounds b in Surfaces)
            {
                var p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= best) { best = d; found = true; hit = new NavMeshHit { position = p, distance = d, hit = true }; }
            }
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, _destination) : 0f;
        public Vector3 velocity { get; private set; }
        public Vector3 destination { get => _destination; set => SetDestination(value); }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            hasPath = true;
            return true;
        }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 position) { transform.position = position; hasPath = false; return true; }

        private void Update()
        {
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            Vector3 pos = transform.position;
            Vector3 next = Vector3.MoveTowards(pos, _destination, speed * Time.deltaTime);
            velocity = Time.deltaTime > 0f ? (next - pos) / Time.deltaTime : Vector3.zero;
            transform.position = next;
            if (Vector3.Distance(next, _destination) <= Mathf.Max(stoppingDistance, 0.01f)) hasPath = false;
        }
    }
}
