// Stand-in for the game engine's navigation on a flat walkable world: every point is on the mesh, paths are straight, agents walk toward their destination each frame.
namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position, normal;
    public float distance;
    public bool hit;
}

public sealed class NavMeshPath
{
    public Vector3[] corners = System.Array.Empty<Vector3>();
    public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh
{
    public const int AllAreas = -1;

    /// <summary>
    /// maxDistance and areaMask are ignored here: the hit is always the source point itself. Unity
    /// returns false when no mesh lies within maxDistance.
    /// </summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true };
        return true;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.corners = new[] { sourcePosition, targetPosition };
        path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}

// Walks in a straight line at speed (reached through acceleration), stops within stoppingDistance
// and turns toward where it walks when updateRotation is on.
public class NavMeshAgent : Behaviour
{
    public float speed = 3.5f;
    public float angularSpeed = 120;
    public float acceleration = 8;
    public float stoppingDistance;
    /// <summary>
    /// autoBraking is never read here. Within stoppingDistance the velocity drops straight to zero,
    /// while Unity's agent slows down as it nears the destination.
    /// </summary>
    public bool autoBraking = true;
    public bool updateRotation = true;
    public bool isStopped;
    public Vector3 velocity { get; set; }
    public Vector3 desiredVelocity { get; private set; }
    public Vector3 destination { get; private set; }
    public bool hasPath { get; private set; }
    public float remainingDistance { get; private set; }
    public bool isOnNavMesh => isActiveAndEnabled;

    public bool SetDestination(Vector3 target)
    {
        if (!isOnNavMesh) return false;
        destination = target;
        hasPath = true;
        remainingDistance = Vector3.Distance(transform.position, target);
        return true;
    }

    public void ResetPath()
    {
        hasPath = false;
        remainingDistance = 0;
    }

    public bool Warp(Vector3 newPosition)
    {
        transform.position = newPosition;
        ResetPath();
        velocity = Vector3.zero;
        return true;
    }

    internal void Step(float dt)
    {
        var to = hasPath ? destination - transform.position : Vector3.zero;
        var far = to.magnitude > Mathf.Max(stoppingDistance, 0.001f);
        desiredVelocity = far ? to.normalized * speed : Vector3.zero;
        velocity = far && !isStopped ? Vector3.MoveTowards(velocity, desiredVelocity, acceleration * dt) : Vector3.zero;
        var move = velocity * dt;
        if (move.magnitude > to.magnitude) move = to;
        transform.position += move;
        remainingDistance = hasPath ? Vector3.Distance(transform.position, destination) : 0;
        var flat = new Vector3(move.x, 0, move.z);
        if (updateRotation && flat.sqrMagnitude > 1e-8f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
    }
}
