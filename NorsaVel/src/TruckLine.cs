/*
 * Draws a blue dotted line on the map from the local player's last navmesh position toward the
 * truck, using the backtrack's point prefab. Init copies the prefab, count, spacing and delay, and
 * Start validates them before launching Run. Run spawns the points once and waits for a generated
 * level that is not the shop. It then loops: compute a navmesh path, walk along it placing one
 * point every spacing metres with a delay between points, wait for the point animations, and
 * repeat. The destination is resolved once per Run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NorsaVel.Features;

/// <summary>
/// Constant blue path to the extraction truck on the in-game map.
/// </summary>
class TruckLine : MonoBehaviour
{
    internal static readonly Color TruckLineColor = new(0.08f, 0.28f, 0.92f, 1f);

    readonly List<MapBacktrackPoint> _points = new();
    GameObject _pointPrefab;
    int _amount;
    float _spacing;
    float _pointWait;
    /// <summary>
    /// Reused on every pass; CalculatePath fills it in place.
    /// </summary>
    NavMeshPath _path;

    public void Init(MapBacktrack source)
    {
        _pointPrefab = source.pointPrefab;
        _amount = source.amount;
        _spacing = source.spacing;
        _pointWait = source.pointWait;
    }

    void Start()
    {
        // Both values come from Init; without Init they stay null or zero and the component
        // removes itself.
        if (_pointPrefab == null || _amount <= 0)
        {
            Plugin.Log.LogWarning("[MapEnhancements] TruckLine has no point prefab; disabling.");
            Destroy(this);
            return;
        }

        StartCoroutine(Run());
    }

    IEnumerator Run()
    {
        _path = new NavMeshPath();
        for (int i = 0; i < _amount; i++)
        {
            GameObject go = Instantiate(_pointPrefab, transform);
            go.transform.name = $"TruckPoint {i}";
            // Instances lacking MapBacktrackPoint stay as children but are never placed.
            MapBacktrackPoint point = go.GetComponent<MapBacktrackPoint>();
            if (point != null)
            {
                if (point.spriteRenderer != null) point.spriteRenderer.color = TruckLineColor;
                _points.Add(point);
            }
        }

        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || SemiFunc.RunIsShop())
            yield return new WaitForSeconds(0.1f);
        yield return new WaitForSeconds(0.5f);

        // Resolved only once here; if no truck is found the line heads to the world origin.
        Vector3 truckDestination = ResolveTruckDestination();

        while (true)
        {
            if (PlayerController.instance == null || PlayerController.instance.playerAvatarScript == null ||
                Map.Instance == null)
            {
                yield return new WaitForSeconds(0.25f);
                continue;
            }

            Vector3 lastNavmeshPosition = PlayerController.instance.playerAvatarScript.LastNavmeshPosition;
            Vector3 targetPosition = truckDestination;

            bool sameLayer = false;
            if (Map.Instance.Active)
            {
                // Heights are raised one metre before the layer lookup, the same offset used for
                // each placed point below.
                MapLayer a = Map.Instance.GetLayerParent(lastNavmeshPosition.y + 1f);
                MapLayer b = Map.Instance.GetLayerParent(targetPosition.y + 1f);
                if (a.layer == b.layer) sameLayer = true;
            }

            // Nothing is drawn while the map is closed, or when the player is within 10 metres of
            // the truck on the same map layer.
            if (!Map.Instance.Active || (sameLayer && Vector3.Distance(lastNavmeshPosition, targetPosition) < 10f))
            {
                yield return new WaitForSeconds(0.25f);
                continue;
            }

            // When no path is found the corners array is empty, and the placing loop below ends
            // after a single wait.
            NavMesh.CalculatePath(lastNavmeshPosition, targetPosition, NavMesh.AllAreas, _path);

            int currentPoint = 0;
            Vector3 currentPointPosition = lastNavmeshPosition;
            int currentPointCorner = 0;

            while (currentPoint < _points.Count)
            {
                bool placed = false;
                float remaining = _spacing;

                // Walks corner by corner, carrying leftover distance: with spacing 2 and a first
                // corner 1.5 metres away, that corner uses up 1.5 and the point lands 0.5 metres
                // along the next segment.
                while (!placed && currentPointCorner < _path.corners.Length)
                {
                    float segLen = Vector3.Distance(currentPointPosition, _path.corners[currentPointCorner]);

                    if (segLen < remaining)
                    {
                        currentPointPosition = _path.corners[currentPointCorner];
                        remaining -= segLen;
                        currentPointCorner++;
                        continue;
                    }

                    // The point lands exactly the remaining distance along this segment; the
                    // corner index stays put, so the next point continues from here.
                    currentPointPosition = Vector3.Lerp(currentPointPosition, _path.corners[currentPointCorner], remaining / segLen);

                    bool onPlayerLayer = Map.Instance.GetLayerParent(currentPointPosition.y + 1f).layer == Map.Instance.PlayerLayer;
                    _points[currentPoint].Show(onPlayerLayer);

                    SpriteRenderer sr = _points[currentPoint].spriteRenderer;
                    if (sr != null)
                    {
                        Color c = TruckLineColor;
                        // Keeps the renderer's current alpha and only forces the blue RGB.
                        c.a = sr.color.a;
                        sr.color = c;
                    }

                    Vector3 flat = new(currentPointPosition.x, 0f, currentPointPosition.z);
                    // World XZ is flattened to the ground plane, multiplied by the map scale and
                    // offset by the overlay parent to get the marker's map position.
                    _points[currentPoint].transform.position = flat * Map.Instance.Scale + Map.Instance.OverLayerParent.position;

                    currentPoint++;
                    placed = true;
                }

                // Once the corners run out, the remaining points are skipped for this pass; they
                // are not hidden here.
                if (currentPointCorner >= _path.corners.Length) currentPoint = _points.Count;
                // Every placed point waits pointWait, so the line appears one point at a time.
                yield return new WaitForSeconds(_pointWait);
            }

            // Waits until every point finishes animating, so a new pass never starts over points
            // still playing.
            foreach (MapBacktrackPoint p in _points)
                while (p.animating) yield return new WaitForSeconds(0.05f);

            yield return new WaitForSeconds(_pointWait);
        }
    }

    /// <summary>
    /// Prefers LevelPathTruck, then the first path point flagged Truck itself or whose room is
    /// flagged Truck; Vector3.zero means none was found.
    /// </summary>
    internal static Vector3 ResolveTruckDestination()
    {
        if (LevelGenerator.Instance == null) return Vector3.zero;

        if (LevelGenerator.Instance.LevelPathTruck != null)
            return LevelGenerator.Instance.LevelPathTruck.transform.position;

        if (LevelGenerator.Instance.LevelPathPoints != null)
        {
            foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point != null && point.Truck) return point.transform.position;
                if (point != null && point.Room != null && point.Room.Truck) return point.transform.position;
            }
        }

        return Vector3.zero;
    }
}
