/*
 * Builds and drives the interactive world map from the session's map state and the loaded map
 * data. InitFromSession has to run first, because it stores the session and calls Show. Show
 * creates a pooled waypoint for each state node and a line for each base path, and places the
 * player. Mouse clicks and the gamepad cursor both lead to WalkToWaypoint. It tweens the player
 * along a connecting line, and on arrival it updates session time, position and difficulty, sends
 * a VisitMapNodeEvent and shows the node's event. UpdateMapDisplay lights the lines that can be
 * walked and refreshes each waypoint. It runs after moves and whenever a MapEventDone event
 * arrives.
 */
using NorviVan.MapGraph;
using NorviVan.UI;
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.Diagnostics;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Actions = NorviVan.RewiredConsts.Action;

namespace NorviVan
{
    public class MapRenderer : MonoBehaviour, IPointerDownHandler
    {
        [Serializable]
        public class PointSpriteDescriptor
        {    
            public WaypointType waypointType;
            public string tooltip;
            public Sprite sprite;
        }

        public PointSpriteDescriptor[] pointTypeDescriptors;
        public Sprite[] combatDifficultyIcons;

        public TextMeshProUGUI timeDisplay;
        public WorldMapEventDisplayHandler eventDisplayHander;

        /// <summary>
        /// Non-null while a walk is under way. It blocks new walks, and while it is set
        /// UpdateMapDisplay lights only this line. SetPlayerPosition clears it on arrival.
        /// </summary>
        MapLine movingPath = null;
        MapWaypoint currentWaypoint = null;
        public GameObject playerObject;

        public GameObject gamepadCursor;
        /// <summary>
        /// Waypoint the gamepad cursor is resting on, or null when the cursor is hidden.
        /// </summary>
        MapWaypoint currentCursorWaypoint;

        public LoadedMapData loadedMapData;
        GameSession session;


        public MapWaypoint waypointPrefab;
        public MapLine pathPrefab;
        public GameObject playerPrefab;

        public RectTransform mapBg;
        public Image mapBgImage;
        public RectTransform mapObjectLayer;

        Dictionary<string, MapWaypoint> points;
        List<MapLine> paths;
        Rewired.Player player;

        MapCameraFraming cameraFraming;

        public AudioClip walkSound;

        public enum WalkDirection
        {
            Free,
            ForwardEdgesOnly
        };

        /// <summary>
        /// With ForwardEdgesOnly, a line can only be walked from its `from` end to its `to` end,
        /// unless the walk is forced.
        /// </summary>
        public WalkDirection walkDirection = WalkDirection.Free;

        void  OnEnable ()
        {
            player = Rewired.ReInput.players.GetPlayer(0);
        }

        void Awake ()
        {
            // Refreshes the highlighted lines and waypoint states each time a map event finishes.
            ObserverEngineScene.Events.AddListener<MapEventDone>(delegate (object o, MapEventDone e) {
                UpdateMapDisplay();
            });

            cameraFraming = GetComponent<MapCameraFraming>();
        }

        /// <summary>
        /// Places a pooled line at the midpoint of the two waypoints and rotates it to their angle.
        /// Its width is set to the distance divided by the 0.8 scale, so an 80-unit gap gets a
        /// width of 100, which shows as 80. SetAsFirstSibling draws it behind the waypoints.
        /// </summary>
        MapLine AddLine (MapWaypoint from, MapWaypoint to)
        {
            MapLine newLine = null;
            Vector3 p0 = from.transform.position;
            Vector3 p1 = to.transform.position;
            MapLine p = IxnenexPoolManager.Create(pathPrefab, (p0 + p1) / 2, Quaternion.identity);
            p.from = from;
            p.to = to;
            p.transform.SetParent(mapObjectLayer.transform);
            float scale = 0.8f;
            p.transform.localScale = Vector3.one * scale;
            newLine = p;
            newLine.Activate(false);
            RectTransform from_rt = from.transform as RectTransform;
            Vector2 lineVec = (to.transform as RectTransform).anchoredPosition - from_rt.anchoredPosition;
            float len = lineVec.magnitude / scale;
            float ang = Mathf.Atan2(lineVec.y, lineVec.x) * Mathf.Rad2Deg;
            RectTransform p_rt = p.transform as RectTransform;
            p_rt.sizeDelta = p_rt.sizeDelta.ChangeX(len);
            p_rt.localEulerAngles = new Vector3(0, 0, ang);
            p_rt.SetAsFirstSibling();

            return newLine;
        }

        /// <summary>
        /// Linear search over the descriptors that returns the first one with a matching type, or
        /// null if none matches.
        /// </summary>
        public PointSpriteDescriptor LookupWaypointData(WaypointType wpt)
        {
            for (int i = 0; i < pointTypeDescriptors.Length; ++i) {
                if (pointTypeDescriptors[i].waypointType == wpt) {
                    return pointTypeDescriptors[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Hooks the waypoint's pointer events to this renderer. Setting `uie.obj` lets the click
        /// handler cast the sender back to the MapWaypoint.
        /// </summary>
        public void EnableWaypoint(MapWaypoint mapWaypoint)
        {
            GameObject go = mapWaypoint.gameObject;
            go.gameObject.SetActive(true);
            UiEvents uie = go.GetComponent<UiEvents>();
            uie.obj = mapWaypoint;
            uie.pointerEnter += onWaypointEnterEventHandler;
            uie.pointerExit += onWaypointExitEventHandler;
            uie.pointerClick += onWaypointClickEventHandler;
        }

        /// <summary>
        /// Loads the background by file name from the map backgrounds folder and sizes the image to
        /// the sprite's pixel rect. When no image is set, the current background stays.
        /// </summary>
        void SetupBackground()
        {
            var image = loadedMapData.baseMapData.backgroundImage;
            if (image != null) {
                var sprite = SceneSingleton<ResourceManager>.instance.GetSprite("Assets/Sprites/Map/Backgrounds/" + image);
                if (sprite != null) {
                    mapBgImage.sprite = sprite;
                    ((RectTransform)mapBgImage.transform).sizeDelta = sprite.rect.size;
                } else {
                    Debug.LogWarning($"Background image '{image}' not found");
                }
            }
        }

        /// <summary>
        /// Falls back to the Unknown descriptor for types with no descriptor. Combat nodes then
        /// take an icon by difficulty. The base value is relativeDifficulty + 1. An event override
        /// of 0 or more replaces it, and a node override above 0 then takes priority. The result is
        /// clamped to the icon array. For example, relativeDifficulty 1 gives 2 and the
        /// strong-threat tooltip, and with 3 icons a value of 5 uses index 2.
        /// </summary>
        void UpdateWaypointVisuals(MapWaypoint waypoint, MapState.Node mapPoint)
        {
            var descriptor = LookupWaypointData(mapPoint.waypointType);
            if (descriptor == null) {
                descriptor = LookupWaypointData(WaypointType.Unknown);
            }
            waypoint.SetSprite(descriptor.sprite);
            string tooltip = descriptor.tooltip;

            if (mapPoint.waypointType == WaypointType.Combat) {
                int difficulty = 0;
                var eventData = loadedMapData.content.GetEvent(mapPoint.eventId);
                var combatEvent = eventData as MapCombatEvent;
                if (combatEvent != null) {
                    difficulty = combatEvent.relativeDifficulty + 1;
                    if (combatEvent.relativeDifficulty > 0) {
                        tooltip = "The team expects a very powerful threat here.";
                    }
                }

                if (eventData != null && eventData.iconVariantOverride >= 0)
                    difficulty = eventData.iconVariantOverride;
                if (mapPoint.iconVariantOverride > 0)
                    difficulty = mapPoint.iconVariantOverride;

                int index = Math.Clamp(difficulty, 0, combatDifficultyIcons.Length - 1);
                var icon = combatDifficultyIcons[index];
                waypoint.SetSprite(icon);
            }

            waypoint.SetTooltip(tooltip);

        }

        /// <summary>
        /// The start point is the first base-map point, so its id must also be among the session's
        /// nodes. Paths with an end that is not among the nodes are skipped with a warning. The
        /// player object is only created when none is assigned yet.
        /// </summary>
        public void Show ()
        {
            SetupBackground();
            string startPoint = loadedMapData.baseMapData.points[0].id;
            points = new Dictionary<string, MapWaypoint>();

            foreach (var item in session.mapState.nodes) {
                MapWaypoint p = IxnenexPoolManager.Create(waypointPrefab, Vector3.zero, Quaternion.identity);
                var state = item.Value;
                p.config = state;
                UpdateWaypointVisuals(p, state);

                p.transform.SetParent(mapObjectLayer);
                var invalidChars = Path.GetInvalidFileNameChars();
                if (!string.IsNullOrEmpty(state.eventId)) { // For placement and debugging purposes
                    // Names the GameObject after the event id. Characters that are not valid in a
                    // file name become "_" and trailing dots are dropped, so "a/b." becomes "a_b".
                    var sanitizedFileName = string.Join("_", state.eventId.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
                    p.name = sanitizedFileName;
                }
                p.GetComponent<RectTransform>().anchoredPosition = state.position;
                // Dictionary.Add throws if two nodes share a pointId.
                points.Add(state.pointId, p);
                EnableWaypoint(p);
            }

            paths = new List<MapLine>();
            foreach (var item in loadedMapData.baseMapData.paths) {
                if (!points.ContainsKey(item.from)) {
                    Debug.LogWarning($"Node '{item.from}' missing");
                    continue;
                }
                if (!points.ContainsKey(item.to)) {
                    Debug.LogWarning($"Node '{item.to}' missing");
                    continue;
                }
                MapLine l = AddLine(points[item.from], points[item.to]);
                l.config = item;
                paths.Add(l);
            }
            MapWaypoint p0 = points[startPoint];

            currentWaypoint = p0;
            if (playerObject == null)
                playerObject = Instantiate(playerPrefab, p0.transform.position, Quaternion.identity, mapBg);

            playerObject.transform.localScale = Vector3.one;
            ShowPlayer();

            UpdateMapDisplay();
        }


        void ShowPlayer ()
        {
            // no angle update - we don't procedurally animate the player
            cameraFraming.ShowPlayer();
        }

        /// <summary>
        /// Lines are always cleared first so that no stale highlight survives. Completed nodes then
        /// have their sprite replaced by the NONE descriptor's sprite, which overrides the visuals
        /// set in Show.
        /// </summary>
        void UpdateMapDisplay ()
        {
            // deactivate everything, then activate only possible paths from current waypoint
            foreach (MapLine l in paths) {
                l.Activate(false);
            }
            if (movingPath == null) {
                foreach (MapLine l in paths) {
                    if (l.ConnectedTo(currentWaypoint)) {
                        if (CanWalkTo(currentWaypoint, l.OtherEnd(currentWaypoint))) {
                            l.Activate(true, currentWaypoint);
                        }
                    }
                }
            }
            else {
                movingPath.Activate(true);
            }

            var session = Profile.GetSession();

            foreach (MapWaypoint p in points.Values) {
                p.RefreshState(CanWalkTo(currentWaypoint, p));
                if (p.config.completed) {
                    var point = LookupWaypointData(WaypointType.NONE);
                    p.SetSprite(point.sprite);
                }
            }

            timeDisplay.text = Profile.GetSession().time.GetTimeFormat();
        }

        bool mousePressed = false;

        /// <summary>
        /// A left press on the map background starts a camera drag. Update ends it once no mouse
        /// button is held.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && !mousePressed) {
                cameraFraming.StartDrag(player.controllers.Mouse.screenPosition);
                mousePressed = true;
            }
        }

        /// <summary>
        /// Refreshes the clock every frame and adds the day, replacing the shorter text
        /// UpdateMapDisplay writes. Mouse and gamepad handling are skipped while the Rewired player
        /// is not playing.
        /// </summary>
        public void Update ()
        {
            var session = Profile.GetSession();

            timeDisplay.text = session.time.GetTimeFormat() + ", day " + session.time.day;
            SceneSingleton<MapUI>.instance.mapSidepanel.SetClockPosition(session.time.currentDayProgress());

            if (!player.isPlaying) return;
            Rewired.Mouse mouse = player.controllers.Mouse;
            // Because && binds tighter than ||, a right press starts a drag only when none is
            // active, but a middle press calls StartDrag every time.
            if (!mousePressed && mouse.GetButtonDown(1) || mouse.GetButtonDown(2))
            {
                mousePressed = true;
                cameraFraming.StartDrag(mouse.screenPosition);
            }
            if (mousePressed)
            {
                cameraFraming.DragTo(mouse.screenPosition);
            }
            if (mousePressed && !mouse.GetButton(0) && !mouse.GetButton(1) && !mouse.GetButton(2))
            {
                cameraFraming.StopDrag();
                mousePressed = false;
            }
            // Cursor movement, selection, focusing and camera panning only run while the map UI
            // accepts input.
            if (SceneSingleton<MapUI>.instance.inputEnabled) {
                GamepadCursorMovement();

                if (player.GetButtonDown((int)Actions.UISubmit) && currentCursorWaypoint != null) {
                    WalkToWaypoint(currentCursorWaypoint);
                    ClearGampadCursor();
                }

                if (player.GetButtonDown((int)Actions.FocusPlayer))
                    cameraFraming.ShowPlayer();

                var rightStick = player.GetAxis2D((int)Actions.MapStickX, (int)Actions.MapStickY);
                cameraFraming.MoveBy(rightStick);

                // A squared magnitude of 0.1 means the stick has moved about 0.32 or more, which
                // counts as panning and hides any hint.
                if (rightStick.sqrMagnitude > 0.1) {
                    TooltipEngine.current.HideHint();
                }
            }
        }

        /// <summary>
        /// Returns true when a cancel was used to close an open hint, so the caller can stop there.
        /// </summary>
        public bool HandleCancel()
        {       
            if (TooltipEngine.current.HasHint()) {
                TooltipEngine.current.HideHint();
                return true;
            }
            return false;
        }


        /// <summary>
        /// Mouse hover takes over from the gamepad, so the gamepad cursor and its hint are cleared.
        /// </summary>
        public void onWaypointEnterEventHandler(object obj, PointerEventData eventData)
        {
            ClearGampadCursor();

        }

        public void onWaypointExitEventHandler(object obj, PointerEventData eventData)
        {

        }
        /// <summary>
        /// Finds the first line joining the two waypoints in either direction, or null if there is
        /// none.
        /// </summary>
        private MapLine GetMapPath(MapWaypoint from, MapWaypoint to)
        {
            return paths.FirstOrDefault(x => x.Connects(from, to));
        }

        public void onWaypointClickEventHandler(object obj, PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            MapWaypoint waypoint = obj as MapWaypoint;
            WalkToWaypoint(waypoint);
        }

        /// <summary>
        /// A line must exist between the two waypoints. With ForwardEdgesOnly and no force, `to`
        /// must also be the line's `to` end. For a line A→B, A→B is allowed and B→A is refused
        /// unless forced.
        /// </summary>
        private bool CanWalkTo (MapWaypoint from, MapWaypoint to, bool force = false)
        {
            MapLine path = GetMapPath(from, to);
            if (path == null) {
                return false;
            } else if (walkDirection == WalkDirection.ForwardEdgesOnly && !force && path.to != to) {
                return false;
            } else {
                return true;
            }
        }

        [NonSerialized]
        public bool walking = false;

        /// <summary>
        /// Ignored while another walk is running or when no line connects the waypoints. The
        /// one-second tween moves the player. On completion, lastMapPosition is read before
        /// SetPlayerPosition replaces currentWaypoint and clears movingPath, so the order matters
        /// there. When difficultyScaling is 3, visits 3, 6 and 9 each raise the difficulty by one.
        /// </summary>
        private void WalkToWaypoint(MapWaypoint waypoint, bool force = false)
        {
            var session = Profile.GetSession();
            if (movingPath != null) {
                return;
            }

            movingPath = GetMapPath(currentWaypoint, waypoint);

            if (movingPath == null) {
                return;
            }

            if (!CanWalkTo(currentWaypoint, waypoint, force)) {
                movingPath = null;
                return;
            }

            float time = 1;
            
            GetComponent<MapCameraFraming>().ShowPlayer();
            walking = true;
            playerObject.transform.DOMove(waypoint.gameObject.transform.position, time).SetEase(Ease.OutSine).OnComplete(() => {
            }).OnComplete(() => {
                // when we arrive at the end of this segment, display waypoint
                session.time.AddTime(movingPath.config.travelTime);

                session.lastMapPosition = currentWaypoint != null ? currentWaypoint.config.pointId : "";
                this.SetPlayerPosition(waypoint);

                session.currentMapPosition = waypoint.config.pointId;
                session.nodesVisitedCurrentMap += 1;
                int difficultyStep = loadedMapData.baseMapData.difficultyScaling;
                if (difficultyStep > 0 && session.nodesVisitedCurrentMap % difficultyStep == 0 && session.nodesVisitedCurrentMap > 0) {
                    session.currentDifficulty += 1;
                }

                walking = false;


                SessionRuntime.instance.events.SendEvent(this, new VisitMapNodeEvent {
                    nodeState = waypoint.config
                });

                if (!disableEvents) {
                    // Shows the node's event only when events are enabled. The waypoint is then
                    // refreshed as not walkable.
                    eventDisplayHander.ShowEvent(waypoint.config, session!, this.loadedMapData);
                    waypoint.RefreshState(false);
                }
            }).SetUpdate(false);

            MusicHandler.currentHandler.PlayAudio(walkSound, 0.9f, 1.1f);

            // Runs at once, so only movingPath is lit while the player is walking.
            UpdateMapDisplay();

        }
        /// <summary>
        /// When true, arriving at a node skips showing its event.
        /// </summary>
        public bool disableEvents = false;

        /// <summary>
        /// Ids that are not on the map are ignored.
        /// </summary>
        public void SetPlayerPosition(string waypointId)
        {
            MapWaypoint waypoint;
            if (!points.TryGetValue(waypointId, out waypoint)) return;
            SetPlayerPosition(waypoint);
        }

        /// <summary>
        /// Snaps the player to the waypoint and ends any walk, then reframes the camera and the
        /// highlights.
        /// </summary>
        public void SetPlayerPosition(MapWaypoint waypoint)
        {
            if (waypoint == null) return;
            currentWaypoint = waypoint;
            movingPath = null;
            playerObject.transform.position = waypoint.transform.position;
            ShowPlayer();
            UpdateMapDisplay();
        }

        /// <summary>
        /// Stores the session and map data before Show, which reads both. Then it restores the
        /// saved position. If a combat result is waiting, it is processed. An escape reopens the
        /// current node and forces a walk back to the previous one, which ignores ForwardEdgesOnly.
        /// With no combat result, the interaction at the current node resumes.
        /// </summary>
        public void InitFromSession(GameSession session, LoadedMapData loadedMapData)
        {
            this.session = session;
            this.loadedMapData = loadedMapData;
            Show();

            if (!String.IsNullOrEmpty(session.currentMapPosition)) {
                SetPlayerPosition(session.currentMapPosition);
            }

            var initConfig = MapSetup.InitConfig;
            if (initConfig.notEmpty) {
                eventDisplayHander.ProcessCombatResult(session, Profile.GetSaveSlot(), loadedMapData, initConfig);

                if (initConfig.combatResult.type == CombatRunner.CombatResultType.Escape) {
                    Debug.Log("Escaped from combat");

                    MapWaypoint escapeTo = points.GetValueOrDefault(session.lastMapPosition);
                    // Unity's implicit bool conversion on the object makes a missing previous
                    // position false.
                    if (escapeTo) {
                        // force return for this trip
                        session.mapState.GetNode(session.currentMapPosition).completed = false;
                        WalkToWaypoint(escapeTo, true);
                    }
                    else {
                        Debug.LogWarning("Impossible escape. No previous position.");
                    }
                }
            } else {
                var node = currentWaypoint?.config;
                if (node != null) {
                    eventDisplayHander.ResumeNodeInteraction(session, loadedMapData, node);

                }
            }
        }

        private void ClearGampadCursor()
        {
            gamepadCursor.SetActive(false);
            currentCursorWaypoint = null;
            TooltipEngine.current.HideHint();
        }

        /// <summary>
        /// Moves from the cursor waypoint, or from the player's waypoint when the cursor is hidden.
        /// Unless MapForcePath is held, only waypoints the player can walk to are candidates.
        /// Releasing MapForcePath while the cursor rests on one that can't be walked to snaps the
        /// cursor back.
        /// </summary>
        void GamepadCursorMovement ()
        {
            MapWaypoint start = currentCursorWaypoint;
            if (start == null)
                start = currentWaypoint;

            bool forcePath = !player.GetButton((int)Actions.MapForcePath);
            // Force going back to current point if cursor is at the end of an invalid path
            if (player.GetButtonUp((int)Actions.MapForcePath) && currentCursorWaypoint != null && !CanWalkTo(currentWaypoint, currentCursorWaypoint)) {
                ClearGampadCursor();
                cameraFraming.ShowPlayer();
            }
            var rightStick = player.GetAxis2D((int)Actions.UIHorizontal, (int)Actions.UIVertical);
            if (SceneSingleton<ExtraNavigationSystem>.instance?.Active ?? false)
                rightStick = Vector2.zero;

            MapWaypoint best = null;
            float bestDot = 0.0f;

            // A candidate's score is its dot product with the stick divided by its squared
            // distance, which favours near points in the stick's direction. With the stick at
            // (1,0), a point at (100,0) scores 0.01 and one at (200,0) scores 0.005, so the nearer
            // point wins. Points behind the stick are skipped.
            if (rightStick.magnitude > 0.5) {
                if (player.GetButtonRepeating((int)Actions.UIHorizontal) ||
                    player.GetButtonRepeating((int)Actions.UIVertical) ||
                    player.GetNegativeButtonRepeating((int)Actions.UIHorizontal) ||
                    player.GetNegativeButtonRepeating((int)Actions.UIVertical)) {
                    foreach (var (id, p) in points) {
                        if (p == start) continue;
                        if (forcePath && !CanWalkTo(currentWaypoint, p)) {
                            continue;
                        }

                        Vector3 d = p.gameObject.transform.position - start.transform.position;
                        float dot = Vector3.Dot(d, rightStick);
                        if (dot <= 0.0f) continue;
                        dot /= d.sqrMagnitude;
                        if (best == null || dot > bestDot) {
                            best = p;
                            bestDot = dot;
                        }
                    }
                }
            }

            if (best != null) {
                // The cursor jumps there on first appearance and tweens over 0.5 s after that.
                if (currentCursorWaypoint == null) {
                    gamepadCursor.transform.position = best.gameObject.transform.position;
                }
                else {
                    gamepadCursor.transform.DOMove(best.gameObject.transform.position, 0.5f);
                }
                gamepadCursor.SetActive(true);

                currentCursorWaypoint = best;
                cameraFraming.ShowObject(gamepadCursor);

                // show tooltip
                var hint = best.GetComponent<UITextHint>();
                hint.ShowManually(true);
            }
        }

        /// <summary>
        /// Payload sent to the session runtime's events each time the player arrives at a node.
        /// </summary>
        public class VisitMapNodeEvent
        {
            public MapState.Node nodeState;
        }

        public LoadedMapData GetCurrentMapData()
        {
            return loadedMapData;
        }
    }
}
