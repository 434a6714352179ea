/*
 * Lets the mouse wheel change the map camera's orthographic size while the map tool is open, and
 * slides the camera toward the player marker when the zoom value drops below its starting value.
 * Setup waits for the map singletons and keeps only the component on the active map tool. It then
 * walks the map hierarchy to find the camera and the layers that must stretch. Update turns scroll
 * input into a zoom value, SetZoom applies it to camera size and layer scale, and LateUpdate
 * resets and then offsets the camera position every frame.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;

namespace NorsaVel.Features;

/// <summary>Adds camera-centre map zooming while the map is open.</summary>
class MapEnhancementsBehaviour : MonoBehaviour
{
    /// <summary>
    /// Holds each layer's scale from collection time, so SetZoom always scales from the original
    /// and never compounds.
    /// </summary>
    struct BackgroundLayer
    {
        public Transform Transform;
        public Vector3 OriginalScale;
    }

    /// <summary>
    /// Orthographic size per zoom unit: zoom 1 gives size 2.25, and MaxZoom 3 gives 6.75.
    /// </summary>
    const float ZoomScale = 2.25f;
    const float MinZoom = 0.5f;
    const float MaxZoom = 3f;

    readonly List<BackgroundLayer> _backgroundLayers = new();

    MapToolController _mapTool;
    Camera _mapCamera;
    float _zoom = 1f;
    float _defaultZoom = 1f;
    Vector3 _origCamLocalPos;
    bool _ready;

    void Awake()
    {
        _mapTool = GetComponent<MapToolController>();
        StartCoroutine(Setup());
    }

    System.Collections.IEnumerator Setup()
    {
        // Gives up after about 30 seconds of frames; the check below then exits without setting
        // _ready.
        float timeout = 30f;
        while ((Map.Instance == null || MapToolController.instance == null) && timeout > 0f)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        if (_mapTool == null || Map.Instance == null || MapToolController.instance == null) yield break;
        // Each avatar's map tool receives this component, but only the one matching the singleton
        // keeps it.
        if (_mapTool != MapToolController.instance) { Destroy(this); yield break; }

        Transform root = Map.Instance.transform.parent;
        if (root != null) CollectMapObjects(root);
        if (_mapCamera != null)
        {
            // Starting zoom comes from the camera's size: size 4.5 gives 2, and sizes above 6.75
            // clamp to 3.
            _zoom = Mathf.Clamp(_mapCamera.orthographicSize / ZoomScale, MinZoom, MaxZoom);
            _defaultZoom = _zoom;
            _origCamLocalPos = _mapCamera.transform.localPosition;
        }

        _ready = true;
    }

    void CollectMapObjects(Transform root)
    {
        Stack<Transform> stack = new();
        stack.Push(root);

        while (stack.Count > 0)
        {
            Transform current = stack.Pop();
            Camera cam = current.GetComponent<Camera>();
            if (cam != null) _mapCamera = cam;

            switch (current.name)
            {
                case "Fog":
                case "Scanlines":
                case "Background":
                    _backgroundLayers.Add(new BackgroundLayer { Transform = current, OriginalScale = current.localScale });
                    break;
                case "Completed":
                    // This continue skips pushing children, so nothing beneath a Completed object
                    // is searched.
                    continue;
            }

            // Pushing in reverse pops children in sibling order; if several cameras exist, the
            // last one visited is kept.
            for (int i = current.childCount - 1; i >= 0; i--) stack.Push(current.GetChild(i));
        }
    }

    void Update()
    {
        if (!_ready || _mapCamera == null || _mapTool == null) return;
        if (!_mapTool.Active || MapEnhancements.MapZoomSpeed.Value <= 0f) return;

        float scroll = Input.GetAxisRaw("Mouse ScrollWheel");
        if (Mathf.Abs(scroll) < 0.0001f) return;

        // Scrolling up lowers the zoom value and shrinks the orthographic size: at speed 1, a
        // scroll of 0.1 moves 2 to 1.9.
        _zoom = Mathf.Clamp(_zoom - scroll * MapEnhancements.MapZoomSpeed.Value, MinZoom, MaxZoom);
        SetZoom(_zoom);
    }

    void LateUpdate()
    {
        if (!_ready || _mapCamera == null || _mapTool == null) return;

        // Always reset so zoom doesn't leak when the map is closed.
        Transform t = _mapCamera.transform;
        t.localPosition = _origCamLocalPos;

        if (!_mapTool.Active) return;

        // Fraction runs from 0 at the starting zoom to 1 at MinZoom; with default 2, zoom 1.25
        // gives 0.5, and any zoom at or above the default gives 0.
        float zoomedOut = _defaultZoom > MinZoom
            ? Mathf.Clamp01(Mathf.InverseLerp(_defaultZoom, MinZoom, _zoom))
            : 0f;
        if (zoomedOut <= 0f) return;

        Transform playerMapLocation = Map.Instance != null ? Map.Instance.PlayerGraphicTransform : null;
        if (playerMapLocation == null || !playerMapLocation.gameObject.activeInHierarchy) return;

        Vector3 camPos = t.position;
        Vector3 toPlayer = playerMapLocation.position - camPos;
        Vector3 forward = t.forward;
        // Removes the part of the offset along the camera's view axis, so the camera only slides
        // sideways and keeps its depth.
        Vector3 pullVector = toPlayer - Vector3.Dot(toPlayer, forward) * forward;
        // Because the position was reset above, this offset is applied fresh each frame instead of
        // accumulating.
        t.position = camPos + pullVector * zoomedOut;
    }

    void SetZoom(float zoom)
    {
        _mapCamera.orthographicSize = zoom * ZoomScale;
        for (int i = 0; i < _backgroundLayers.Count; i++)
        {
            BackgroundLayer l = _backgroundLayers[i];
            if (l.Transform == null) continue;
            Vector3 s = l.OriginalScale;
            // Only X and Z stretch with zoom; Y keeps its original scale.
            l.Transform.localScale = new Vector3(s.x * zoom, s.y, s.z * zoom);
        }
    }
}
