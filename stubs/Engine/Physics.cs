// Stand-in for the game engine's physics: a world with no colliders, so casts hit nothing; colliders hold their values and bounds.
namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class Physics
{
    /// <summary>
    /// Always false in this stub, as are the casts below, unlike Unity, which tests them against
    /// the scene's colliders.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        return false;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        return false;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
}

public class Collider : Component
{
    public bool enabled = true;
    /// <summary>
    /// A zero-size box at the position here, unlike Unity, where bounds enclose the collider's
    /// shape.
    /// </summary>
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
}

// Its bounds are the world box around its (center, size) box.
public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    public override Bounds bounds
    {
        get
        {
            Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (var i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size / 2, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1));
                var p = transform.TransformPoint(corner);
                lo = new(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
                hi = new(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
            }
            return new((lo + hi) / 2, hi - lo);
        }
    }
}
