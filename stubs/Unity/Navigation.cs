// Stand-in for the game engine (UnityEngine.AI): the walkable surface is the top of the box colliders.
namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

public sealed class NavMeshPath
{
    public Vector3[] corners { get; internal set; } = new Vector3[0];
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
}

public static class NavMesh
{
    // How far above the point the downward cast starts, so a point resting on a floor finds it.
    const float Lift = 0.5f;

    // The point dropped onto the first solid box below it, if that lies within maxDistance.
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        if (Physics.Cast(sourcePosition + Vector3.up * Lift, Vector3.down, maxDistance + Lift, Physics.AllLayers, QueryTriggerInteraction.Ignore, out var r))
        {
            var d = Vector3.Distance(r.point, sourcePosition);
            if (d <= maxDistance)
            {
                hit = new NavMeshHit { position = r.point };
                return true;
            }
        }
        hit = new NavMeshHit { position = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity) };
        return false;
    }

    // There are no obstacles in the walkable model: every path is the straight line.
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.corners = new[] { sourcePosition, targetPosition };
        path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}
