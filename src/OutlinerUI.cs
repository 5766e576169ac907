/*
 * Draws a draggable, resizable IMGUI window that lists the scene's atoms as a collapsible tree of
 * category, type, root atom, child atom and, for Person atoms, their named controllers. Clicks in
 * the window become selection, visibility, on/off and position/rotation state changes.
 * RefreshHierarchy rebuilds groupedRoots and childMap from SuperController's atom list, and OnGUI
 * draws from those structures on each GUI event. UpdateLogic calls RefreshHierarchy when dirty is
 * set and the left mouse button is up, or once more than four seconds have passed since the last
 * rebuild. Expansion lives in three string sets, and BuildVisibleControllerList walks the same
 * sets so that a Shift range selection follows on-screen order into the core's MultiSelection. A
 * transparent Unity UI image is kept under the window's rectangle while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BlenderSuite
{
    /// <summary>
    /// Owned by a BlenderSuitePlugin, which supplies Ops for the pivot and mirror modes and the
    /// shared MultiSelection and LastKnownSelection that every selectable row reads and writes.
    /// </summary>
    public class OutlinerUI
    {
        private BlenderSuitePlugin _core;

        // UI State
        private bool showUI = true;
        /// <summary>
        /// The window starts with its left edge at Screen.width - 340 while being 350 wide, so its
        /// right 10 pixels overhang the screen. On a 1920-wide screen x is 1580, and the first
        /// ClampWindowToScreen call moves it to 1570.
        /// </summary>
        private Rect outlinerRect = new Rect(Screen.width - 340, 60, 350, 600);
        /// <summary>
        /// Set by the filter buttons, the row toggles, resizing and MarkDirty. UpdateLogic consumes
        /// it by rebuilding the tree once the left mouse button is released, so a drag does not
        /// trigger a rebuild on every frame.
        /// </summary>
        private bool dirty; 

        // Data Structure: Hierarchical Tree
        private SortedDictionary<string, SortedDictionary<string, List<Atom>>> groupedRoots = new SortedDictionary<string, SortedDictionary<string, List<Atom>>>();
        /// <summary>
        /// Together with groupedRoots above (category, then type, then root atoms), this maps each
        /// parent atom to its child atoms. Each atom RefreshHierarchy keeps goes into exactly one
        /// of the two: into childMap when GetParentAtom finds a parent, otherwise into
        /// groupedRoots. Both hold lists borrowed from listPool and are emptied by
        /// RecycleCollections.
        /// </summary>
        private Dictionary<Atom, List<Atom>> childMap = new Dictionary<Atom, List<Atom>>();

        // Tree UI State
        private HashSet<string> expandedNodes = new HashSet<string>();
        /// <summary>
        /// Expansion keys work as follows. expandedNodes holds atom uids, plus uid + "_Root" for a
        /// Person's controller list. This set holds category names. expandedTypes holds
        /// "category/type" strings. All three survive refreshes and are reset only by
        /// OnSceneLoaded.
        /// </summary>
        private HashSet<string> expandedCategories = new HashSet<string>();
        private HashSet<string> expandedTypes = new HashSet<string>();
        
        private Vector2 scrollPosition;
        public bool UseBlenderCoords;
        /// <summary>
        /// A value of 0 shows every atom, 1 only atoms that are on, and 2 only atoms that are off.
        /// It is applied in RefreshHierarchy and again in TraverseAtomForList.
        /// </summary>
        private int filterAtomMode = 0;
        /// <summary>
        /// A value of 0 shows every Person controller, 1 only controllers that are not hidden, and
        /// 2 only hidden ones. It is applied while drawing Person controller rows and in
        /// TraverseAtomForList, not in RefreshHierarchy.
        /// </summary>
        private int filterCtrlMode = 0;

        /// <summary>
        /// Holds the Time.time of the last rebuild. UpdateLogic polls again once more than 4
        /// seconds have passed since this value.
        /// </summary>
        private float lastRefreshTime = 0f;

        // Selection State
        private FreeControllerV3 rangeSelectAnchor = null;

        // Resize Constraints
        private const float MIN_WINDOW_WIDTH = 350f;
        private const float MIN_WINDOW_HEIGHT = 300f;

        // Double-Click Detection
        private float lastClickTime = 0f;
        /// <summary>
        /// Together with lastClickTime, this records the previous selection click. A second click
        /// on the same controller within the threshold, measured in Time.realtimeSinceStartup,
        /// counts as a double-click.
        /// </summary>
        private FreeControllerV3 lastClickedCtrl = null;
        private const float DOUBLE_CLICK_THRESHOLD = 0.3f; // 300ms

        // Cached GUI Styles
        private bool stylesInitialized = false;
        /// <summary>
        /// These styles are built once by InitStyles from inside OnGUI, since GUI.skin is read
        /// there. stylesInitialized guards that build and is cleared by Cleanup so the styles are
        /// built again next time.
        /// </summary>
        private GUIStyle styleWindow, styleLabelBase, styleItemNormal, styleItemActive, styleItemMulti, styleItemDisabled;
        private GUIStyle styleFoldout, styleEyeNormal, styleEyeHidden;
        private GUIStyle styleToolsBox, styleCategoryHeader, styleTypeHeader;
        private GUIStyle styleBtnOn, styleBtnOff, styleBtnSmall, styleBtnToggleNormal, styleBtnToggleActive;
        /// <summary>
        /// These 1x1 textures serve as hover and highlight backgrounds. They are Unity objects
        /// created at runtime, so Cleanup destroys them explicitly.
        /// </summary>
        private Texture2D texHover, texActive, texMulti;

        // Resize State
        private bool isResizingRight = false;
        private bool isResizingBottom = false;

        // Outliner Trap
        private GameObject outlinerTrapObj;
        /// <summary>
        /// A transparent Unity UI Image kept in step with outlinerRect. UpdateOutlinerTrap creates
        /// it lazily, and OnGUI deactivates it while the window is hidden.
        /// </summary>
        private RectTransform outlinerTrapRect;

        // --- OPTIMIZATION: GC Pooling & Caching ---
        private Stack<List<Atom>> listPool = new Stack<List<Atom>>();
        /// <summary>
        /// Row labels are cached per atom and per controller so drawing does not rebuild strings on
        /// each GUI event. RefreshHierarchy and OnSceneLoaded clear both caches, so a renamed atom
        /// shows its new name after the next rebuild. listPool above recycles the tree's inner
        /// lists between rebuilds.
        /// </summary>
        private Dictionary<Atom, GUIContent> atomLabelCache = new Dictionary<Atom, GUIContent>();
        private Dictionary<FreeControllerV3, GUIContent> ctrlLabelCache = new Dictionary<FreeControllerV3, GUIContent>();
        
        // Selection Text Cache
        private int lastSelCount = -1;
        /// <summary>
        /// lastSelCount starts at -1 so the first draw always builds this text, even when the
        /// selection is empty.
        /// </summary>
        private string cachedSelText = "Sel: 0";

        public OutlinerUI(BlenderSuitePlugin core)
        {
            _core = core;
        }

        /// <summary>
        /// Releases what this object created at runtime: the trap GameObject, the textures and the
        /// pooled lists. Resetting stylesInitialized makes the next OnGUI call rebuild the styles
        /// and their textures.
        /// </summary>
        public void Cleanup()
        {
            if (outlinerTrapObj != null) UnityEngine.Object.Destroy(outlinerTrapObj);

            if (texHover) UnityEngine.Object.Destroy(texHover);
            if (texActive) UnityEngine.Object.Destroy(texActive);
            if (texMulti) UnityEngine.Object.Destroy(texMulti);
            // The toggle buttons' backgrounds are made in InitStyles too, which builds them again
            // if the plug-in is enabled again.
            if (stylesInitialized) { UnityEngine.Object.Destroy(styleBtnOn.normal.background); UnityEngine.Object.Destroy(styleBtnOff.normal.background); UnityEngine.Object.Destroy(styleBtnToggleActive.normal.background); stylesInitialized = false; }

            // Dispose of pooled collections
            RecycleCollections();
            // RecycleCollections first moves the tree's lists into listPool, so clearing the pool
            // afterwards drops every list at once.
            listPool.Clear();
        }

        /// <summary>
        /// Called for a new scene. It drops the tree and the label caches, which hold references to
        /// the old scene's atoms, resets expansion and the range anchor, then opens default
        /// branches. It does not rebuild the tree itself; the tree fills on the next refresh.
        /// </summary>
        public void OnSceneLoaded()
        {
            // Clean up lingering references from previous scene
            RecycleCollections();
            atomLabelCache.Clear();
            ctrlLabelCache.Clear();
            
            // Reset Expanded State for a clean slate
            expandedCategories.Clear();
            expandedTypes.Clear();
            expandedNodes.Clear();
            rangeSelectAnchor = null;

            // Expand to show "Person" atoms as top-level default
            expandedCategories.Add("Person");
            expandedCategories.Add("Custom Assets");
            expandedTypes.Add("Person/"); 
            expandedTypes.Add("Custom Assets/CustomUnityAsset");
        }

        // --- HELPER METHODS ---

        public void ToggleShow()
        {
            // Showing the window rebuilds at once if a change was flagged while it was hidden,
            // since UpdateLogic does nothing while the window is hidden.
            showUI = !showUI;
            if (showUI && dirty) RefreshHierarchy();
        }

        public void MarkDirty() 
        { 
            dirty = true; 
        }

        /// <summary>
        /// Per-frame driver. Because it returns at once while the window is hidden, a hidden
        /// outliner never rebuilds.
        /// </summary>
        public void UpdateLogic()
        {
            if (!showUI) return;

            // Handle UI Debouncing
            if (dirty && !Input.GetMouseButton(0))
            {
                // The rebuild is deferred while the left button is held, so that dragging,
                // resizing or clicking rows cannot swap the tree out mid-interaction.
                RefreshHierarchy(); dirty = false; lastRefreshTime = Time.time; 
            }

            // Slow polling as a fallback for scene updates, throttled to prevent GC spam
            if (!Input.GetMouseButton(0) && Time.time - lastRefreshTime > 4.0f) RefreshHierarchy();
        }

        /// <summary>
        /// Runs for every IMGUI event, and the order of steps matters. The styles must exist before
        /// GUI.Window draws. The size limits and screen clamping then correct the rectangle the
        /// window returned, and the trap is placed over that final rectangle.
        /// </summary>
        public void OnGUI()
        {
            if (!showUI) 
            { 
                // The trap is switched off so it stops covering the area where the window was.
                if (outlinerTrapObj != null && outlinerTrapObj.activeSelf) outlinerTrapObj.SetActive(false); 
                return; 
            }
            
            if (!stylesInitialized) InitStyles();

            GUI.backgroundColor = new Color(0.15f, 0.15f, 0.15f, 0.95f);
            
            // GUI.Window calls DrawWindow with coordinates local to the window and returns the
            // rectangle after any move made by GUI.DragWindow. The id 2025 identifies this window
            // and has to stay the same from frame to frame.
            outlinerRect = GUI.Window(2025, outlinerRect, DrawWindow, "Scene Outliner (F1)", styleWindow);

            // Resize Constraints
            if (outlinerRect.width < MIN_WINDOW_WIDTH) outlinerRect.width = MIN_WINDOW_WIDTH;
            if (outlinerRect.height < MIN_WINDOW_HEIGHT) outlinerRect.height = MIN_WINDOW_HEIGHT;

            ClampWindowToScreen();
            UpdateOutlinerTrap();
        }

        // =========================================================================
        // UI IMPLEMENTATION
        // =========================================================================

        private void ClampWindowToScreen()
        {
            // This only moves the window and never shrinks it. The right and bottom checks run
            // after the left and top ones, so a window larger than the screen ends up with a
            // negative x or y.
            float x = outlinerRect.x;
            float y = outlinerRect.y;
            float w = outlinerRect.width;
            float h = outlinerRect.height;

            if (x < 0) x = 0;
            if (y < 0) y = 0;
            // For example, with a screen width of 1280, x of 1000 and width of 350, the right edge
            // is 1000 + 350 = 1350, which exceeds 1280, so x becomes 930.
            if (x + w > Screen.width) x = Screen.width - w;
            if (y + h > Screen.height) y = Screen.height - h;

            outlinerRect.x = x;
            outlinerRect.y = y;
        }

        /// <summary>
        /// Draws the header row, the tools box and the tree for one IMGUI event. Buttons act only
        /// when Event.current.button is 0, so right and middle clicks on them change nothing. The
        /// scroll view is closed in a finally block so that EndScrollView still pairs with
        /// BeginScrollView if the tree throws.
        /// </summary>
        private void DrawWindow(int id)
        {
            Event e = Event.current;

            GUILayout.BeginHorizontal();
                if (GUILayout.Button("Refresh", GUILayout.Height(20))) if (e.button == 0) RefreshHierarchy();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(20))) if (e.button == 0) showUI = false;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            // --- TOOLS BOX ---
            GUILayout.BeginVertical(styleToolsBox);
                GUILayout.BeginHorizontal();
                    // The bracketed mode label is tinted through GUI.color, which is set back to
                    // white right after so later controls are not tinted.
                    if (_core.Ops.IsBlenderMode) { GUI.color = new Color(1f, 0.6f, 0f); GUILayout.Label("<b>[ BLENDER ]</b>", styleLabelBase, GUILayout.ExpandWidth(false)); } 
                    else { GUI.color = Color.gray; GUILayout.Label("<b>[ VAM ]</b>", styleLabelBase, GUILayout.ExpandWidth(false)); }
                    GUI.color = Color.white;

                    GUILayout.Space(10);
                    
                    // Cache the selection text label construction to avoid GC pressure just from re-evaluating string interpolation
                    if (_core.MultiSelection.Count != lastSelCount) {
                        lastSelCount = _core.MultiSelection.Count;
                        cachedSelText = $"Sel: {lastSelCount}";
                    }
                    GUILayout.Label(cachedSelText, styleLabelBase, GUILayout.ExpandWidth(false)); 
                    
                    GUILayout.FlexibleSpace(); 
                    bool useZUp = GUILayout.Toggle(UseBlenderCoords, "Z-Up", GUILayout.ExpandWidth(false));
                    // The toggle's result is stored only when the current event's button is 0,
                    // matching the buttons, so other mouse buttons leave the setting as it was.
                    if (e.button == 0) UseBlenderCoords = useZUp;
                GUILayout.EndHorizontal();

                GUILayout.Space(4);

                // The pivot and mirror rows appear only in Blender mode. Each row of DrawToggleBtn
                // buttons works as a radio group: it highlights the value read into cP, cM or cA
                // before the row is drawn and writes the clicked choice back to Ops.
                if (_core.Ops.IsBlenderMode)
                {
                    GUILayout.BeginHorizontal();
                        GUILayout.Label("Pivot:", styleLabelBase, GUILayout.Width(45));
                        BlenderOperations.PivotMode cP = _core.Ops.CurrentPivotMode;
                        if (DrawToggleBtn("Indiv", cP == BlenderOperations.PivotMode.Individual)) _core.Ops.CurrentPivotMode = BlenderOperations.PivotMode.Individual;
                        if (DrawToggleBtn("Median", cP == BlenderOperations.PivotMode.MedianPoint)) _core.Ops.CurrentPivotMode = BlenderOperations.PivotMode.MedianPoint;
                        if (DrawToggleBtn("Active", cP == BlenderOperations.PivotMode.ActiveElement)) _core.Ops.CurrentPivotMode = BlenderOperations.PivotMode.ActiveElement;
                    GUILayout.EndHorizontal();

                    GUILayout.Space(2);

                    GUILayout.BeginHorizontal();
                        GUILayout.Label("Mirror:", styleLabelBase, GUILayout.Width(45));
                        BlenderOperations.MirrorMode cM = _core.Ops.CurrentMirrorMode;
                        if (DrawToggleBtn("Off", cM == BlenderOperations.MirrorMode.None)) _core.Ops.CurrentMirrorMode = BlenderOperations.MirrorMode.None;
                        if (DrawToggleBtn("Global", cM == BlenderOperations.MirrorMode.Global)) _core.Ops.CurrentMirrorMode = BlenderOperations.MirrorMode.Global;
                        if (DrawToggleBtn("Local", cM == BlenderOperations.MirrorMode.Local)) _core.Ops.CurrentMirrorMode = BlenderOperations.MirrorMode.Local;
                    GUILayout.EndHorizontal();

                    // The axis row shows only while mirroring is on. It tests cM as read before
                    // this event's clicks, so choosing Off hides the row from the next event on.
                    if (cM != BlenderOperations.MirrorMode.None)
                    {
                        GUILayout.Space(2);
                        GUILayout.BeginHorizontal();
                            GUILayout.Label("Axis:", styleLabelBase, GUILayout.Width(45));
                            BlenderOperations.MirrorAxis cA = _core.Ops.CurrentMirrorAxis;
                            if (DrawToggleBtn("X", cA == BlenderOperations.MirrorAxis.X)) _core.Ops.CurrentMirrorAxis = BlenderOperations.MirrorAxis.X;
                            if (DrawToggleBtn("Y", cA == BlenderOperations.MirrorAxis.Y)) _core.Ops.CurrentMirrorAxis = BlenderOperations.MirrorAxis.Y;
                            if (DrawToggleBtn("Z", cA == BlenderOperations.MirrorAxis.Z)) _core.Ops.CurrentMirrorAxis = BlenderOperations.MirrorAxis.Z;
                        GUILayout.EndHorizontal();
                    }
                }

                GUILayout.Space(4);

                GUILayout.BeginHorizontal();
                    GUILayout.Label("Atoms:", styleLabelBase, GUILayout.Width(45));
                    // Filter buttons only set dirty, and UpdateLogic rebuilds after the mouse is
                    // released. The atom filter needs that rebuild because RefreshHierarchy is
                    // where it removes atoms.
                    if (DrawToggleBtn("All", filterAtomMode == 0)) { filterAtomMode = 0; dirty = true; }
                    if (DrawToggleBtn("On", filterAtomMode == 1)) { filterAtomMode = 1; dirty = true; }
                    if (DrawToggleBtn("Off", filterAtomMode == 2)) { filterAtomMode = 2; dirty = true; }
                    
                    GUILayout.Space(10);

                    GUILayout.Label("Ctrls:", styleLabelBase, GUILayout.Width(40));
                    if (DrawToggleBtn("All", filterCtrlMode == 0)) { filterCtrlMode = 0; dirty = true; }
                    if (DrawToggleBtn("Vis", filterCtrlMode == 1)) { filterCtrlMode = 1; dirty = true; }
                    if (DrawToggleBtn("Hid", filterCtrlMode == 2)) { filterCtrlMode = 2; dirty = true; }
                GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(4);

            // --- TREE VIEW ---
            try 
            {
                scrollPosition = GUILayout.BeginScrollView(scrollPosition);
                // The current selection is read once per draw and handed down to every row.
                FreeControllerV3 currentSelection = SuperController.singleton.GetSelectedController();
                Atom currentAtom = SuperController.singleton.GetSelectedAtom();

                // Categories are drawn in the SortedDictionary's key order, except that Person is
                // moved to the front. BuildVisibleControllerList repeats this ordering, and the
                // two must stay in step for Shift range selection to match what is on screen.
                List<string> categoryKeys = new List<string>(groupedRoots.Keys);
                if (categoryKeys.Contains("Person"))
                {
                    categoryKeys.Remove("Person");
                    categoryKeys.Insert(0, "Person");
                }

                // Level 1: Category Loop (Person, Custom Assets, etc.)
                foreach (var catKey in categoryKeys)
                {
                    var typesDict = groupedRoots[catKey];
                    GUILayout.BeginHorizontal(); 
                    bool catExpanded = expandedCategories.Contains(catKey);

                    // Clicking a category arrow toggles the category. With Shift held, every
                    // "category/type" key under it is also set to the category's new state, rather
                    // than each type being flipped on its own.
                    if (GUILayout.Button(catExpanded ? "▼" : "▶", styleFoldout, GUILayout.Width(20), GUILayout.Height(22)))
                    {
                        if (e.button == 0) 
                        { 
                            bool shouldExpand = !catExpanded;
                            
                            // Toggle the category itself
                            if (shouldExpand) expandedCategories.Add(catKey); 
                            else expandedCategories.Remove(catKey); 

                            // Shift+Click to recursively set all sub-types
                            if (e.shift)
                            {
                                foreach (var typeKey in typesDict.Keys)
                                {
                                    string typeUID = catKey + "/" + typeKey;
                                    if (shouldExpand) expandedTypes.Add(typeUID);
                                    else expandedTypes.Remove(typeUID);
                                }
                            } 
                        }
                    }
                    GUILayout.Label(catKey, styleCategoryHeader);
                    GUILayout.EndHorizontal();

                    // The state read before the click above is used, so a toggle takes effect from
                    // the next GUI event.
                    if (catExpanded) 
                    {
                        // Level 2: Type Loop (Camera, Box, etc.)
                        foreach (var typeEntry in typesDict)
                        {
                            string typeKey = typeEntry.Key;
                            List<Atom> atomsOfType = typeEntry.Value;
                            string typeUID = catKey + "/" + typeKey;

                            // Flattening for Person or CoreControl
                            if (string.IsNullOrEmpty(typeKey))
                            {
                                // An empty type key is how RefreshHierarchy files Person atoms.
                                // Those atoms are drawn at indent 2 straight under the category,
                                // with no type header and no type expansion check.
                                foreach (Atom a in atomsOfType)
                                {
                                    // An exception while drawing one atom is swallowed so the
                                    // remaining atoms in the group still draw.
                                    try { DrawAtomNode(a, 2, currentAtom, currentSelection); } catch { }
                                }
                                continue;
                            }

                            GUILayout.BeginHorizontal();
                                GUILayout.Space(16);
                                bool typeExpanded = expandedTypes.Contains(typeUID);
                                // Shift on a type arrow gives every root atom of the type the
                                // type's new state in expandedNodes. This opens or closes their
                                // child rows and Person rows, but not a Person's "_Root"
                                // controller list.
                                if (GUILayout.Button(typeExpanded ? "▼" : "▶", styleFoldout, GUILayout.Width(20), GUILayout.Height(18)))
                                {
                                    if (e.button == 0) 
                                    { 
                                        bool shouldExpand = !typeExpanded;
                                        if (shouldExpand) expandedTypes.Add(typeUID); 
                                        else expandedTypes.Remove(typeUID);

                                        // Shift+Click to expand all atoms in this type
                                        if (e.shift)
                                        {
                                            foreach (var a in atomsOfType)
                                            {
                                                if (shouldExpand) expandedNodes.Add(a.uid);
                                                else expandedNodes.Remove(a.uid);
                                            }
                                        }
                                    }
                                }
                                GUILayout.Label(typeKey, styleTypeHeader);
                            GUILayout.EndHorizontal();

                            if (typeExpanded) 
                            {
                                // Level 3: Atom Loop
                                foreach (Atom atom in atomsOfType) 
                                {
                                    // Atoms under a type header sit one level deeper, at indent 3,
                                    // than flattened Person atoms. That level decides in
                                    // DrawAtomNode whether their children get a [type] prefix.
                                    try { DrawAtomNode(atom, 3, currentAtom, currentSelection); } catch { }
                                }
                            }
                        }
                    }
                    GUILayout.Space(2);
                }
            }
            finally 
            {
                GUILayout.EndScrollView();
            }

            // Resize handling runs before GUI.DragWindow. A mouse-down on an edge is consumed with
            // Use(), so it is not also taken as the start of a window drag.
            HandleResizeInsideWindow();
            GUI.DragWindow();
        }

        /// <summary>
        /// The handles are rectangles in window-local coordinates: a 10-pixel strip down the right
        /// edge, one along the bottom, and the 10x10 square where they meet. The corner test runs
        /// after the edge tests, so a press in the corner sets both flags. During a drag the mouse
        /// delta is added to the size, floored at the minimums, and a MouseUp seen here stops
        /// resizing.
        /// </summary>
        private void HandleResizeInsideWindow()
        {
            Event e = Event.current;
            float handleSize = 10f;
            
            Rect rightHandle = new Rect(outlinerRect.width - handleSize, 0, handleSize, outlinerRect.height);
            Rect bottomHandle = new Rect(0, outlinerRect.height - handleSize, outlinerRect.width, handleSize);
            Rect cornerHandle = new Rect(outlinerRect.width - handleSize, outlinerRect.height - handleSize, handleSize, handleSize);

            GUI.Label(new Rect(outlinerRect.width - 15, outlinerRect.height - 15, 15, 15), "◢", styleLabelBase);

            if (e.type == EventType.MouseDown)
            {
                if (rightHandle.Contains(e.mousePosition)) { isResizingRight = true; isResizingBottom = false; e.Use(); }
                else if (bottomHandle.Contains(e.mousePosition)) { isResizingBottom = true; isResizingRight = false; e.Use(); }
                if (cornerHandle.Contains(e.mousePosition)) { isResizingRight = true; isResizingBottom = true; e.Use(); }
            }
            else if (e.type == EventType.MouseUp) { isResizingRight = false; isResizingBottom = false; }
            else if (e.type == EventType.MouseDrag)
            {
                // For example, a width of 400 dragged by -80 gives max(350, 320) = 350, so the
                // window stops at its minimum width.
                if (isResizingRight) { outlinerRect.width = Mathf.Max(MIN_WINDOW_WIDTH, outlinerRect.width + e.delta.x); dirty = true; }
                if (isResizingBottom) { outlinerRect.height = Mathf.Max(MIN_WINDOW_HEIGHT, outlinerRect.height + e.delta.y); dirty = true; }
            }
        }

        /// <summary>
        /// Acts as one option of a radio row: the active choice uses the highlighted style. It
        /// returns true on the event in which the button is clicked.
        /// </summary>
        private bool DrawToggleBtn(string text, bool active)
        {
            return GUILayout.Button(text, active ? styleBtnToggleActive : styleBtnToggleNormal, GUILayout.Height(18));
        }

        /// <summary>
        /// Draws one atom row: fold arrow, ON/OFF button, label, P/R buttons and eye button. If the
        /// row is expanded, it then draws the Person controller rows and the child atoms beneath
        /// it, recursing at indentLevel + 1. The placeholder spaces stand in for controls that are
        /// not drawn, so later columns stay roughly aligned across rows.
        /// </summary>
        void DrawAtomNode(Atom atom, int indentLevel, Atom activeAtom, FreeControllerV3 activeCtrl)
        {
            if (atom == null) return;

            GUILayout.BeginHorizontal();
            GUILayout.Space(indentLevel * 16);

            bool hasChildren = childMap.ContainsKey(atom);
            bool isPerson = (atom.type == "Person");
            bool isExpanded = expandedNodes.Contains(atom.uid);
            Event e = Event.current;

            // TOGGLE AREA
            if (hasChildren || isPerson)
            {
                if (GUILayout.Button(isExpanded ? "▼" : "▶", styleFoldout, GUILayout.Width(20), GUILayout.Height(20)))
                {
                    if (e.button == 0) { if (isExpanded) expandedNodes.Remove(atom.uid); else expandedNodes.Add(atom.uid); }
                }
            }
            else GUILayout.Space(20);

            // ENABLE TOGGLE
            if (atom.type != "CoreControl") 
            {
                // Toggling on/off marks the tree dirty because the atom filter, when set to On or
                // Off, depends on atom.on.
                bool isOn = atom.on;
                string onLabel = isOn ? "ON" : "OFF";
                GUIStyle onStyle = isOn ? styleBtnOn : styleBtnOff;
                if (GUILayout.Button(onLabel, onStyle, GUILayout.Width(32), GUILayout.Height(18)))
                {
                    if (e.button == 0) { atom.SetOn(!atom.on); MarkDirty(); }
                }
            }
            else GUILayout.Space(36); 

            GUILayout.Space(4);

            // SELECTABLE BUTTON
            FreeControllerV3 ctrl = atom.mainController;
            bool isMultiSelected = (ctrl != null && _core.MultiSelection.Contains(ctrl));
            bool isLastSelected = (ctrl != null && ctrl == _core.LastKnownSelection);
            
            // Style priority: an off atom is greyed even if selected, then comes the last selected
            // controller, then any other member of the multi-selection.
            GUIStyle btnStyle = styleItemNormal;
            if (!atom.on) btnStyle = styleItemDisabled;
            else if (isLastSelected) btnStyle = styleItemActive;
            else if (isMultiSelected) btnStyle = styleItemMulti;

            GUIContent atomLabel;
            // The label is built once per refresh. Only atoms drawn deeper than indent 3 get a
            // grey [type] prefix. A child of a flattened Person root is drawn at 3 and shows only
            // its name, while a child of a typed root is drawn at 4 and shows, for example,
            // "[Camera] Cam1".
            if (!atomLabelCache.TryGetValue(atom, out atomLabel))
            {
                string icon = GetIconForType(atom.type);
                string nameDisplay = atom.name;
                if (atom.type != "Person" && indentLevel > 3) {
                    nameDisplay = $"<color=#aaaaaa>[{atom.type}]</color> {atom.name}";
                }
                atomLabel = new GUIContent($"{icon} {nameDisplay}");
                atomLabelCache[atom] = atomLabel;
            }

            if (GUILayout.Button(atomLabel, btnStyle, GUILayout.Height(20)))
            {
                if (e.button == 0) HandleSelectionClick(ctrl);
            }

            // PR + EYE BUTTONS
            if (ctrl != null) 
            { 
                // Person rows have no P/R buttons; 46 pixels of space stand in for them.
                if (atom.type != "Person") DrawPRButtons(ctrl); 
                else GUILayout.Space(46);
                DrawEyeButton(ctrl, atom, false); 
            }
            else GUILayout.Space(24);

            GUILayout.EndHorizontal(); 

            // isExpanded was read before this event's click, so children appear from the next GUI
            // event on.
            if (isExpanded)
            {
                if (isPerson) DrawPersonInternals(atom, indentLevel + 1, activeCtrl);
                if (hasChildren) { foreach (Atom child in childMap[atom]) DrawAtomNode(child, indentLevel + 1, activeAtom, activeCtrl); }
            }
        }

        /// <summary>
        /// Draws a Person's "Root Control" row, whose own fold arrow is keyed by uid + "_Root".
        /// When that row is open, it also draws one row for each other controller whose name ends
        /// in "Control". The controller filter replaces the root's selectable button with a
        /// "(Filtered)" label but keeps the arrow, so the list below stays reachable.
        /// </summary>
        void DrawPersonInternals(Atom atom, int indentLevel, FreeControllerV3 activeCtrl)
        {
            if (atom.mainController == null) return;

            bool passesFilter = true;
            if (filterCtrlMode == 1 && atom.mainController.hidden) passesFilter = false;
            if (filterCtrlMode == 2 && !atom.mainController.hidden) passesFilter = false;

            GUILayout.BeginHorizontal();
                GUILayout.Space(indentLevel * 16);
                string controlsUID = atom.uid + "_Root";
                bool expanded = expandedNodes.Contains(controlsUID);
                string icon = expanded ? "▼" : "▶";

                Event e = Event.current;
                if (GUILayout.Button(icon, styleFoldout, GUILayout.Width(20), GUILayout.Height(20))) {
                    if (e.button == 0) { if (expanded) expandedNodes.Remove(controlsUID); else expandedNodes.Add(controlsUID); }
                }

                if (passesFilter)
                {
                    FreeControllerV3 mainCtrl = atom.mainController;
                    bool isMultiSelected = _core.MultiSelection.Contains(mainCtrl);
                    GUIStyle btnStyle = (mainCtrl == _core.LastKnownSelection) ? styleItemActive : (isMultiSelected ? styleItemMulti : styleItemNormal);
                    
                    if (GUILayout.Button("🎯 Root Control", btnStyle, GUILayout.Height(18)))
                    {
                        if (e.button == 0) HandleSelectionClick(mainCtrl);
                    }
                    GUILayout.Space(46);
                    DrawEyeButton(mainCtrl, atom, true);
                }
                else GUILayout.Label("<color=#555555><i>(Filtered)</i></color>", styleLabelBase);
            GUILayout.EndHorizontal();

            if (expanded && atom.freeControllers != null)
            {
                foreach (var ctrl in atom.freeControllers)
                {
                    if (ctrl == null || ctrl == atom.mainController) continue;
                    // Rows that fail the name test or the controller filter are skipped entirely.
                    // TraverseAtomForList applies the same tests so range selection sees the same
                    // rows.
                    if (!ctrl.name.EndsWith("Control")) continue;
                    
                    if (filterCtrlMode == 1 && ctrl.hidden) continue;
                    if (filterCtrlMode == 2 && !ctrl.hidden) continue;

                    // Replace strips every occurrence of "Control"; for example, "headControl"
                    // becomes "head". DrawControllerRow caches the label the first time it sees
                    // the controller.
                    string simpleName = ctrl.name.Replace("Control", ""); 
                    DrawControllerRow(ctrl, simpleName, indentLevel + 1, activeCtrl);
                }
            }
        }

        /// <summary>
        /// The extra 20 pixels of indent take the place of a fold arrow, so controller labels line
        /// up with the atom labels above them. Unlike atom rows, the eye button here is given no
        /// atom, so Shift has no special meaning on it.
        /// </summary>
        void DrawControllerRow(FreeControllerV3 ctrl, string simpleName, int indentLevel, FreeControllerV3 activeCtrl)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(indentLevel * 16 + 20);

            bool isMultiSelected = _core.MultiSelection.Contains(ctrl);
            GUIStyle btnStyle = (ctrl == _core.LastKnownSelection) ? styleItemActive : (isMultiSelected ? styleItemMulti : styleItemNormal);

            GUIContent ctrlLabel;
            if (!ctrlLabelCache.TryGetValue(ctrl, out ctrlLabel))
            {
                ctrlLabel = new GUIContent("⚪ " + simpleName);
                ctrlLabelCache[ctrl] = ctrlLabel;
            }

            if (GUILayout.Button(ctrlLabel, btnStyle, GUILayout.Height(18)))
            {
                if (Event.current.button == 0) HandleSelectionClick(ctrl);
            }

            DrawPRButtons(ctrl);
            DrawEyeButton(ctrl);
            
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// P and R show as on for any state other than Comply. A click sets Comply when the button
        /// is on and On when it is off, so any other state returns to Comply on the first click. If
        /// the clicked controller is part of a multi-selection of two or more, every selected
        /// controller gets the new state computed from the clicked one.
        /// </summary>
        void DrawPRButtons(FreeControllerV3 ctrl)
        {
            // With no controller, 48 pixels of space stand in for the two buttons.
            if (ctrl == null) { GUILayout.Space(48); return; }

            bool posOn = (ctrl.currentPositionState != FreeControllerV3.PositionState.Comply);
            GUIStyle posStyle = posOn ? styleBtnOn : styleBtnOff;
            
            if (GUILayout.Button("P", posStyle, GUILayout.Width(20), GUILayout.Height(18)))
            {
                if (Event.current.button == 0) {
                    var newState = posOn ? FreeControllerV3.PositionState.Comply : FreeControllerV3.PositionState.On;
                    if (_core.MultiSelection.Contains(ctrl) && _core.MultiSelection.Count > 1) {
                        foreach (var c in _core.MultiSelection) if (c != null) c.currentPositionState = newState;
                    } else { ctrl.currentPositionState = newState; }
                    MarkDirty();
                }
            }
            GUILayout.Space(2);

            bool rotOn = (ctrl.currentRotationState != FreeControllerV3.RotationState.Comply);
            GUIStyle rotStyle = rotOn ? styleBtnOn : styleBtnOff;
            
            if (GUILayout.Button("R", rotStyle, GUILayout.Width(20), GUILayout.Height(18)))
            {
                if (Event.current.button == 0) {
                    var newState = rotOn ? FreeControllerV3.RotationState.Comply : FreeControllerV3.RotationState.On;
                    if (_core.MultiSelection.Contains(ctrl) && _core.MultiSelection.Count > 1) {
                        foreach (var c in _core.MultiSelection) if (c != null) c.currentRotationState = newState;
                    } else { ctrl.currentRotationState = newState; }
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The new visibility is the inverse of the clicked controller's and is applied as one
        /// value, not toggled per controller. A multi-selection of two or more takes precedence
        /// over Shift. Shift with an atom applies to all the atom's controllers from the root row,
        /// or to the atom and its child atoms in childMap from the atom row. Otherwise only the
        /// clicked controller changes.
        /// </summary>
        void DrawEyeButton(FreeControllerV3 ctrl, Atom atomContext = null, bool isRoot = false)
        {
            if (ctrl == null) { GUILayout.Space(24); return; }

            bool isHidden = ctrl.hidden;
            string icon = isHidden ? "×" : "○";
            GUIStyle eyeStyle = isHidden ? styleEyeHidden : styleEyeNormal;

            Event e = Event.current;
            if (GUILayout.Button(icon, eyeStyle, GUILayout.Width(24), GUILayout.Height(18))) {
                if (e.button == 0) {
                    bool newState = !ctrl.hidden;
                    if (_core.MultiSelection.Contains(ctrl) && _core.MultiSelection.Count > 1) {
                        foreach (var c in _core.MultiSelection) if (c != null) c.hidden = newState;
                    }
                    else if (atomContext != null && e.shift) {
                        if (isRoot) {
                            ctrl.hidden = newState;
                            if(atomContext.freeControllers != null) foreach (var fc in atomContext.freeControllers) if(fc != null) fc.hidden = newState;
                        } else {
                            SetAtomVisibilityRecursive(atomContext, newState);
                        }
                    }
                    else { ctrl.hidden = newState; }
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Reaches only children recorded in childMap. Atoms the current filters left out of the
        /// tree, and anything below them, are not changed.
        /// </summary>
        void SetAtomVisibilityRecursive(Atom atom, bool hidden)
        {
            if (atom == null) return;
            if (atom.mainController != null) atom.mainController.hidden = hidden;
            if (atom.freeControllers != null) { foreach (var fc in atom.freeControllers) if (fc != null) fc.hidden = hidden; }
            if (childMap.ContainsKey(atom)) { foreach (var child in childMap[atom]) SetAtomVisibilityRecursive(child, hidden); }
        }

        /// <summary>
        /// Turns one left click into a selection change on the core, trying in turn a double-click,
        /// a Shift range, a Ctrl toggle and a plain click. IsMenuClick and SelectionSyncCooldown
        /// are set on the core before any branch, for every click on a non-null controller.
        /// </summary>
        void HandleSelectionClick(FreeControllerV3 clickedCtrl)
        {
            if (clickedCtrl == null) return;
            _core.IsMenuClick = true; 
            _core.SelectionSyncCooldown = 5;

            // The click time is stored before the branches run, so three quick clicks on the same
            // controller count as two double-clicks.
            float timeSince = Time.realtimeSinceStartup - lastClickTime;
            bool isDoubleClick = (clickedCtrl == lastClickedCtrl && timeSince < DOUBLE_CLICK_THRESHOLD);
            lastClickTime = Time.realtimeSinceStartup;
            lastClickedCtrl = clickedCtrl;

            if (isDoubleClick)
            {
                // Only the double-click hands the controller to SuperController's own selection.
                // The other branches change only MultiSelection and LastKnownSelection.
                SuperController.singleton.SelectController(clickedCtrl, false, true, true, true);
                if (!_core.MultiSelection.Contains(clickedCtrl)) _core.MultiSelection.Add(clickedCtrl);
                _core.LastKnownSelection = clickedCtrl; 
                return;
            }

            // Range selection uses positions in BuildVisibleControllerList. With visible order A,
            // B, C, D, E and anchor B, Shift+click on E gives indices 1 and 4: the selection is
            // cleared, B, C, D and E are added, E becomes last selected and B stays the anchor.
            // With Ctrl also held, the range is added to the existing selection. If either end is
            // not in the list, the click falls through to the branches below.
            if (Event.current.shift && rangeSelectAnchor != null && rangeSelectAnchor != clickedCtrl)
            {
                List<FreeControllerV3> visibleCtrls = BuildVisibleControllerList();
                int anchorIdx = visibleCtrls.IndexOf(rangeSelectAnchor);
                int clickIdx = visibleCtrls.IndexOf(clickedCtrl);
                if (anchorIdx != -1 && clickIdx != -1)
                {
                    int start = Mathf.Min(anchorIdx, clickIdx);
                    int end = Mathf.Max(anchorIdx, clickIdx);
                    if (!Event.current.control) _core.MultiSelection.Clear();
                    for (int i = start; i <= end; i++) _core.MultiSelection.Add(visibleCtrls[i]);
                    _core.LastKnownSelection = clickedCtrl; 
                    return;
                }
            }

            if (Event.current.control) {
                if (_core.MultiSelection.Contains(clickedCtrl)) {
                    _core.MultiSelection.Remove(clickedCtrl);
                    // When the last selected controller is removed, the element that LINQ Last
                    // returns from the remaining selection takes its place, or null when none
                    // remain. Removal leaves the range anchor unchanged.
                    if (_core.LastKnownSelection == clickedCtrl) _core.LastKnownSelection = (_core.MultiSelection.Count > 0) ? _core.MultiSelection.Last() : null;
                } else {
                    _core.MultiSelection.Add(clickedCtrl);
                    rangeSelectAnchor = clickedCtrl;
                    _core.LastKnownSelection = clickedCtrl;
                }
            } else {
                _core.MultiSelection.Clear();
                _core.MultiSelection.Add(clickedCtrl);
                rangeSelectAnchor = clickedCtrl;
                _core.LastKnownSelection = clickedCtrl;
            }
        }

        /// <summary>
        /// Lists controllers in the order their rows appear on screen, following the same category
        /// order, expansion sets and filters as drawing. Each visited atom adds its main controller
        /// once. It then adds its Person controllers when both the atom and its "_Root" key are
        /// expanded, followed by its children.
        /// </summary>
        List<FreeControllerV3> BuildVisibleControllerList()
        {
            List<FreeControllerV3> list = new List<FreeControllerV3>();
            
            List<string> categoryKeys = new List<string>(groupedRoots.Keys);
            if (categoryKeys.Contains("Person"))
            {
                categoryKeys.Remove("Person");
                categoryKeys.Insert(0, "Person");
            }

            foreach (var catKey in categoryKeys)
            {
                if (!expandedCategories.Contains(catKey)) continue;
                var typesDict = groupedRoots[catKey];

                // Level 2: Type Loop
                foreach (var typeEntry in typesDict)
                {
                    string typeKey = typeEntry.Key;
                    string typeUID = catKey + "/" + typeKey;

                    // Only traverse into types that are expanded or are "flattened" levels
                    if (string.IsNullOrEmpty(typeKey) || expandedTypes.Contains(typeUID))
                    {
                        List<Atom> atomsOfType = typeEntry.Value;
                        foreach (Atom r in atomsOfType) 
                        {
                            TraverseAtomForList(r, list);
                        }
                    }
                }
            }
            return list;
        }

        void TraverseAtomForList(Atom atom, List<FreeControllerV3> list)
        {
            if (atom == null) return;
            if (filterAtomMode == 1 && !atom.on) return;
            if (filterAtomMode == 2 && atom.on) return;
            
            // Atoms without a main controller, such as lights kept by RefreshHierarchy, add
            // nothing themselves, but their expanded children are still visited.
            if (atom.mainController != null) list.Add(atom.mainController);

            if (expandedNodes.Contains(atom.uid)) 
            {
                if (atom.type == "Person" && expandedNodes.Contains(atom.uid + "_Root"))
                {
                    if (atom.freeControllers != null) {
                        foreach (var ctrl in atom.freeControllers) {
                            if (ctrl == null || ctrl == atom.mainController) continue;
                            if (!ctrl.name.EndsWith("Control")) continue;
                            if (filterCtrlMode == 1 && ctrl.hidden) continue;
                            if (filterCtrlMode == 2 && !ctrl.hidden) continue;
                            list.Add(ctrl);
                        }
                    }
                }

                if (childMap.ContainsKey(atom)) {
                    foreach (var child in childMap[atom]) {
                        TraverseAtomForList(child, list);
                    }
                }
            }
        }

        // --- DATA REFRESH LOGIC ---

        void RefreshHierarchy()
        {
            // Rebuilds groupedRoots and childMap from SuperController's atom list. It skips null
            // atoms, atoms failing the atom filter, CameraRig and CoreControl atoms, and atoms
            // with no main controller unless they are SimpleLight, SpotLight or Camera. An atom
            // with a parent goes into its parent's child list; any other atom becomes a root under
            // a category and type key. The lists are then sorted and lastRefreshTime is stamped.
            RecycleCollections(); 
            atomLabelCache.Clear(); // Clear cached UI strings in case names/types change
            ctrlLabelCache.Clear();
            
            // If SuperController is not available, the tree stays empty and lastRefreshTime is not
            // stamped, so UpdateLogic tries again on its next poll.
            if (SuperController.singleton == null) return;
            List<Atom> allAtoms = SuperController.singleton.GetAtoms();

            // Build the tree structure
            for (int i = 0; i < allAtoms.Count; i++)
            {
                Atom a = allAtoms[i];
                if (a == null) continue;

                if (filterAtomMode == 1 && !a.on) continue;
                if (filterAtomMode == 2 && a.on) continue;

                // HIDE by-design core atoms from the outliner
                if (a.type == "CameraRig" || a.type == "CoreControl") continue;
                
                // ALLOW: atoms with a mainController, or lights and cameras without one
                if (a.mainController == null && a.type != "SimpleLight" && a.type != "SpotLight" && a.type != "Camera") continue;

                // The parent lookup runs before grouping, so an atom with a parent appears only
                // beneath that parent and never under a category.
                Atom parent = GetParentAtom(a);

                if (parent != null)
                {
                    // Add to Child Map
                    if (!childMap.TryGetValue(parent, out List<Atom> siblings))
                    {
                        siblings = GetListFromPool();
                        childMap[parent] = siblings;
                    }
                    siblings.Add(a);
                }
                else
                {
                    // Add to Grouped Roots
                    string rawCat = a.category;
                    // Person atoms go to category "Person" with the empty type, which DrawWindow
                    // flattens. CustomUnityAsset atoms go to "Custom Assets" and keep their type.
                    // An empty or "None" category becomes "Uncategorized", so a Camera atom whose
                    // category is "None" lands under Uncategorized, Camera.
                    string rawType = a.type;

                    // Determine Grouping rules
                    if (rawType == "Person") { rawCat = "Person"; rawType = ""; }
                    else if (rawType == "CustomUnityAsset") { rawCat = "Custom Assets"; }
                    else if (string.IsNullOrEmpty(rawCat) || rawCat == "None") { rawCat = "Uncategorized"; }

                    // Ensure Category Dict exists
                    if (!groupedRoots.TryGetValue(rawCat, out SortedDictionary<string, List<Atom>> typesDict))
                    {
                        typesDict = new SortedDictionary<string, List<Atom>>();
                        groupedRoots[rawCat] = typesDict;
                    }

                    // Ensure Type List exists
                    if (!typesDict.TryGetValue(rawType, out List<Atom> atomsInType))
                    {
                        atomsInType = GetListFromPool();
                        typesDict[rawType] = atomsInType;
                    }

                    atomsInType.Add(a);
                }
            }

            // Sort Nested Lists
            foreach (var typesDict in groupedRoots.Values)
            {
                // Sorting runs after every atom has been added, so each list's order follows
                // SortAtoms rather than the order GetAtoms returned.
                foreach (var list in typesDict.Values)
                {
                    list.Sort(SortAtoms);
                }
            }
            foreach (var list in childMap.Values)
            {
                list.Sort(SortAtoms);
            }

            // RefreshHierarchy stamps this itself, so UpdateLogic's four-second poll counts from
            // any rebuild, including Refresh clicks and ToggleShow.
            lastRefreshTime = Time.time;
        }

        // --- GC OPTIMIZATION: Object Pooling Methods ---

        void RecycleCollections()
        {
            // Recycle all inner lists back into the pool
            foreach (var typesDict in groupedRoots.Values)
            {
                // Only the inner lists are pooled; the per-category dictionaries are dropped by
                // groupedRoots.Clear and made anew on the next rebuild. Pooled lists keep their
                // atoms until GetListFromPool clears them on reuse.
                foreach (var list in typesDict.Values)
                {
                    listPool.Push(list);
                }
            }
            groupedRoots.Clear();

            foreach (var list in childMap.Values)
            {
                listPool.Push(list);
            }
            childMap.Clear();
        }

        List<Atom> GetListFromPool()
        {
            // A pooled list is cleared on the way out, so a reused list starts empty. New lists
            // start with a capacity of 8.
            if (listPool.Count > 0) 
            {
                List<Atom> l = listPool.Pop();
                l.Clear();
                return l;
            }
            return new List<Atom>(8); 
        }

        int SortAtoms(Atom a, Atom b)
        {
            // Person atoms come before all others; within each group, names are ordered with
            // string.CompareTo. For example, "Cube", a Person named "Person#2" and "Ball" sort as
            // Person#2, Ball, Cube.
            if (a.type == "Person" && b.type != "Person") return -1;
            if (a.type != "Person" && b.type == "Person") return 1;

            return a.name.CompareTo(b.name);
        }

        Atom GetParentAtom(Atom atom) 
        { 
            // An explicit parentAtom wins. Otherwise the atom found above the main controller's
            // linked Rigidbody is used, or null when there is no link.
            if (atom.parentAtom != null) return atom.parentAtom; 
            if (atom.mainController != null && atom.mainController.linkToRB != null) 
                return FindAtomFromRigidbody(atom.mainController.linkToRB); 
            return null; 
        }

        Atom FindAtomFromRigidbody(Rigidbody rb) 
        { 
            // Walks up from the Rigidbody's own transform and returns the first Atom component
            // found. It checks at most 15 transforms, depth 0 to 14, before giving up with null.
            if (rb == null) return null; 
            Transform t = rb.transform; 
            int depth = 0; 
            while (t != null && depth < 15) 
            { 
                Atom a = t.GetComponent<Atom>(); 
                if (a != null) return a; 
                t = t.parent; depth++; 
            } 
            return null; 
        }

        string GetIconForType(string type)
        {
            // Any type not listed here gets the generic icon.
            switch (type) {
                case "Person": return "👤";
                case "SimpleLight": return "💡";
                case "SpotLight": return "🔦";
                case "Camera": return "📷";
                case "CustomUnityAsset": return "📦";
                default: return "🔹";
            }
        }

        private void UpdateOutlinerTrap()
        {
            // Creation is retried on every call while no parent could be found. The trap is
            // anchored and pivoted at its parent's top-left, and Unity UI's y axis points up while
            // IMGUI's points down, so y is negated: a window at y 60 goes to an anchored y of -60.
            if (outlinerTrapObj == null) CreateOutlinerTrap();
            if (outlinerTrapObj != null && outlinerTrapRect != null)
            {
                if (!outlinerTrapObj.activeSelf) outlinerTrapObj.SetActive(true);
                outlinerTrapRect.sizeDelta = new Vector2(outlinerRect.width, outlinerRect.height);
                outlinerTrapRect.anchoredPosition = new Vector2(outlinerRect.x, -outlinerRect.y);
            }
        }

        private void CreateOutlinerTrap()
        {
            // Prefers the named MonitorModeUI object and otherwise uses the Canvas that
            // FindObjectOfType returns. With neither, nothing is created.
            GameObject parentUI = GameObject.Find("SceneAtoms/CoreControl/MainWindowUI/MonitorModeUI");
            if (parentUI == null) 
            {
                Canvas anyCanvas = UnityEngine.Object.FindObjectOfType<Canvas>();
                if (anyCanvas) parentUI = anyCanvas.gameObject; else return;
            }

            outlinerTrapObj = new GameObject("BlenderOutliner_Trap");
            outlinerTrapObj.transform.SetParent(parentUI.transform, false);
            
            var img = outlinerTrapObj.AddComponent<Image>();
            // The image is fully transparent but still a raycast target, so Unity UI raycasts over
            // the window's area hit it. SetParent appends it as the last child, above its earlier
            // siblings.
            img.color = Color.clear; 
            img.raycastTarget = true; 
            
            outlinerTrapRect = outlinerTrapObj.GetComponent<RectTransform>();
            // Top-left anchors and pivot let anchoredPosition and sizeDelta be set straight from
            // outlinerRect's position and size.
            outlinerTrapRect.anchorMin = new Vector2(0, 1);
            outlinerTrapRect.anchorMax = new Vector2(0, 1);
            outlinerTrapRect.pivot = new Vector2(0, 1);
        }

        private void InitStyles()
        {
            if (stylesInitialized) return;

            // Styles built with new GUIStyle(other) start as copies of that style, so the item
            // styles inherit styleLabelBase's rich text, clipping and hover background. Each 1x1
            // texture needs Apply after SetPixel before it is drawn as a background.
            styleWindow = new GUIStyle(GUI.skin.window);
            styleWindow.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            styleWindow.fontStyle = FontStyle.Bold;
            styleWindow.fontSize = 13;

            texHover = new Texture2D(1, 1); texHover.SetPixel(0, 0, new Color(1f, 1f, 1f, 0.08f)); texHover.Apply();
            texActive = new Texture2D(1, 1); texActive.SetPixel(0, 0, new Color(1f, 0.6f, 0.1f, 0.3f)); texActive.Apply();
            texMulti = new Texture2D(1, 1); texMulti.SetPixel(0, 0, new Color(0.8f, 0.4f, 0f, 0.2f)); texMulti.Apply();

            styleLabelBase = new GUIStyle(GUI.skin.label);
            styleLabelBase.alignment = TextAnchor.MiddleLeft;
            styleLabelBase.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            styleLabelBase.hover.textColor = Color.white;
            styleLabelBase.hover.background = texHover;
            styleLabelBase.padding = new RectOffset(2, 0, 2, 2);
            styleLabelBase.wordWrap = false;
            styleLabelBase.clipping = TextClipping.Clip;
            // Rich text is needed for the bold, italic and color markup in the mode label, the
            // "(Filtered)" label and the [type] prefixes.
            styleLabelBase.richText = true;

            styleItemNormal = new GUIStyle(styleLabelBase);
            styleItemActive = new GUIStyle(styleLabelBase);
            styleItemActive.normal.textColor = new Color(1f, 0.8f, 0.4f);
            styleItemActive.normal.background = texActive;
            styleItemActive.fontStyle = FontStyle.Bold;

            styleItemMulti = new GUIStyle(styleLabelBase);
            styleItemMulti.normal.textColor = new Color(1f, 0.7f, 0.5f);
            styleItemMulti.normal.background = texMulti;

            styleItemDisabled = new GUIStyle(styleLabelBase);
            styleItemDisabled.normal.textColor = new Color(0.5f, 0.5f, 0.5f);
            styleItemDisabled.fontStyle = FontStyle.Italic;

            styleFoldout = new GUIStyle(GUI.skin.label);
            styleFoldout.alignment = TextAnchor.MiddleCenter;
            styleFoldout.normal.textColor = new Color(0.6f, 0.6f, 0.6f);
            styleFoldout.hover.textColor = Color.white;

            styleEyeNormal = new GUIStyle(GUI.skin.label);
            styleEyeNormal.alignment = TextAnchor.MiddleCenter; 
            styleEyeNormal.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            styleEyeNormal.hover.textColor = Color.white;
            styleEyeNormal.fontSize = 14;
            
            styleEyeHidden = new GUIStyle(styleEyeNormal);
            styleEyeHidden.normal.textColor = Color.gray;

            styleToolsBox = new GUIStyle(GUI.skin.box);
            styleToolsBox.padding = new RectOffset(5, 5, 5, 5);
            styleToolsBox.margin = new RectOffset(0, 0, 5, 5);

            styleCategoryHeader = new GUIStyle(GUI.skin.label);
            styleCategoryHeader.fontSize = 14;
            styleCategoryHeader.fontStyle = FontStyle.Bold;
            styleCategoryHeader.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            styleCategoryHeader.alignment = TextAnchor.MiddleLeft;

            styleTypeHeader = new GUIStyle(GUI.skin.label);
            styleTypeHeader.fontSize = 12;
            styleTypeHeader.fontStyle = FontStyle.Italic;
            styleTypeHeader.normal.textColor = new Color(0.7f, 0.7f, 0.7f);
            styleTypeHeader.alignment = TextAnchor.MiddleLeft;

            // --- TOGGLE BUTTON STYLES ---
            styleBtnOn = new GUIStyle(GUI.skin.button);
            styleBtnOn.normal.textColor = Color.white;
            styleBtnOn.alignment = TextAnchor.MiddleCenter;
            styleBtnOn.fontSize = 10;
            styleBtnOn.fontStyle = FontStyle.Bold;
            // Explicit background for ON state
            Texture2D tOn = new Texture2D(1, 1); tOn.SetPixel(0,0, new Color(0f, 0.6f, 0f, 1f)); tOn.Apply();
            styleBtnOn.normal.background = tOn;

            // styleBtnOff and styleBtnSmall start from styleBtnOn. Off gets its own grey texture,
            // while Small keeps On's background and only fixes its width at 20.
            styleBtnOff = new GUIStyle(styleBtnOn);
            // Explicit background for OFF state (Grey)
            Texture2D tOff = new Texture2D(1, 1); tOff.SetPixel(0,0, new Color(0.3f, 0.3f, 0.3f, 1f)); tOff.Apply();
            styleBtnOff.normal.background = tOff;
            styleBtnOff.normal.textColor = new Color(0.7f, 0.7f, 0.7f);
            
            styleBtnSmall = new GUIStyle(styleBtnOn);
            styleBtnSmall.fixedWidth = 20;

            // Normal toggles keep the skin's button background; only the active one gets its own
            // texture, which Cleanup destroys.
            styleBtnToggleNormal = new GUIStyle(GUI.skin.button);
            styleBtnToggleNormal.normal.textColor = Color.gray;
            
            styleBtnToggleActive = new GUIStyle(GUI.skin.button);
            styleBtnToggleActive.normal.textColor = new Color(1f, 0.8f, 0.2f);
            styleBtnToggleActive.fontStyle = FontStyle.Bold;
            Texture2D tAct = new Texture2D(1, 1); tAct.SetPixel(0,0, new Color(0.3f, 0.3f, 0.3f)); tAct.Apply();
            styleBtnToggleActive.normal.background = tAct;

            // The flag is set last, so if anything above throws, it stays false and the next OnGUI
            // builds the styles again.
            stylesInitialized = true;
        }
    }
}
