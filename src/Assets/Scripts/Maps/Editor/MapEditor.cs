/*
 * Drives an interactive editor for a map of waypoints joined by directed paths, keeping the
 * MapData description lists and the spawned scene objects in step. nodeObjects and edgeObjects map
 * each description to its scene object. RefreshFromMap rebuilds every scene object from mapData,
 * and later edits change both sides together. Update runs each frame and handles camera pan and
 * zoom, mode keys, deletion, edge hover, finishing an edge drag, node dragging, edge animation and
 * box selection. Pointer handlers on each node and on the background start those gestures. Node
 * selection and edge selection exclude each other.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D;
using UnityEngine.UI;
using TMPro;
using System.Xml.Linq;
using UIAction = NorviVan.RewiredConsts.Action;

namespace NorviVan
{
    public class MapEditor : MonoBehaviour
    {
        public Image backgroundImage;
        public EditorWaypoint NodePrefab;
        public EditorEdge EdgePrefab;
        [Range(0.0f, 1.0f)]
        public float zoomSpeed = 0.1f;
        /// <summary>
        /// Each point description maps to the waypoint object spawned for it. Edges find their
        /// endpoints through this map, so it must be filled before edges are built.
        /// </summary>
        private Dictionary<XmlMapPointDesc, EditorWaypoint> nodeObjects = new Dictionary<XmlMapPointDesc, EditorWaypoint>();
        private Dictionary<XmlMapPathDesc, EditorEdge> edgeObjects = new Dictionary<XmlMapPathDesc, EditorEdge>();
        public MapData mapData;

        /// <summary>
        /// Nodes that are currently selected. Selecting an edge empties this list, and every change
        /// is followed by OnSelectedWaypointsChanged to refresh the group field.
        /// </summary>
        private List<EditorWaypoint> selectedWaypoint = new List<EditorWaypoint>();
        private bool draggingView = false;
        private Rewired.Player player;
        private Vector2 dragStart;
        private Vector3 dragStartWorld;
        private Camera cam;
        /// <summary>
        /// Orthographic size captured in Awake and restored by the reset-view action.
        /// </summary>
        private float defaultZoom;

        public Canvas nodeCanvas;
        public TMPro.TMP_InputField groupInput;

        private enum EditorMode
        {
            Select,
            Move,
            AddSingle,
            AddMultiple,
            MultipleEdges
        }

        /// <summary>
        /// The mode that currently governs clicks. It can differ from _selectedMode while a
        /// temporary mode such as AddSingle is active.
        /// </summary>
        EditorMode _currentMode;
        /// <summary>
        /// The mode chosen by the user, which temporary modes fall back to when they end.
        /// </summary>
        EditorMode _selectedMode;

        public TMPro.TMP_Text modeLabel;

        /// <summary>
        /// Setting this also updates the on-screen label, so the label shows the mode in effect
        /// rather than the chosen one.
        /// </summary>
        private EditorMode EffectiveMode
        {
            get => _currentMode;
            set
            {
                modeLabel.text = value.ToString();
                _currentMode = value;
            }
        }

        /// <summary>
        /// Setting the chosen mode also makes it the effective one.
        /// </summary>
        private EditorMode SelectedMode
        {
            get => _selectedMode;
            set
            {
                _selectedMode = value;
                EffectiveMode = value;
            }
        }

        /// <summary>
        /// Waypoint that follows the cursor while the main mouse button is held. Update clears it
        /// as soon as the button is no longer pressed.
        /// </summary>
        EditorWaypoint currentlyDragging;
        EditorEdge hoveredEdge, selectedEdge;
        /// <summary>
        /// Waypoint that an edge drag started from. It is non-null only between StartDrawingEdge
        /// and the next main-button release.
        /// </summary>
        EditorWaypoint edgeDrawStart;
        EditorWaypoint hoveredWaypoint;
        [HideInInspector]
        public EditorEdge inprogressEdgeRenderer;
        /// <summary>
        /// Hover tolerance for edges in world units, compared against the distance measure in
        /// UpdateEdgeHover.
        /// </summary>
        public float EdgeSelectionD = 2.0f;

        public Image selectionRect;

        Vector2 selectionStart, selectionEnd;

        /// <summary>
        /// Edge sprites cycle through this many frames, advancing one frame every
        /// EDGE_ANIMATION_TIME seconds.
        /// </summary>
        private const int EDGE_FRAMES = 6;
        private const float EDGE_ANIMATION_TIME = 0.1f;


        /// <summary>
        /// Creates an empty map and enables the MapEditor input category for the system player. The
        /// camera's starting orthographic size becomes the zoom reset value.
        /// </summary>
        private void Awake()
        {
            mapData = new MapData();
            player = ReInput.players.SystemPlayer;
            cam = Camera.main;
            player.controllers.maps.SetMapsEnabled(true, RewiredConsts.Category.MapEditor);
            defaultZoom = cam.orthographicSize;
        }

        public void Load()
        {
            RefreshFromMap();
        }

        /// <summary>
        /// Spawns the waypoint at the description's coordinates under nodeCanvas and registers it.
        /// The description is stored as obj on its UiEvents, so the node handlers receive it as
        /// their sender argument.
        /// </summary>
        public EditorWaypoint MakePointFromDesc(XmlMapPointDesc node)
        {
            var n = Instantiate(NodePrefab, new Vector3(node.x, node.y, 0), Quaternion.identity, nodeCanvas.transform);
            n.SetPoint(node);
            nodeObjects.Add(node, n);
            n.GetComponent<UiEvents>().obj = node;
            n.GetComponent<UiEvents>().pointerDown += OnNodeMouseDown;
            n.GetComponent<UiEvents>().pointerEnter += OnNodeMouseEnter;
            n.GetComponent<UiEvents>().pointerExit += OnNodeMouseExit;
            return n;
        }

        /// <summary>
        /// Linear scan matching the description id. It returns null when no point has that id,
        /// which leaves that end of the edge unattached.
        /// </summary>
        EditorWaypoint findNodeByName(string name)
        {
            foreach (var pair in nodeObjects)
            {
                if (pair.Key.id == name)
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The edge object is spawned at the origin, so its spline's local positions coincide with
        /// the world positions that RefreshEdge writes. Endpoints are resolved by id, so the nodes
        /// must already exist.
        /// </summary>
        public EditorEdge MakeEdgeFromDesc(XmlMapPathDesc edge)
        {
            var n = Instantiate(EdgePrefab, new Vector3(0, 0, 0), Quaternion.identity);
            n.edge = edge;
            edgeObjects.Add(edge, n);
            n.from = findNodeByName(edge.from);
            n.to = findNodeByName(edge.to);
            RefreshEdge(n);
            return n;
        }

        /// <summary>
        /// Moves the spline's two points to the endpoint waypoints and writes their ids back into
        /// the path description, so swapping from and to on the object also changes the saved data.
        /// A missing endpoint leaves that spline point unchanged and counts as the origin in the
        /// bounds.
        /// </summary>
        public void RefreshEdge(EditorEdge edge)
        {
            var spline = edge.GetComponent<SpriteShapeController>().spline;
            Vector3 v1 = Vector3.zero, v2 = Vector3.zero;
            if (edge.from != null)
            {
                v1 = edge.from.transform.position;
                spline.SetPosition(0, v1);
                edge.edge.from = edge.from.GetPoint().id;
            }
            if (edge.to != null)
            {
                v2 = edge.to.transform.position;
                spline.SetPosition(1, v2);
                edge.edge.to = edge.to.GetPoint().id;
            }

            // The renderer's local bounds are set to the box spanning both ends so that culling
            // matches the segment. For example, ends (2,5) and (-1,3) give min (-1,3) and max
            // (2,5).
            var renderer = edge.GetComponent<SpriteShapeRenderer>();
            var bounds = new Bounds();
            Vector3 min = Vector3.Min(v1, v2);
            Vector3 max = Vector3.Max(v1, v2);
            bounds.SetMinMax(min, max);
            renderer.SetLocalAABB(bounds);
        }

        [ContextMenu("Reload background image")]
        public void ReloadBackgroundImage()
        {
            // An empty name keeps the current sprite. Otherwise the image is resized to the size
            // of the sprite's rect.
            if (!string.IsNullOrEmpty(mapData.backgroundImage))
            {
                var s = SceneSingleton<ResourceManager>.instance.GetSprite("Assets/Sprites/Map/Backgrounds/" + mapData.backgroundImage);
                backgroundImage.sprite = s;
                ((RectTransform)backgroundImage.transform).sizeDelta = s.rect.size;
            }
        }

        /// <summary>
        /// Discards all scene objects and rebuilds them from mapData. Selections are cleared first
        /// because they hold objects about to be destroyed. Nodes are rebuilt before edges because
        /// MakeEdgeFromDesc looks up endpoints in nodeObjects.
        /// </summary>
        public void RefreshFromMap()
        {
            ReloadBackgroundImage();
            ClearNodeSelection();
            DeselectEdge();

            foreach (var p in nodeObjects)
            {
                Destroy(p.Value.gameObject);
            }
            nodeObjects.Clear();

            // all nodes:
            foreach (var node in mapData.points)
            {
                MakePointFromDesc(node);
            }

            // all edges  
            foreach (var p in edgeObjects)
            {
                Destroy(p.Value.gameObject);
            }
            edgeObjects.Clear();

            foreach (var edge in mapData.paths)
            {
                MakeEdgeFromDesc(edge);
            }

            RefreshGroupColor();
        }

        public void Export()
        {
        }
        /// <summary>
        /// Chosen modes persist. AddSingleMode changes only the effective mode, so the chosen mode
        /// can be restored after one node is placed.
        /// </summary>
        public void SelectMode() => SelectedMode = EditorMode.Select;
        public void MoveMode() => SelectedMode = EditorMode.Move;
        public void AddSingleMode() => EffectiveMode = EditorMode.AddSingle;
        public void AddMultiple() => SelectedMode = EditorMode.AddMultiple;
        public void EdgeDrawingMode() => SelectedMode = EditorMode.MultipleEdges;


        /// <summary>
        /// Pans with the middle button, zooms with the Zoom axis and resets both on ResetView.
        /// Panning converts the screen offset from the drag start into a world offset by
        /// subtracting the world point of the screen origin. It then moves the camera the opposite
        /// way so the map follows the cursor.
        /// </summary>
        void HandleViewChanges()
        {
            if (player.controllers.Mouse.GetButtonUp((int)MouseButton.MiddleMouse) && draggingView)
                draggingView = false;
            if (draggingView)
            {
                Vector2 delta = ReInput.controllers.Mouse.screenPosition - dragStart;
                delta = cam.ScreenToWorldPoint(delta) - cam.ScreenToWorldPoint(Vector3.zero);
                cam.transform.position = dragStartWorld - (Vector3)delta;
            }

            float zoom = player.GetAxis((int)UIAction.Zoom);
            // Axis values at or below 0.1 are ignored. Zoom scales with the current size: zoom 1,
            // size 10 and zoomSpeed 0.1 give 10 - 1*10*0.1 = 9.
            if (Math.Abs(zoom) > 0.1)
            {
                cam.orthographicSize -= zoom * cam.orthographicSize * zoomSpeed;
            }
            if (player.GetButton((int)UIAction.ResetView))
            {
                cam.transform.position = new Vector3(0, 0, cam.transform.position.z);
                cam.orthographicSize = defaultZoom;
            }
        }

        /// <summary>
        /// Finds the edge nearest the cursor using the sum of the distances to both endpoints minus
        /// the edge length, which is zero on the segment and grows away from it. For an edge from
        /// (0,0) to (4,0) with the cursor at (2,1), this gives 2.236 + 2.236 - 4 = 0.47, under the
        /// default 2.0, so the edge is hovered. Edges missing an endpoint are skipped.
        /// </summary>
        private void UpdateEdgeHover()
        {
            var mPos = Camera.main.ScreenToWorldPoint(player.controllers.Mouse.screenPosition);
            mPos.z = 0;

            EditorEdge closest = null;
            float bestDiff = 100000;
            foreach (var p in edgeObjects)
            {
                if (p.Value.from == null || p.Value.to == null)
                    continue;
                var p1 = p.Value.from.transform.position;
                var p2 = p.Value.to.transform.position;
                var d = (p2 - p1).magnitude;
                var diff = (mPos - p1).magnitude + (mPos - p2).magnitude - d;

                if (diff < EdgeSelectionD && diff < bestDiff)
                {
                    closest = p.Value;
                    bestDiff = diff;
                }
            }

            // The highlight changes only when the hovered edge changes, so the previous edge is
            // restored before the new one turns yellow.
            if (closest != hoveredEdge)
            {
                if (hoveredEdge != null)
                {
                    PointerExitEdge(hoveredEdge);
                }
                hoveredEdge = closest;
                if (hoveredEdge != null)
                {
                    PointerEnterEdge(hoveredEdge);
                }
            }
        }

        void PointerEnterEdge(EditorEdge edge)
        {
            edge.GetComponent<SpriteShapeRenderer>().color = Color.yellow;
        }

        void PointerExitEdge(EditorEdge edge)
        {
            // Leaving an edge restores red if it is the selected edge and white otherwise.
            edge.GetComponent<SpriteShapeRenderer>().color = edge == selectedEdge ? Color.red : Color.white;
        }

        void Update()
        {
            // Cursor in world space, used below by node dragging, the preview edge and the
            // selection box.
            var mPos = Camera.main.ScreenToWorldPoint(player.controllers.Mouse.screenPosition);

            HandleViewChanges();

            if (player.GetButtonUp((int)UIAction.SelectMode))
            {
                SelectMode();
            }

            if (player.GetButtonUp((int)UIAction.MoveMode))
            {
                MoveMode();
            }

            if (player.GetButtonUp((int)UIAction.AddWire))
            {
                EdgeDrawingMode();
            }

            // Holding AddNode makes every click add a node. On release, a Rewired short-press
            // release restores the chosen mode, while any other release switches to AddSingle so
            // that one more node can be placed.
            if (player.GetButtonDown((int)UIAction.AddNode))
            {
                EffectiveMode = EditorMode.AddMultiple;
            }
            if (player.GetButtonUp((int)UIAction.AddNode))
            {
                if (player.GetButtonShortPressUp((int)UIAction.AddNode))
                {
                    EffectiveMode = SelectedMode;
                }
                else
                {
                    AddSingleMode();
                }
            }
            if (player.GetButtonDown((int)UIAction.ReverseEdge))
            {
                FlipEdge();
            }
            // DELETE: if DELETE pressed, delete selected stuff.
            if (player.GetButtonDown((int)UIAction.DeleteObj))
            {
                // A selected edge is removed from both the data and the object map before its
                // object is destroyed.
                if (selectedEdge != null)
                {
                    var n = selectedEdge.edge;
                    mapData.paths.Remove(n);
                    edgeObjects.Remove(n);
                    Destroy(selectedEdge.gameObject);
                    selectedEdge = null;
                }
                if (selectedWaypoint.Count() > 0)
                {
                    // Edges touching any deleted node are collected first and removed afterwards,
                    // because removing entries from edgeObjects while enumerating it would throw.
                    var list = new List<XmlMapPathDesc>();
                    foreach (var pair in edgeObjects)
                    {
                        if (selectedWaypoint.Contains(pair.Value.from) || selectedWaypoint.Contains(pair.Value.to))
                        {
                            list.Add(pair.Key);
                            Destroy(pair.Value.gameObject);
                        }
                    }
                    foreach (var n in list)
                    {
                        edgeObjects.Remove(n);
                        mapData.paths.Remove(n);
                    }

                    foreach (var node in selectedWaypoint)
                    {
                        var n = node.GetPoint();
                        nodeObjects.Remove(n);
                        mapData.points.Remove(n);
                        Destroy(node.gameObject);
                    }

                    selectedWaypoint.Clear();
                    OnSelectedWaypointsChanged();

                    // Unity's overloaded truth test reports a destroyed object as false, so a
                    // hovered node that was just deleted is replaced by a real null.
                    if (!hoveredWaypoint)
                        hoveredWaypoint = null;
                }
            }

            UpdateEdgeHover();


            // Finishes an edge drag. Releasing over a different waypoint selects the existing edge
            // between the two nodes in either direction, or creates a new path from the start node
            // to the hovered one. Releasing anywhere else cancels the drag, and the preview is
            // hidden in both cases.
            if (player.controllers.Mouse.GetButtonUp((int)MouseButton.MainMouse) && edgeDrawStart != null)
            {
                if (hoveredWaypoint != null && hoveredWaypoint != edgeDrawStart)
                {
                    //Check for reverse duplicates...
                    EditorEdge dup = null;
                    foreach (var p in edgeObjects)
                    {
                        if ((p.Value.from == edgeDrawStart && p.Value.to == hoveredWaypoint) ||
                            (p.Value.from == hoveredWaypoint && p.Value.to == edgeDrawStart))
                        {
                            dup = p.Value;
                            break;
                        }
                    }
                    if (dup == null)
                    {
                        var n = new XmlMapPathDesc();
                        n.from = edgeDrawStart.GetPoint().id;
                        n.to = hoveredWaypoint.GetPoint().id;
                        mapData.paths.Add(n);
                        dup = MakeEdgeFromDesc(n);
                    }
                    SelectEdge(dup);
                }
                edgeDrawStart = null;
                if (inprogressEdgeRenderer != null)
                    inprogressEdgeRenderer.gameObject.SetActive(false);
            }

            if (edgeDrawStart != null && inprogressEdgeRenderer)
            {
                inprogressEdgeRenderer.GetComponent<SpriteShapeController>().spline.SetPosition(1, mPos.ChangeZ(0));
            }

            if (player.controllers.Mouse.GetButtonUp((int)MouseButton.MainMouse))
            {
                // After an AddSingle placement finishes, returns to the chosen mode, or to Select
                // if the chosen mode is itself AddSingle.
                if (currentlyDragging != null && EffectiveMode == EditorMode.AddSingle)
                {
                    if (SelectedMode != EditorMode.AddSingle)
                        EffectiveMode = SelectedMode;
                    else SelectedMode = EditorMode.Select;
                }
            }
            if (!player.controllers.Mouse.GetButton((int)MouseButton.MainMouse))
            {
                currentlyDragging = null;
            }

            // Dragged nodes snap to whole world units via MathF.Round, which rounds halves to
            // even: 3.6 gives 4 and 2.5 gives 2. Every edge attached to the node is then redrawn.
            if (currentlyDragging != null)
            {
                currentlyDragging.GetPoint().x = MathF.Round(mPos.x);
                currentlyDragging.GetPoint().y = MathF.Round(mPos.y);
                currentlyDragging.transform.position = new Vector3(currentlyDragging.GetPoint().x, currentlyDragging.GetPoint().y);
                foreach (var pair in edgeObjects)
                {
                    if (pair.Value.from == currentlyDragging || pair.Value.to == currentlyDragging)
                        RefreshEdge(pair.Value);
                }
            }


            // animate all edges:
            foreach (var pair in edgeObjects)
            {
                var sp = pair.Value.GetComponent<SpriteShapeController>();
                // Frame index from elapsed time: at 0.73 s, 0.73/0.1 truncates to 7, and 7 % 6
                // gives frame 1. Both spline points share the index, so all edges animate in step.
                int fr = (int)(Time.time / EDGE_ANIMATION_TIME) % EDGE_FRAMES;
                sp.spline.SetSpriteIndex(0, fr);
                sp.spline.SetSpriteIndex(1, fr);
            }


            // The selection box spans the press point and the cursor. On release, every point with
            // bl <= position < tr is added to the selection, so the right and top edges of the box
            // are exclusive.
            if (selectionRect.enabled)
            {
                selectionEnd = mPos;
                RectTransform r = selectionRect.rectTransform;
                Vector2 bl = Vector2.Min(selectionStart, selectionEnd);
                Vector2 tr = Vector2.Max(selectionStart, selectionEnd);
                r.position = bl;
                r.sizeDelta = tr - bl;

                if (player.controllers.Mouse.GetButtonUp((int)MouseButton.MainMouse))
                {
                    foreach (var n in mapData.points)
                    {
                        if (n.x >= bl.x && n.x < tr.x && n.y >= bl.y && n.y < tr.y)
                        {
                            SelectNode(n, true);
                        }
                    }
                    selectionRect.enabled = false;
                }
            }
        }

        /// <summary>
        /// Records the camera position and cursor position so that HandleViewChanges can pan
        /// relative to the drag start.
        /// </summary>
        void StartViewDrag()
        {
            draggingView = true;
            dragStartWorld = cam.transform.position;
            dragStart = ReInput.controllers.Mouse.screenPosition;
        }


        /// <summary>
        /// Picks the first free id of the form nN by counting up from n0; with n0 and n1 taken, it
        /// yields n2. It places the point at the rounded cursor position, then starts dragging and
        /// selects it so the node can be moved before release.
        /// </summary>
        void StartAddHere()
        {
            var n = new XmlMapPointDesc();
            var name = "n0";
            var i = 1;
            while (mapData.points.Any(n => n.id == name))
            {
                name = $"n{i}";
                i++;
            }
            n.id = name;

            var mPos = Camera.main.ScreenToWorldPoint(player.controllers.Mouse.screenPosition);
            n.x = MathF.Round(mPos.x);
            n.y = MathF.Round(mPos.y);
            mapData.points.Add(n);
            var p = MakePointFromDesc(n);
            currentlyDragging = p;
            SelectNode(n);
        }
        /// <summary>
        /// On a middle press, starts a pan. On a left press, it adds a node in either add mode, or
        /// selects the hovered edge in Select or MultipleEdges mode. Otherwise, in Select mode, it
        /// starts a box selection that replaces the current one unless SelectExtra is held.
        /// </summary>
        public void OnClickBackground(BaseEventData ev)
        {
            var e = (PointerEventData)ev;
            if (e.button == PointerEventData.InputButton.Middle) StartViewDrag();
            if (e.button == PointerEventData.InputButton.Left)
            {
                if (EffectiveMode == EditorMode.AddSingle || EffectiveMode == EditorMode.AddMultiple)
                {
                    StartAddHere();
                }

                if ((EffectiveMode == EditorMode.Select || EffectiveMode == EditorMode.MultipleEdges) && hoveredEdge != null)
                {
                    SelectEdge(hoveredEdge);
                }
                else if (EffectiveMode == EditorMode.Select)
                {
                    if (!player.GetButton((int)UIAction.SelectExtra))
                    {
                        ClearNodeSelection();
                    }
                    selectionStart = Camera.main.ScreenToWorldPoint(player.controllers.Mouse.screenPosition);
                    selectionEnd = Camera.main.ScreenToWorldPoint(player.controllers.Mouse.screenPosition);
                    selectionRect.enabled = true;
                }
            }
        }

        /// <summary>
        /// Selecting an edge colors it red and empties the node selection. Passing null clears both
        /// selections.
        /// </summary>
        void SelectEdge(EditorEdge nodeData)
        {
            DeselectEdge();
            if (nodeData != null)
            {
                selectedEdge = nodeData;
                selectedEdge.GetComponent<SpriteShapeRenderer>().color = Color.red;
            }

            ClearNodeSelection();
        }

        void ClearNodeSelection()
        {
            foreach (var node in selectedWaypoint)
            {
                node.Selected = false;
            }
            selectedWaypoint.Clear();
            OnSelectedWaypointsChanged();
        }

        void DeselectEdge()
        {
            if (selectedEdge != null)
            {
                selectedEdge.GetComponent<SpriteShapeRenderer>().color = Color.white;
            }
            selectedEdge = null;
        }

        /// <summary>
        /// Clears any edge selection, then adds the node's waypoint. This replaces the node
        /// selection unless add is true. A description with no spawned waypoint is ignored.
        /// </summary>
        void SelectNode(XmlMapPointDesc nodeData, bool add = false)
        {
            DeselectEdge();
            var point = XmlToEditorWaypoint(nodeData);

            if (!point)
            {
                return;
            }
            if (!add)
            {
                ClearNodeSelection();
            }

            selectedWaypoint.Add(point);
            point.Selected = true;
            OnSelectedWaypointsChanged();
        }

        EditorWaypoint XmlToEditorWaypoint(XmlMapPointDesc node)
        {
            return nodeObjects.GetValueOrDefault(node);
        }

        /// <summary>
        /// Non-left presses reset the event data and are ignored. With SelectExtra held in Select
        /// mode, a click toggles the node; otherwise the node becomes the only selection. Move mode
        /// then starts dragging it, and MultipleEdges mode starts an edge from it when it is the
        /// sole selected node.
        /// </summary>
        void OnNodeMouseDown(object o, PointerEventData ev)
        {
            if (ev.button != PointerEventData.InputButton.Left)
            {
                ev.Reset();
                return;
            }
            var obj = (XmlMapPointDesc)o;

            if (EffectiveMode == EditorMode.Select && player.GetButton((int)UIAction.SelectExtra))
            {
                var nde = XmlToEditorWaypoint(obj);
                if (selectedWaypoint.Contains(nde)) {
                    nde.Selected = false;
                    selectedWaypoint.Remove(nde);
                    OnSelectedWaypointsChanged();
                }
                else
                {
                    SelectNode(obj, true);
                }
            }
            else
            {
                SelectNode(obj);
            }
            if (EffectiveMode == EditorMode.Move)
            {
                currentlyDragging = nodeObjects[obj];
            }

            if (EffectiveMode == EditorMode.MultipleEdges)
            {
                if (selectedWaypoint.Count() == 1)
                    StartDrawingEdge(selectedWaypoint[0]);
            }

        }

        void OnNodeMouseEnter(object o, PointerEventData ev)
        {
            // TryGetValue sets hoveredWaypoint to null when the description is not registered.
            nodeObjects.TryGetValue((XmlMapPointDesc)o, out hoveredWaypoint);
        }

        void OnNodeMouseExit(object o, PointerEventData ev)
        {
            hoveredWaypoint = null;
        }

        /// <summary>
        /// The second point starts one unit to the right of the first, so the two points differ
        /// until Update moves the second one to the cursor.
        /// </summary>
        private void StartDrawingEdge(EditorWaypoint from)
        {
            edgeDrawStart = from;
            if (inprogressEdgeRenderer == null)
            {
                inprogressEdgeRenderer = Instantiate(EdgePrefab, Vector3.zero, Quaternion.identity);
            }
            else
            {
                inprogressEdgeRenderer.gameObject.SetActive(true);
            }
            var spline = inprogressEdgeRenderer.GetComponent<SpriteShapeController>().spline;
            spline.SetPosition(0, from.transform.position);
            spline.SetPosition(1, from.transform.position + new Vector3(1, 0));
        }


        /// <summary>
        /// Swapping the endpoint objects and refreshing the edge also swaps the from and to ids
        /// stored in the path description.
        /// </summary>
        public void FlipEdge()
        {
            if (selectedEdge == null) return;
            (selectedEdge.from, selectedEdge.to) = (selectedEdge.to, selectedEdge.from);
            RefreshEdge(selectedEdge);
        }

        /// <summary>
        /// Applies the trimmed input to every selected node. An empty result makes those nodes
        /// white in RefreshGroupColor.
        /// </summary>
        public void OnGroupNameEntered()
        {
            foreach (var wp in selectedWaypoint)
            {
                wp.point.group = groupInput.text.Trim();
            }
            RefreshGroupColor();
        }

        /// <summary>
        /// Nodes without a group are white; others get a hue from the group's hash, so equal names
        /// share a color. The hash is multiplied by 13 with unsigned wrap-around and divided by
        /// 2^32 to land in [0, 1). For example, a hash of 0x80000000 gives 13 * 2^31 mod 2^32 =
        /// 2^31, which is hue 0.5.
        /// </summary>
        public void RefreshGroupColor()
        {
            foreach (var pair in nodeObjects.Values)
            {
                if (string.IsNullOrEmpty(pair.point.group))
                {
                    pair.MarkingColor = Color.white;
                }
                else
                {
                    uint hash = (uint)pair.point.group.GetHashCode();

                    float hue = Mathf.Repeat((float)(13u * hash) / 4294967296f, 1);

                    Color col = Color.HSVToRGB(hue, 0.5f, 0.7f);
                    pair.MarkingColor = col;
                }
            }
        }

        /// <summary>
        /// Shows the common group of the selected nodes. The field is empty with no selection and
        /// blank with a mixed-groups placeholder when any group differs from the first. Otherwise
        /// it shows that group, so groups a and a show a, while a and b count as mixed. firstValue
        /// means at least one node has been seen.
        /// </summary>
        public void RefreshGroupInput()
        {
            bool mixed = false;
            bool firstValue = false;
            string theValue = "";
            foreach (var pred in selectedWaypoint)
            {
                if (firstValue)
                {
                    if (theValue != pred.point.group)
                    {
                        theValue = "";
                        mixed = true;
                    }
                }
                else
                {
                    firstValue = true;
                    theValue = pred.point.group;
                }
            }

            var t = groupInput.placeholder.GetComponent<TMP_Text>();
            if (!firstValue)
            {
                groupInput.text = "";
                t.text = "";
            }
            else if (mixed)
            {
                groupInput.text = "";
                t.text = "??? MIXED groups";
            }
            else
            {
                groupInput.text = theValue;
                t.text = "Enter group name here";
            }
        }


        /// <summary>
        /// Called after every change to the node selection.
        /// </summary>
        public void OnSelectedWaypointsChanged()
        {
            RefreshGroupInput();
        }
    }
}
