/*
 * Runs keyboard-and-mouse transform editing for the scene's selected controllers. G, R and S start
 * a move, rotate or scale that follows the cursor or a typed number. X, Y, Z and C set an axis
 * lock, a click or Enter confirms, and right-click or Escape puts every target back at its start
 * pose. UpdateLogic is called each frame and drives the whole flow: StartOperation snapshots each
 * target into TargetData, PerformTransform rebuilds every pose from those snapshots and one shared
 * delta each frame, and ConfirmOperation or CancelOperation ends the operation. With a mirror mode
 * on, the left/right partners of moved Person controllers are posed as their reflections. The
 * nested UndoSystem records before-states at start and after-states at confirm for Ctrl+Z and
 * Ctrl+Shift+Z, and Delete, Ctrl+P and Alt+P act on the selection between operations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection; // 引入反射
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BlenderSuite
{
    public class BlenderOperations
    {
        /// <summary>
        /// Owning plugin. It is read for MultiSelection, LastKnownSelection and the UI settings
        /// (MarkDirty, UseBlenderCoords), and its SelectionSyncCooldown is written on confirm.
        /// </summary>
        private BlenderSuitePlugin _core;

        /// <summary>
        /// Gates the G/R/S hotkeys and the focused trap field. Delete, Ctrl+P, Alt+P and Ctrl+Z are
        /// handled in UpdateLogic before this flag is checked, so they also work with the mode off.
        /// </summary>
        public bool IsBlenderMode = false;
        
        /// <summary>
        /// Chooses the pivot for rotation and group scaling. MedianPoint averages the targets'
        /// start positions, ActiveElement uses the main target's start position, and Individual
        /// turns or scales each target about itself.
        /// </summary>
        public PivotMode CurrentPivotMode = PivotMode.MedianPoint;
        /// <summary>
        /// True from StartOperation until ConfirmOperation or CancelOperation sets the mode back to
        /// None.
        /// </summary>
        public bool IsTransforming => currentMode != TransformMode.None;

        /// <summary>
        /// When this is not None, StartOperation adds the left/right partners of selected Person
        /// controllers as mirror targets, and PerformTransform poses them every frame as
        /// reflections of their sources.
        /// </summary>
        public MirrorMode CurrentMirrorMode = MirrorMode.None;
        /// <summary>
        /// The axis whose coordinate is negated. In Local mode it is read in the frame of the
        /// atom's main controller, and in Global mode in world space.
        /// </summary>
        public MirrorAxis CurrentMirrorAxis = MirrorAxis.X;

        public enum TransformMode { None, Move, Rotate, Scale }
        public enum AxisLock { None, X, Y, Z }
        public enum PivotMode { Individual, MedianPoint, ActiveElement }
        public enum MirrorMode { None, Global, Local }
        public enum MirrorAxis { X, Y, Z }

        /// <summary>
        /// None between operations. UpdateLogic's branches, undo input and OnGUI all switch on this
        /// value.
        /// </summary>
        private TransformMode currentMode = TransformMode.None;
        /// <summary>
        /// Reset to None at each start. With UseBlenderCoords on, Y and Z name the world Z and Y
        /// axes; the swap is made in GetCurrentAxisVectorInternal, ApplyScale and the group-scale
        /// branch.
        /// </summary>
        private AxisLock currentAxisLock = AxisLock.None;
        /// <summary>
        /// When true, the locked axis follows the main target's own axes instead of the world axes.
        /// It is toggled by pressing the same axis key twice.
        /// </summary>
        private bool isLocalAxis = false;

        /// <summary>
        /// Snapshots of the controllers being transformed, filled at start. Every frame's pose is
        /// computed from these start values, so deltas never pile up from frame to frame.
        /// </summary>
        private List<TargetData> activeTargets = new List<TargetData>();
        /// <summary>
        /// Partners posed only by mirroring. The shared delta is never applied to them, and on
        /// cancel only their position and rotation are restored.
        /// </summary>
        private List<TargetData> mirrorTargets = new List<TargetData>();
        
        /// <summary>
        /// Main target. Object depth, the move offset, the scale screen distance and the local axes
        /// are all taken from it.
        /// </summary>
        private Transform mainActiveTransform; 
        
        /// <summary>
        /// Start position of the main target. Mouse move and scale deltas are measured against it.
        /// </summary>
        private Vector3 mainStartPos;
        /// <summary>
        /// Fixed at start, so rotation and group scaling pivot around where the targets were, not
        /// where they are now.
        /// </summary>
        private Vector3 operationPivotPos;
        /// <summary>
        /// Distance of the main target in front of the camera, measured along the camera's forward
        /// axis and clamped to at least 0.5. GetMouseWorldPos places the cursor at this depth.
        /// </summary>
        private float objectDepth;
        
        private Vector3 initialMouseWorldPos;
        /// <summary>
        /// Main target position minus the cursor's world point at start. Adding it back keeps the
        /// target at its first offset from the cursor instead of snapping to the cursor.
        /// </summary>
        private Vector3 moveOffset;
        
        /// <summary>
        /// Screen distance from the cursor to the main target when a scale starts. Below 10 pixels
        /// it is replaced by 100, so a start right on the target does not divide by a tiny
        /// distance.
        /// </summary>
        private float initialMouseDist;
        /// <summary>
        /// Cursor position in screen pixels at start. Both rotation modes measure the angle from
        /// it.
        /// </summary>
        private Vector3 startMousePos;
        
        /// <summary>
        /// Typed value. When it is non-empty it replaces mouse input for the current mode, e.g. "2"
        /// means 2 m, 2 degrees or a ratio of 2.
        /// </summary>
        private string numericInput = "";
        /// <summary>
        /// Value text shown in the status bar when nothing is typed. PerformTransform rebuilds it
        /// every frame.
        /// </summary>
        private string liveValueDisplay = "";

        /// <summary>
        /// Hidden InputField made by CreateTrap. While the mode is on it is kept as the event
        /// system's selected object, and IsTypingInInputField does not count it as a text field.
        /// </summary>
        private GameObject trapObj;
        private InputField trapInput;
        private UndoSystem _undo;

        /// <summary>
        /// Start pose of one controller, plus where its scale is stored, captured when the
        /// operation starts.
        /// </summary>
        private struct TargetData
        {
            public Transform transform;
            public Atom atom;
            public Vector3 startPos;
            public Quaternion startRot;
            public Vector3 startScale;
            /// <summary>
            /// Value of the atom's scale parameter at start, or 1 when the atom has none.
            /// </summary>
            public float startAtomScaleParam;
            /// <summary>
            /// Transform of a CustomUnityAsset loader. When set, its localScale is scaled and
            /// restored instead of the controller's.
            /// </summary>
            public Transform cuaLoader; 
            /// <summary>
            /// True only for the atom's main controller. Only such a target changes the atom's
            /// scale parameter; all others scale a transform.
            /// </summary>
            public bool isMainController;
            public FreeControllerV3 controller; 
        }

        /// <summary>
        /// Each instance owns its own undo history.
        /// </summary>
        public BlenderOperations(BlenderSuitePlugin core)
        {
            _core = core;
            _undo = new UndoSystem();
        }
        
        /// <summary>
        /// Destroys the trap field and empties the undo history. It also frees the status bar
        /// texture made in InitStyles and clears the flag, so the next OnGUI builds the styles
        /// again.
        /// </summary>
        public void Cleanup() { DestroyTrap(); _undo.Clear(); if (stylesInitialized) { UnityEngine.Object.Destroy(styleStatus.normal.background); stylesInitialized = false; } }
        
        /// <summary>
        /// Resets the operation state, undo history, mode flag and mirror settings without
        /// restoring any poses. The trap object is left as it is.
        /// </summary>
        public void OnSceneLoaded() 
        { 
            activeTargets.Clear(); 
            mirrorTargets.Clear(); 
            currentMode = TransformMode.None; 
            _undo.Clear(); 
            IsBlenderMode = false; 
            numericInput = ""; 
            liveValueDisplay = "";
            CurrentMirrorMode = MirrorMode.None; 
            CurrentMirrorAxis = MirrorAxis.X;
        }

        /// <summary>
        /// Turning the mode on creates the trap or focuses it again. Turning it off cancels a
        /// running operation, which restores the start poses, and only hides the trap.
        /// </summary>
        public void ToggleBlenderMode()
        {
            IsBlenderMode = !IsBlenderMode;
            if (IsBlenderMode) { CreateTrap(); SuperController.LogMessage("Blender Mode: ON"); }
            else { if (currentMode != TransformMode.None) CancelOperation(); if (trapObj) trapObj.SetActive(false); SuperController.LogMessage("Blender Mode: OFF"); }
        }

        /// <summary>
        /// Per-frame entry point. The undo keys and the Delete/P shortcuts run first and only
        /// between operations; the mode flag is checked after them. During an operation, numeric
        /// input, axis keys and the transform run before the confirm and cancel checks, so a
        /// confirm commits the pose computed in the same frame.
        /// </summary>
        public void UpdateLogic()
        {
            // Undo and redo are only read between operations, while no before-state is pending
            // from StartOperation.
            _undo.UpdateInput(currentMode == TransformMode.None);

            // Skipped while a text field other than the trap has focus, so pressing Delete while
            // typing removes no atoms.
            if (currentMode == TransformMode.None && Input.GetKeyDown(KeyCode.Delete) && !IsTypingInInputField())
            {
                HandleDelete();
            }
            
            if (currentMode == TransformMode.None && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                if (Input.GetKeyDown(KeyCode.P) && !IsTypingInInputField()) { HandleParenting(); }
            }
            
            if (currentMode == TransformMode.None && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                if (Input.GetKeyDown(KeyCode.P) && !IsTypingInInputField()) { HandleClearParent(); }
            }

            // Everything below needs the mode on.
            if (!IsBlenderMode) return;
            // Put focus back on the trap each frame while the mode is on.
            MaintainTrapFocus();

            bool isCtrlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Only left Alt is read here, unlike the Alt+P check above.
            bool isAltDown = Input.GetKey(KeyCode.LeftAlt);

            // Holding Ctrl or left Alt skips G/R/S, the axis keys, numeric entry and
            // confirm/cancel for this frame, also while an operation runs.
            if (isCtrlDown || isAltDown) return;

            if (currentMode == TransformMode.None)
            {
                // 检查是否有多选 (MultiSelection)
                if (_core.MultiSelection.Count > 0)
                {
                    // Starting needs a non-empty multi-selection here. StartOperation itself can
                    // fall back to the scene's selected controller.
                    if (Input.GetKeyDown(KeyCode.G)) StartOperation(TransformMode.Move);
                    else if (Input.GetKeyDown(KeyCode.R)) StartOperation(TransformMode.Rotate);
                    else if (Input.GetKeyDown(KeyCode.S)) StartOperation(TransformMode.Scale);
                }
            }
            else
            {
                HandleNumericInput();
                DetectAxisHotkeys();
                PerformTransform();

                // Right-click or Escape wins over the other keys in the same frame. The key of the
                // running mode confirms, and another mode key confirms and then starts that mode.
                if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)) CancelOperation();
                else if (Input.GetKeyDown(KeyCode.G)) SwitchOrConfirm(TransformMode.Move);
                else if (Input.GetKeyDown(KeyCode.R)) SwitchOrConfirm(TransformMode.Rotate);
                else if (Input.GetKeyDown(KeyCode.S)) SwitchOrConfirm(TransformMode.Scale);
                else if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) 
                    ConfirmOperation();
            }
        }

        /// <summary>
        /// Links every other selected controller to the parent's Rigidbody in ParentLink position
        /// and rotation state. The parent is LastKnownSelection if it is in the multi-selection,
        /// otherwise the last controller in the set's enumeration order. At least two controllers
        /// must be selected, and nothing changes if the parent has no Rigidbody.
        /// </summary>
        private void HandleParenting()
        {
            if (_core.MultiSelection.Count < 2) return;
            
            FreeControllerV3 parent = _core.LastKnownSelection;
            if (parent == null || !_core.MultiSelection.Contains(parent)) parent = _core.MultiSelection.Last();
            Rigidbody parentRb = parent.GetComponent<Rigidbody>();
            if (parentRb == null) return;
            
            foreach (var child in _core.MultiSelection) 
            { 
                if (child != parent) 
                { 
                    child.linkToRB = parentRb; 
                    child.currentPositionState = FreeControllerV3.PositionState.ParentLink; 
                    child.currentRotationState = FreeControllerV3.RotationState.ParentLink; 
                } 
            }
            _core.UI.MarkDirty(); 
        }

        /// <summary>
        /// Unlinks every selected controller from its parent body and sets its position and
        /// rotation states back to On. Null entries are skipped.
        /// </summary>
        private void HandleClearParent()
        {
            if (_core.MultiSelection.Count == 0) return;
            foreach (var ctrl in _core.MultiSelection) 
            { 
                if (ctrl == null) continue; 
                ctrl.linkToRB = null; 
                ctrl.currentPositionState = FreeControllerV3.PositionState.On; 
                ctrl.currentRotationState = FreeControllerV3.RotationState.On; 
            }
            _core.UI.MarkDirty(); 
        }

        /// <summary>
        /// True when the event system's focus is on a UI InputField, or on a component found by the
        /// type name TMP_InputField, unless the focus is on the trap. The Delete and P shortcuts
        /// check it before firing.
        /// </summary>
        private bool IsTypingInInputField()
        {
            GameObject current = EventSystem.current.currentSelectedGameObject;
            if (current == null) return false;
            
            // 如果当前聚焦的是我们的Trap，那不算"正在输入文本"
            if (trapObj != null && current == trapObj) return false;
            
            if (current.GetComponent<InputField>() != null) return true;
            if (current.GetComponent("TMP_InputField") != null) return true;
            return false;
        }

        /// <summary>
        /// Builds numericInput from this frame's typed characters. Backspace removes one character
        /// and ignores the rest of that frame. A '-' is kept only as the first character and '.'
        /// only once, so typing "1.2.5" gives "1.25" and "3-" stays "3". All other characters,
        /// including hotkey letters, are dropped.
        /// </summary>
        private void HandleNumericInput()
        {
            if (Input.GetKeyDown(KeyCode.Backspace) && numericInput.Length > 0) 
            { 
                numericInput = numericInput.Substring(0, numericInput.Length - 1); 
                return; 
            }
            
            // 使用 inputString 获取输入，无需检查 TextComponent
            string inputStr = Input.inputString;
            if (string.IsNullOrEmpty(inputStr)) return;
            
            foreach (char c in inputStr) 
            { 
                // 这里的逻辑是手动过滤数字，以兼容我们的 Trap 技术
                if ((c >= '0' && c <= '9') || (c == '.' || c == '-')) 
                { 
                    if (c == '-' && numericInput.Length > 0) continue; 
                    if (c == '.' && numericInput.Contains(".")) continue; 
                    numericInput += c; 
                } 
            }
        }

        /// <summary>
        /// Keeps returning the last computed pivot after the operation ends.
        /// </summary>
        public Vector3 GetOperationPivot() => operationPivotPos;
        public Vector3 GetCurrentAxisVector() => GetCurrentAxisVectorInternal(); 
        public TransformMode GetCurrentMode() => currentMode;
        public AxisLock GetCurrentAxisLock() => currentAxisLock;
        /// <summary>
        /// Uses the objectDepth of the most recent StartOperation, and returns the zero vector when
        /// there is no main camera.
        /// </summary>
        public Vector3 GetMouseWorldPosForVisualizer() => Camera.main != null ? GetMouseWorldPos(Camera.main) : Vector3.zero; 

        /// <summary>
        /// Removes whole atoms, but only those whose main controller is in the multi-selection;
        /// other selected controllers are ignored. The HashSet collects each atom once, and atoms
        /// of type CoreControl or CameraRig are never removed.
        /// </summary>
        private void HandleDelete()
        {
            var selection = _core.MultiSelection; 
            if (selection.Count == 0) return;
            
            HashSet<Atom> atomsToDelete = new HashSet<Atom>();
            
            foreach (var ctrl in selection)
            {
                if (ctrl == null) continue;
                Atom atom = ctrl.containingAtom;
                
                if (atom != null && 
                    ctrl == atom.mainController && 
                    atom.type != "CoreControl" && 
                    atom.type != "CameraRig")
                {
                    atomsToDelete.Add(atom);
                }
            }

            // The plugin's multi-selection and the scene selection are cleared, and the UI marked
            // dirty, only when at least one atom was removed.
            if (atomsToDelete.Count > 0)
            {
                foreach (var atom in atomsToDelete)
                {
                    SuperController.singleton.RemoveAtom(atom);
                }
                
                _core.MultiSelection.Clear();
                
                SuperController.singleton.ClearSelection(true);
                
                _core.UI.MarkDirty();
            }
        }

        /// <summary>
        /// Styles are built on the first OnGUI call, because GUI.skin can only be read inside
        /// OnGUI.
        /// </summary>
        private bool stylesInitialized = false;
        private GUIStyle styleStatus;

        /// <summary>
        /// Draws only while the mode is on and an operation is running. The full-screen button is
        /// drawn in a clear color, so it is invisible but still takes IMGUI mouse events over the
        /// screen. The color is reset to white before the status bar is drawn.
        /// </summary>
        public void OnGUI()
        {
            if (!stylesInitialized) InitStyles();
            if (IsBlenderMode && currentMode != TransformMode.None) 
            { 
                GUI.color = Color.clear; 
                GUI.Button(new Rect(0, 0, Screen.width, Screen.height), ""); 
                GUI.color = Color.white; 
                DrawStatusBar(); 
            }
        }
        
        /// <summary>
        /// Builds a label such as "Rotate along Z (Local) | 45.0°". A typed number, in gold, takes
        /// precedence over the live value in green, and "View" is shown when no axis is locked. The
        /// label is drawn 60 pixels above the bottom edge in a 600 by 40 rectangle.
        /// </summary>
        private void DrawStatusBar()
        {
            string axisInfo = "View"; 
            if (currentAxisLock != AxisLock.None) 
            { 
                axisInfo = $"{currentAxisLock} {(isLocalAxis ? "(Local)" : "(Global)")}"; 
            }
            
            string valStr = ""; 
            if (!string.IsNullOrEmpty(numericInput)) 
            { 
                valStr = $" | <color=#FFD700>Input: {numericInput}</color>"; 
            } 
            else if (!string.IsNullOrEmpty(liveValueDisplay)) 
            { 
                valStr = $" | <color=#88FF88>{liveValueDisplay}</color>"; 
            }
            
            string label = $"<b>{currentMode}</b> along {axisInfo}{valStr}";
            GUI.Label(new Rect(20, Screen.height - 60, 600, 40), label, styleStatus);
        }

        /// <summary>
        /// The key of the running mode confirms it. Another mode key confirms first, committing an
        /// undo step, and then starts the new mode from the current poses, so each switch leaves
        /// its own undo step.
        /// </summary>
        private void SwitchOrConfirm(TransformMode newMode) { if (currentMode == newMode) ConfirmOperation(); else { ConfirmOperation(); StartOperation(newMode); } }
        
        /// <summary>
        /// Commits the undo step, taking the after-states now, then pushes each moved and mirrored
        /// controller's final pose into its parameters and change handlers, and resets the
        /// operation state. Poses themselves are left as they are.
        /// </summary>
        private void ConfirmOperation() 
        { 
            _undo.CommitUndoStep(); 
            
            foreach(var t in activeTargets) 
            {
                if(t.controller != null)
                {
                    SyncVaMControllerParams(t.controller);
                    TriggerVaMNativeEvents(t.controller);
                }
            }
            
            foreach(var t in mirrorTargets) 
            {
                if(t.controller != null)
                {
                    SyncVaMControllerParams(t.controller);
                    TriggerVaMNativeEvents(t.controller);
                }
            }

            currentMode = TransformMode.None; 
            numericInput = ""; 
            liveValueDisplay = ""; 
            _core.SelectionSyncCooldown = 5; 
        }
        
        // VaM参数同步：强制更新面板
        private void SyncVaMControllerParams(FreeControllerV3 ctrl) 
        { 
            // Writes world position and Euler angles (each in 0 to 360) into the float parameters
            // named x, y, z, rotX, rotY and rotZ. Any missing parameter is skipped.
            if (ctrl == null) return;
            
            JSONStorableFloat posX = ctrl.GetFloatJSONParam("x"); 
            if(posX != null) posX.val = ctrl.transform.position.x;
            
            JSONStorableFloat posY = ctrl.GetFloatJSONParam("y"); 
            if(posY != null) posY.val = ctrl.transform.position.y;
            
            JSONStorableFloat posZ = ctrl.GetFloatJSONParam("z"); 
            if(posZ != null) posZ.val = ctrl.transform.position.z;
            
            Vector3 euler = ctrl.transform.rotation.eulerAngles; 
            
            JSONStorableFloat rotX = ctrl.GetFloatJSONParam("rotX"); 
            if(rotX != null) rotX.val = euler.x;
            
            JSONStorableFloat rotY = ctrl.GetFloatJSONParam("rotY"); 
            if(rotY != null) rotY.val = euler.y;
            
            JSONStorableFloat rotZ = ctrl.GetFloatJSONParam("rotZ"); 
            if(rotZ != null) rotZ.val = euler.z;
        }

        // VaM事件触发：强制物理和IK更新
        private void TriggerVaMNativeEvents(FreeControllerV3 ctrl)
        {
            if (ctrl == null) return;
            
            // 反射调用事件委托
            try 
            {
                // Reads the handler delegates by field name, public or not, in this order:
                // position, rotation, grab end. Each handler is invoked with the controller as its
                // only argument, and its exception is swallowed so the remaining handlers still
                // run. A missing or empty field is skipped.
                var posField = typeof(FreeControllerV3).GetField("onPositionChangeHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (posField != null)
                {
                    var del = posField.GetValue(ctrl) as Delegate;
                    if (del != null)
                    {
                        foreach(var d in del.GetInvocationList()) 
                        {
                            try { d.DynamicInvoke(ctrl); } catch {}
                        }
                    }
                }

                var rotField = typeof(FreeControllerV3).GetField("onRotationChangeHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (rotField != null)
                {
                    var del = rotField.GetValue(ctrl) as Delegate;
                    if (del != null)
                    {
                        foreach(var d in del.GetInvocationList()) 
                        {
                            try { d.DynamicInvoke(ctrl); } catch {}
                        }
                    }
                }
                
                var endField = typeof(FreeControllerV3).GetField("onGrabEndHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (endField != null)
                {
                    var del = endField.GetValue(ctrl) as Delegate;
                    if (del != null)
                    {
                        foreach(var d in del.GetInvocationList()) 
                        {
                            try { d.DynamicInvoke(ctrl); } catch {}
                        }
                    }
                }
            } 
            catch 
            {
                // 忽略反射错误
            }
        }

        /// <summary>
        /// Restores each active target's start pose. Scale goes back the same way ApplyScale
        /// changed it: through the atom's scale parameter for a main controller that has one,
        /// otherwise on the loader or the controller's transform.
        /// </summary>
        private void CancelOperation()
        {
            for(int i = 0; i < activeTargets.Count; i++) 
            { 
                var t = activeTargets[i]; 
                ApplyPosition(t, t.startPos); 
                ApplyRotation(t, t.startRot); 
                
                var scaleParam = GetAtomScaleParam(t.atom); 
                if(scaleParam != null && t.isMainController) 
                {
                    scaleParam.val = t.startAtomScaleParam; 
                } 
                else 
                { 
                    if(t.cuaLoader != null) t.cuaLoader.localScale = t.startScale; 
                    else t.transform.localScale = t.startScale; 
                } 
            } 
            
            // Mirror targets never have their scale changed, so only their position and rotation
            // are put back.
            for(int i = 0; i < mirrorTargets.Count; i++)
            {
                var t = mirrorTargets[i];
                ApplyPosition(t, t.startPos);
                ApplyRotation(t, t.startRot);
            }
            
            currentMode = TransformMode.None; 
            numericInput = ""; 
            liveValueDisplay = ""; 
            // Dropping the pending before-states means a cancelled operation leaves no undo step.
            _undo.ClearPending(); 
        }

        /// <summary>
        /// Steps in order: a main camera is required, targets are collected, mirror partners are
        /// added, undo before-states are recorded, then the main target, pivot, depth and
        /// mode-specific start values are set. With no usable target the mode falls back to None
        /// before anything else is stored.
        /// </summary>
        private void StartOperation(TransformMode mode)
        {
            Camera cam = Camera.main; if (cam == null) return;
            
            activeTargets.Clear(); 
            mirrorTargets.Clear(); 
            
            currentMode = mode; 
            currentAxisLock = AxisLock.None; 
            isLocalAxis = false; 
            startMousePos = Input.mousePosition; 
            numericInput = ""; 
            liveValueDisplay = ""; 

            // 始终使用 MultiSelection 用于 Transform 操作
            HashSet<FreeControllerV3> selection = _core.MultiSelection; 
            
            // With an empty multi-selection, the scene's selected controller becomes the only
            // target.
            if (selection.Count > 0) 
            { 
                foreach(var c in selection) AddTarget(c); 
            }
            else 
            { 
                FreeControllerV3 selected = SuperController.singleton.GetSelectedController(); 
                if (selected != null) AddTarget(selected); 
            }

            if (activeTargets.Count == 0) { currentMode = TransformMode.None; return; }

            // A partner is added only for Person atoms, only when a controller with the partner
            // name exists in the same atom, and only when it is not itself a target. If both sides
            // of a pair are selected, both move by the delta and neither mirrors the other.
            if (CurrentMirrorMode != MirrorMode.None)
            {
                foreach (var t in activeTargets)
                {
                    if (t.atom != null && t.atom.type == "Person")
                    {
                        FreeControllerV3 partner = GetMirrorPartner(t.controller);
                        if (partner != null && !IsControllerSelected(partner))
                        {
                            AddMirrorTarget(partner);
                        }
                    }
                }
            }

            // Null makes the undo system record the scene's selected controller, matching the
            // fallback target above; mirror partners are recorded too, so undo puts them back.
            _undo.RecordBeforeState(selection.Count > 0 ? selection : null); 
            foreach (var m in mirrorTargets) _undo.AddBeforeState(m.controller);
            
            // The main target is the one whose transform is LastKnownSelection's. If
            // LastKnownSelection is set but not among the targets, the first target is used; if it
            // is null, the last one is used.
            var mainTarget = activeTargets[0]; 
            if (_core.LastKnownSelection != null)
            { 
                for (int i = 0; i < activeTargets.Count; i++) 
                { 
                    if (activeTargets[i].transform == _core.LastKnownSelection.transform) 
                    { 
                        mainTarget = activeTargets[i]; 
                        break; 
                    } 
                } 
            }
            else if (activeTargets.Count > 0) 
            { 
                mainTarget = activeTargets[activeTargets.Count - 1]; 
            }

            mainActiveTransform = mainTarget.transform; 
            mainStartPos = mainTarget.startPos; 
            
            // With MedianPoint, start positions (0,0,0) and (2,0,4) give the pivot (1,0,2).
            // Individual also stores the median here, but rotation and scaling do not use it in
            // that mode.
            if (CurrentPivotMode == PivotMode.ActiveElement)
            { 
                operationPivotPos = mainTarget.startPos; 
            }
            else 
            {
                Vector3 sum = Vector3.zero; 
                for(int i = 0; i < activeTargets.Count; i++) 
                {
                    sum += activeTargets[i].startPos; 
                }
                operationPivotPos = sum / activeTargets.Count; 
            }
            
            // This is depth along the camera's view direction, not straight-line distance. A
            // target behind the camera or nearer than 0.5 gets 0.5.
            objectDepth = Vector3.Dot(mainActiveTransform.position - cam.transform.position, cam.transform.forward); 
            if(objectDepth < 0.5f) objectDepth = 0.5f;
            
            if (mode == TransformMode.Move) 
            { 
                // At this moment GetMouseWorldPos(cam) plus moveOffset equals the main target's
                // position, so the first frame's move delta is zero.
                initialMouseWorldPos = GetMouseWorldPos(cam); 
                moveOffset = mainActiveTransform.position - initialMouseWorldPos; 
            }
            else if (mode == TransformMode.Scale) 
            { 
                Vector3 screenPos = cam.WorldToScreenPoint(mainActiveTransform.position); 
                initialMouseDist = Vector2.Distance((Vector2)Input.mousePosition, (Vector2)screenPos); 
                if (initialMouseDist < 10f) initialMouseDist = 100f; 
            }
        }
        
        /// <summary>
        /// Null controllers are skipped. Selected controllers go to activeTargets, and
        /// AddMirrorTarget puts partners into mirrorTargets.
        /// </summary>
        private void AddTarget(FreeControllerV3 ctrl) 
        { 
            if(ctrl == null) return; 
            var t = CreateTargetData(ctrl); 
            activeTargets.Add(t); 
        }
        
        private void AddMirrorTarget(FreeControllerV3 ctrl)
        {
            if(ctrl == null) return;
            var t = CreateTargetData(ctrl);
            mirrorTargets.Add(t);
        }
        
        /// <summary>
        /// Captures world position, world rotation and local scale. UndoSystem.CreateSnapshot also
        /// builds its snapshots through this method.
        /// </summary>
        private static TargetData CreateTargetData(FreeControllerV3 ctrl)
        {
            TargetData t = new TargetData { 
                transform = ctrl.transform, 
                controller = ctrl, 
                atom = ctrl.containingAtom, 
                startPos = ctrl.transform.position, 
                startRot = ctrl.transform.rotation, 
                startScale = ctrl.transform.localScale, 
                startAtomScaleParam = 1f, 
                isMainController = (ctrl.containingAtom != null && ctrl.containingAtom.mainController == ctrl) 
            }; 
            
            if (t.atom != null) 
            {
                JSONStorableFloat sp = GetAtomScaleParam(t.atom); 
                if (sp != null) t.startAtomScaleParam = sp.val;
                
                // For CustomUnityAsset atoms, the loader under reParentObject is used whenever
                // reParentObject exists, even if none is found there. A found loader's local scale
                // replaces the controller's as startScale.
                if (t.atom.type == "CustomUnityAsset") 
                { 
                    var loader = t.atom.GetComponentInChildren<CustomUnityAssetLoader>(); 
                    if(t.atom.reParentObject != null) 
                    {
                        loader = t.atom.reParentObject.GetComponentInChildren<CustomUnityAssetLoader>();
                    }
                    if(loader != null) 
                    { 
                        t.cuaLoader = loader.transform; 
                        t.startScale = loader.transform.localScale; 
                    } 
                }
            }
            return t;
        }

        /// <summary>
        /// Each frame computes one delta from the start values (an offset, a rotation or a ratio),
        /// applies it to every target's start pose, and then poses the mirror partners. A typed
        /// number replaces mouse input; a lone "-" or "." fails to parse and counts as 0.
        /// </summary>
        private void PerformTransform()
        {
            Camera cam = Camera.main; 
            if (cam == null) return;
            
            bool hasNumeric = !string.IsNullOrEmpty(numericInput); 
            float inputVal = 0f; 
            if (hasNumeric) 
            {
                float.TryParse(numericInput, NumberStyles.Float, CultureInfo.InvariantCulture, out inputVal); 
            }
            
            Vector3 moveDelta = Vector3.zero; 
            Quaternion rotDelta = Quaternion.identity; 
            float scaleRatio = 1f; 
            
            bool isMove = currentMode == TransformMode.Move; 
            bool isRot = currentMode == TransformMode.Rotate; 
            bool isScale = currentMode == TransformMode.Scale;
            
            if (isMove) 
            { 
                if (hasNumeric) 
                { 
                    // A typed move without an axis lock goes along the camera's right axis. With X
                    // locked, "0.5" moves every target 0.5 m along that axis.
                    Vector3 axis = currentAxisLock != AxisLock.None ? GetCurrentAxisVectorInternal() : cam.transform.right; 
                    if(currentAxisLock == AxisLock.None) axis = cam.transform.right; 
                    
                    moveDelta = axis * inputVal; 
                    liveValueDisplay = $"{inputVal:F3} m"; 
                }
                else 
                { 
                    // The cursor's world point at objectDepth plus moveOffset is where the main
                    // target should be, and subtracting its start gives the shared delta. With a
                    // lock the delta is projected onto the axis, and the shown value is signed by
                    // direction along it; otherwise it is the unsigned length.
                    moveDelta = GetMouseWorldPos(cam) + moveOffset - mainStartPos; 
                    if (currentAxisLock != AxisLock.None) moveDelta = Vector3.Project(moveDelta, GetCurrentAxisVectorInternal()); 
                    
                    float val = moveDelta.magnitude; 
                    if (currentAxisLock != AxisLock.None) 
                    { 
                        if (Vector3.Dot(moveDelta, GetCurrentAxisVectorInternal()) < 0) val = -val; 
                    } 
                    liveValueDisplay = $"{val:F3} m"; 
                } 
            } 
            else if (isRot) 
            { 
                // An unlocked rotation turns about the camera's forward axis.
                Vector3 axis = currentAxisLock != AxisLock.None ? GetCurrentAxisVectorInternal() : cam.transform.forward; 
                float angle = 0f; 
                if(hasNumeric) 
                { 
                    angle = inputVal; 
                    liveValueDisplay = $"{angle:F1}°"; 
                }
                else 
                { 
                    if(currentAxisLock == AxisLock.None) 
                    { 
                        // Unlocked, the angle is the one the cursor swept around the pivot's
                        // screen point. A start to the right of the pivot (0°) and a cursor now
                        // straight above it (90°) give 90°.
                        Vector3 screenPivot = cam.WorldToScreenPoint(operationPivotPos); 
                        Vector2 startDir = (Vector2)startMousePos - (Vector2)screenPivot; 
                        Vector2 currDir = (Vector2)Input.mousePosition - (Vector2)screenPivot; 
                        float angleStart = Mathf.Atan2(startDir.y, startDir.x) * Mathf.Rad2Deg; 
                        float angleCurr = Mathf.Atan2(currDir.y, currDir.x) * Mathf.Rad2Deg; 
                        angle = angleCurr - angleStart; 
                    }
                    else 
                    { 
                        // Locked, each pixel of drag in x plus y adds half a degree. After both
                        // sign flips, a drag of (20, 10) gives +15° when the locked axis points
                        // away from the camera (positive dot with its forward axis) and -15°
                        // otherwise.
                        Vector3 delta = Input.mousePosition - startMousePos; 
                        float dragAmount = (delta.x + delta.y) * 0.5f; 
                        
                        if(Vector3.Dot(cam.transform.forward, axis) > 0) dragAmount = -dragAmount; 
                        dragAmount = -dragAmount;
                        
                        angle = dragAmount; 
                    } 
                    liveValueDisplay = $"{angle:F1}°"; 
                }
                rotDelta = Quaternion.AngleAxis(angle, axis); 
            } 
            else if (isScale) 
            { 
                if(hasNumeric) 
                { 
                    scaleRatio = inputVal; 
                    liveValueDisplay = $"{scaleRatio:F3} x"; 
                }
                else 
                { 
                    // The distance is measured from the main target's start point on screen. Only
                    // the mouse ratio has the 0.01 floor; a typed ratio is used as typed.
                    Vector3 screenPos = cam.WorldToScreenPoint(mainStartPos); 
                    float d = (initialMouseDist < 10f) ? 100f : initialMouseDist; 
                    // The ratio is the current cursor distance from the main target's start position
                    // on screen over the start distance, e.g. 150 px over 100 px gives 1.5.
                    scaleRatio = Vector2.Distance((Vector2)Input.mousePosition, (Vector2)screenPos) / d; 
                    if (scaleRatio < 0.01f) scaleRatio = 0.01f; 
                    liveValueDisplay = $"{scaleRatio:F3} x"; 
                }
            }

            for (int i = 0; i < activeTargets.Count; i++)
            {
                var t = activeTargets[i];
                
                if (isMove) ApplyPosition(t, t.startPos + moveDelta); 
                else if (isRot) 
                { 
                    // The rotation is applied to the start rotation in world space. With a shared
                    // pivot the start offset is rotated too: pivot (1,0,0), start (0,0,0) and 90°
                    // about up turn the offset (-1,0,0) into (0,0,1), giving the new position
                    // (1,0,1).
                    ApplyRotation(t, rotDelta * t.startRot); 
                    if (CurrentPivotMode != PivotMode.Individual) 
                    { 
                        Vector3 offset = t.startPos - operationPivotPos; 
                        Vector3 newOffset = rotDelta * offset; 
                        ApplyPosition(t, operationPivotPos + newOffset); 
                    } 
                }
                else if (isScale)
                {
                    // PivotMode Check
                    if (CurrentPivotMode == PivotMode.Individual)
                    {
                        // Individual scales every target's own size. With one target in the other
                        // pivot modes, that target is scaled in place; with several, only
                        // positions spread from the pivot and sizes stay unchanged.
                        ApplyScale(t, scaleRatio);
                    }
                    else if (activeTargets.Count == 1)
                    {
                        ApplyScale(activeTargets[0], scaleRatio);
                    }
                    else
                    {
                        // Pivot (1,0,0), start (3,0,0) and ratio 2 turn the offset (2,0,0) into
                        // (4,0,0), giving the position (5,0,0). isLocalAxis is not read here, so a
                        // locked group scale scales only one world component of the offset.
                        Vector3 offset = t.startPos - operationPivotPos;
                        Vector3 scaleVec = new Vector3(scaleRatio, scaleRatio, scaleRatio);
                        
                        if (currentAxisLock != AxisLock.None)
                        {
                            AxisLock actual = currentAxisLock;
                            if (_core.UI.UseBlenderCoords)
                            {
                                if (currentAxisLock == AxisLock.Y) actual = AxisLock.Z;
                                else if (currentAxisLock == AxisLock.Z) actual = AxisLock.Y;
                            }
                            
                            if (actual == AxisLock.X) scaleVec = new Vector3(scaleRatio, 1f, 1f);
                            else if (actual == AxisLock.Y) scaleVec = new Vector3(1f, scaleRatio, 1f);
                            else if (actual == AxisLock.Z) scaleVec = new Vector3(1f, 1f, scaleRatio);
                        }
                        
                        Vector3 newOffset = Vector3.Scale(offset, scaleVec);
                        ApplyPosition(t, operationPivotPos + newOffset);
                    }
                }
            }

            // Mirroring runs after the active targets are placed and reads each source's transform
            // as it is now. Only sources whose partner was added at start find a mirror target.
            if (CurrentMirrorMode != MirrorMode.None)
            {
                foreach(var srcTarget in activeTargets)
                {
                    if (srcTarget.atom != null && srcTarget.atom.type == "Person")
                    {
                        TargetData destTarget = FindMirrorTargetData(srcTarget.controller);
                        if (destTarget.controller != null)
                        {
                            ApplyMirrorLogic(srcTarget, destTarget);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Finds the mirror target with the partner name in the same atom. A default TargetData,
        /// whose controller is null, means none was found, and PerformTransform checks for that.
        /// </summary>
        private TargetData FindMirrorTargetData(FreeControllerV3 srcCtrl)
        {
            string targetName = GetPartnerName(srcCtrl.name);
            if (string.IsNullOrEmpty(targetName)) return default(TargetData);
            
            foreach (var t in mirrorTargets)
            {
                if (t.controller.name == targetName && t.atom == srcCtrl.containingAtom)
                {
                    return t;
                }
            }
            return default(TargetData);
        }
        
        /// <summary>
        /// Swaps a leading lowercase l or r that is followed by an uppercase letter, e.g. "lArm"
        /// becomes "rArm" and "rArm" becomes "lArm". Any other name gives null.
        /// </summary>
        private string GetPartnerName(string name)
        {
            if (name.StartsWith("l") && char.IsUpper(name[1])) return "r" + name.Substring(1);
            if (name.StartsWith("r") && char.IsUpper(name[1])) return "l" + name.Substring(1);
            return null;
        }

        /// <summary>
        /// Returns the first controller in the same atom's freeControllers that has the partner
        /// name, or null.
        /// </summary>
        private FreeControllerV3 GetMirrorPartner(FreeControllerV3 ctrl)
        {
            if (ctrl == null) return null;
            string name = ctrl.name;
            string mirrorName = GetPartnerName(name);
            if (mirrorName == null) return null;
            Atom atom = ctrl.containingAtom;
            if (atom == null || atom.freeControllers == null) return null;
            
            foreach (var fc in atom.freeControllers)
            { 
                if (fc != null && fc.name == mirrorName) return fc; 
            }
            return null;
        }

        /// <summary>
        /// Checks activeTargets rather than the plugin's selection, so the fallback target also
        /// counts as selected.
        /// </summary>
        private bool IsControllerSelected(FreeControllerV3 ctrl)
        {
            foreach(var t in activeTargets)
            {
                if (t.controller == ctrl) return true;
            }
            return false;
        }

        /// <summary>
        /// Poses dest as the reflection of src's current pose. In Local mode, a local x of 0.2 in
        /// the main controller's frame becomes -0.2 and is turned back into world space. The
        /// rotation keeps the quaternion component of the mirror axis and w and negates the other
        /// two, which is the rotation seen in a mirror across that plane. Global mode reflects
        /// across the world plane through the origin and negates the two Euler angles other than
        /// the mirror axis.
        /// </summary>
        private void ApplyMirrorLogic(TargetData src, TargetData dest)
        {
            Transform sT = src.transform;
            Transform dT = dest.transform;
            Transform cT = src.atom.mainController.transform;
            
            Vector3 newPos = dT.position;
            Quaternion newRot = dT.rotation;

            if (CurrentMirrorMode == MirrorMode.Local)
            {
                Vector3 localPos = cT.InverseTransformPoint(sT.position);
                if (CurrentMirrorAxis == MirrorAxis.X) localPos.x *= -1;
                else if (CurrentMirrorAxis == MirrorAxis.Y) localPos.y *= -1;
                else if (CurrentMirrorAxis == MirrorAxis.Z) localPos.z *= -1;
                newPos = cT.TransformPoint(localPos);
                
                Quaternion localRot = Quaternion.Inverse(cT.rotation) * sT.rotation;
                Quaternion mirrorRot = localRot;
                if (CurrentMirrorAxis == MirrorAxis.X) 
                    mirrorRot = new Quaternion(localRot.x, -localRot.y, -localRot.z, localRot.w); 
                else if (CurrentMirrorAxis == MirrorAxis.Y) 
                    mirrorRot = new Quaternion(-localRot.x, localRot.y, -localRot.z, localRot.w); 
                else if (CurrentMirrorAxis == MirrorAxis.Z) 
                    mirrorRot = new Quaternion(-localRot.x, -localRot.y, localRot.z, localRot.w);
                
                newRot = cT.rotation * mirrorRot;
            }
            else if (CurrentMirrorMode == MirrorMode.Global)
            {
                Vector3 globPos = sT.position;
                if (CurrentMirrorAxis == MirrorAxis.X) globPos.x *= -1;
                else if (CurrentMirrorAxis == MirrorAxis.Y) globPos.y *= -1;
                else if (CurrentMirrorAxis == MirrorAxis.Z) globPos.z *= -1;
                newPos = globPos;

                Vector3 euler = sT.rotation.eulerAngles;
                if (CurrentMirrorAxis == MirrorAxis.X) 
                    newRot = Quaternion.Euler(euler.x, -euler.y, -euler.z); 
                else if (CurrentMirrorAxis == MirrorAxis.Y) 
                    newRot = Quaternion.Euler(-euler.x, euler.y, -euler.z); 
                else if (CurrentMirrorAxis == MirrorAxis.Z) 
                    newRot = Quaternion.Euler(-euler.x, -euler.y, euler.z);
            }
            
            ApplyPosition(dest, newPos);
            ApplyRotation(dest, newRot);
        }
        
        /// <summary>
        /// Non-kinematic bodies are moved through MovePosition or MoveRotation, which take effect
        /// with the physics step. All other targets have their transform set at once.
        /// </summary>
        private void ApplyPosition(TargetData t, Vector3 pos) { Rigidbody rb = t.transform.GetComponent<Rigidbody>(); if (rb != null && !rb.isKinematic) rb.MovePosition(pos); else t.transform.position = pos; }
        private void ApplyRotation(TargetData t, Quaternion rot) { Rigidbody rb = t.transform.GetComponent<Rigidbody>(); if (rb != null && !rb.isKinematic) rb.MoveRotation(rot); else t.transform.rotation = rot; }
        
        /// <summary>
        /// Scales from the start values, not the current ones. A main controller with a scale
        /// parameter gets start times ratio, uniformly, and the axis lock is ignored. Otherwise a
        /// lock scales one component: start (1,2,1), ratio 1.5 and a Y lock under UseBlenderCoords
        /// (world Z) give (1,2,1.5).
        /// </summary>
        private void ApplyScale(TargetData t, float ratio) 
        { 
            var p = GetAtomScaleParam(t.atom); 
            if (p != null && t.isMainController) 
            {
                p.val = t.startAtomScaleParam * ratio; 
            } 
            else 
            { 
                Vector3 addScale = t.startScale * ratio; 
                if (currentAxisLock != AxisLock.None) 
                { 
                    float sX = t.startScale.x, sY = t.startScale.y, sZ = t.startScale.z; 
                    AxisLock actualLock = currentAxisLock;
                    
                    if (_core.UI.UseBlenderCoords) 
                    { 
                        if (currentAxisLock == AxisLock.Y) actualLock = AxisLock.Z; 
                        else if (currentAxisLock == AxisLock.Z) actualLock = AxisLock.Y; 
                    }
                    
                    if (actualLock == AxisLock.X) addScale = new Vector3(sX * ratio, sY, sZ); 
                    else if (actualLock == AxisLock.Y) addScale = new Vector3(sX, sY * ratio, sZ); 
                    else if (actualLock == AxisLock.Z) addScale = new Vector3(sX, sY, sZ * ratio); 
                } 
                
                if (t.cuaLoader != null) 
                {
                    t.cuaLoader.localScale = addScale; 
                }
                else 
                {
                    t.transform.localScale = addScale; 
                }
            } 
        }
        
        /// <summary>
        /// The first press of X, Y or Z locks that global axis, pressing the same key again toggles
        /// local and global, and a different axis key always starts global. C clears the lock; if
        /// several keys go down in one frame, the last of X, Y, Z applies, then C.
        /// </summary>
        private void DetectAxisHotkeys()
        {
            Action<KeyCode, AxisLock> Handle = (k, a) => { if (Input.GetKeyDown(k)) { if (currentAxisLock != a) { currentAxisLock = a; isLocalAxis = false; } else { isLocalAxis = !isLocalAxis; } } };
            Handle(KeyCode.X, AxisLock.X); Handle(KeyCode.Y, AxisLock.Y); Handle(KeyCode.Z, AxisLock.Z);
            if (Input.GetKeyDown(KeyCode.C)) { currentAxisLock = AxisLock.None; isLocalAxis = false; }
        }
        
        /// <summary>
        /// Returns a unit world axis, or one of the main transform's current axes when local. The
        /// local axis is read live, so during a rotation it turns with the main target. The zero
        /// vector means no lock.
        /// </summary>
        private Vector3 GetCurrentAxisVectorInternal()
        {
            if (currentAxisLock == AxisLock.None) return Vector3.zero;
            
            AxisLock actualAxisType = currentAxisLock;
            if (_core.UI.UseBlenderCoords)
            {
                if (currentAxisLock == AxisLock.Y) actualAxisType = AxisLock.Z;
                else if (currentAxisLock == AxisLock.Z) actualAxisType = AxisLock.Y;
            }
            
            if (isLocalAxis && mainActiveTransform != null) 
            { 
                if (actualAxisType == AxisLock.X) return mainActiveTransform.right; 
                if (actualAxisType == AxisLock.Y) return mainActiveTransform.up; 
                if (actualAxisType == AxisLock.Z) return mainActiveTransform.forward; 
            } 
            else 
            { 
                if (actualAxisType == AxisLock.X) return Vector3.right; 
                if (actualAxisType == AxisLock.Y) return Vector3.up; 
                if (actualAxisType == AxisLock.Z) return Vector3.forward; 
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Reuses an existing trap by showing and focusing it. Otherwise the trap is parented under
        /// the HUD canvas at that path or under any Canvas, and without a canvas no trap is made.
        /// It has zero size, sits far off-screen, has a clear image and clear text, and is then
        /// selected and activated.
        /// </summary>
        private void CreateTrap()
        {
            if (trapObj != null) 
            { 
                if (!trapObj.activeSelf) trapObj.SetActive(true); 
                EventSystem.current.SetSelectedGameObject(trapObj); 
                if (trapInput != null) trapInput.ActivateInputField(); 
                return; 
            }
            
            GameObject canvasGo = GameObject.Find("SceneAtoms/CoreControl/WorldScaleAdjust/HUD/MainUICanvas");
            if (canvasGo == null) { Canvas anyCanvas = UnityEngine.Object.FindObjectOfType<Canvas>(); if (anyCanvas) canvasGo = anyCanvas.gameObject; else return; }
            
            trapObj = new GameObject("Blender_WASD_Trap");
            trapObj.transform.SetParent(canvasGo.transform, false);
            
            RectTransform rt = trapObj.AddComponent<RectTransform>(); 
            rt.sizeDelta = Vector2.zero; 
            rt.anchoredPosition = new Vector2(-9999, -9999);
            
            Image img = trapObj.AddComponent<Image>(); 
            img.color = Color.clear; 
            img.raycastTarget = true;
            
            trapInput = trapObj.AddComponent<InputField>(); 
            trapInput.interactable = true; 
            trapInput.transition = Selectable.Transition.None;
            
            GameObject textGo = new GameObject("Text"); 
            textGo.transform.SetParent(trapObj.transform, false);
            Text txt = textGo.AddComponent<Text>(); 
            txt.text = ""; 
            txt.color = Color.clear; 
            trapInput.textComponent = txt;
            
            EventSystem.current.SetSelectedGameObject(trapObj); 
            trapInput.ActivateInputField();
        }
        
        /// <summary>
        /// Clears the event system's selection even when no trap exists.
        /// </summary>
        private void DestroyTrap()
        {
            if (trapObj != null) 
            { 
                UnityEngine.Object.Destroy(trapObj); 
                trapObj = null; 
                trapInput = null; 
            }
            EventSystem.current.SetSelectedGameObject(null);
        }
        
        /// <summary>
        /// If the focus has moved elsewhere, e.g. after a click on another UI element, the trap is
        /// selected and activated again.
        /// </summary>
        private void MaintainTrapFocus()
        {
            if (trapObj != null) 
            { 
                GameObject current = EventSystem.current.currentSelectedGameObject; 
                if (current != trapObj) 
                { 
                    EventSystem.current.SetSelectedGameObject(trapObj); 
                    if (trapInput != null) trapInput.ActivateInputField(); 
                } 
            }
        }
        
        /// <summary>
        /// The screen point's z is the depth in front of the camera, so the cursor maps onto a
        /// plane parallel to the view at objectDepth.
        /// </summary>
        private Vector3 GetMouseWorldPos(Camera cam) { Vector3 mousePos = Input.mousePosition; mousePos.z = objectDepth; return cam.ScreenToWorldPoint(mousePos); }
        
        /// <summary>
        /// Lookup order: the "scale" storable, then the "rescaleObject" storable, then the atom
        /// itself. The first float parameter named "scale" found is returned; null atoms or atoms
        /// with none give null.
        /// </summary>
        private static JSONStorableFloat GetAtomScaleParam(Atom atom)
        {
            if (atom == null) return null;
            
            JSONStorable s = atom.GetStorableByID("scale"); 
            if (s != null) { var p = s.GetFloatJSONParam("scale"); if (p != null) return p; }
            
            s = atom.GetStorableByID("rescaleObject"); 
            if (s != null) { var p = s.GetFloatJSONParam("scale"); if (p != null) return p; }
            
            var directScale = atom.GetFloatJSONParam("scale"); 
            if (directScale != null) return directScale;
            
            return null;
        }
        
        /// <summary>
        /// Builds 20-point white rich text on a 1 by 1 half-transparent black texture with padding.
        /// Cleanup destroys the texture.
        /// </summary>
        private void InitStyles() 
        { 
            if (stylesInitialized) return; 
            styleStatus = new GUIStyle(GUI.skin.label); 
            styleStatus.fontSize = 20; 
            styleStatus.normal.textColor = Color.white; 
            styleStatus.richText = true; 
            Texture2D bg = new Texture2D(1, 1); 
            bg.SetPixel(0, 0, new Color(0, 0, 0, 0.5f)); 
            bg.Apply(); 
            styleStatus.normal.background = bg; 
            styleStatus.padding = new RectOffset(10, 10, 5, 5); 
            stylesInitialized = true; 
        }
        
        /// <summary>
        /// Keeps a linear history of commands. undoPointer indexes the last applied command, and -1
        /// means none. pendingBeforeState is filled at operation start, becomes a command at
        /// commit, and is dropped on cancel.
        /// </summary>
        private class UndoSystem
        {
            /// <summary>
            /// Holds a pose plus the scale in all three places ApplyScale may use, so a restore can
            /// pick the right one.
            /// </summary>
            private struct TransformSnapshot { public FreeControllerV3 ctrl; public Vector3 pos; public Quaternion rot; public Vector3 scale; public float scaleParam; public Transform cuaLoader; public bool isMainController; }
            private class UndoCommand { public List<TransformSnapshot> beforeStates = new List<TransformSnapshot>(); public List<TransformSnapshot> afterStates = new List<TransformSnapshot>(); }
            
            private List<UndoCommand> undoHistory = new List<UndoCommand>();
            private int undoPointer = -1;
            private List<TransformSnapshot> pendingBeforeState = new List<TransformSnapshot>();
            /// <summary>
            /// On the eleventh commit the oldest command is removed and the pointer moves back by
            /// one.
            /// </summary>
            private const int MAX_UNDO_STEPS = 10; 

            public void Clear() { undoHistory.Clear(); undoPointer = -1; pendingBeforeState.Clear(); }
            public void ClearPending() { pendingBeforeState.Clear(); }
            
            /// <summary>
            /// Ctrl+Z undoes and Ctrl+Shift+Z redoes. Nothing is read while canUndo is false.
            /// </summary>
            public void UpdateInput(bool canUndo)
            {
                if (!canUndo) return; 
                bool isCtrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); 
                bool isShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); 
                if (isCtrl && Input.GetKeyDown(KeyCode.Z)) 
                { 
                    if (isShift) PerformRedo(); 
                    else PerformUndo(); 
                }
            }
            
            /// <summary>
            /// Replaces any pending state, and null controllers in the selection are skipped.
            /// </summary>
            public void RecordBeforeState(HashSet<FreeControllerV3> selection) 
            { 
                pendingBeforeState.Clear(); 
                if (selection != null && selection.Count > 0) 
                { 
                    foreach (var c in selection) if (c != null) pendingBeforeState.Add(CreateSnapshot(c)); 
                }
                else 
                { 
                    FreeControllerV3 active = SuperController.singleton.GetSelectedController(); 
                    if (active != null) pendingBeforeState.Add(CreateSnapshot(active)); 
                } 
            }
            
            public void AddBeforeState(FreeControllerV3 ctrl) { if (ctrl != null) pendingBeforeState.Add(CreateSnapshot(ctrl)); }
            
            /// <summary>
            /// Does nothing when no before-state is pending. Redo entries past the pointer are
            /// discarded first: with 3 commands and the pointer at 0 after two undos, commands 1
            /// and 2 are removed and the new one appended, leaving 2 commands with the pointer at
            /// 1. After-states are snapshots of the recorded controllers taken now.
            /// </summary>
            public void CommitUndoStep()
            {
                if (pendingBeforeState.Count == 0) return;
                if (undoPointer < undoHistory.Count - 1) undoHistory.RemoveRange(undoPointer + 1, undoHistory.Count - (undoPointer + 1));
                var command = new UndoCommand { beforeStates = new List<TransformSnapshot>(pendingBeforeState) };
                foreach (var item in command.beforeStates) if (item.ctrl != null) command.afterStates.Add(CreateSnapshot(item.ctrl));
                undoHistory.Add(command); undoPointer++;
                if (undoHistory.Count > MAX_UNDO_STEPS) { undoHistory.RemoveAt(0); undoPointer--; }
                pendingBeforeState.Clear();
            }
            
            // The scale is taken from where ApplyScale keeps it: the scale parameter, the loader or the transform.
            private TransformSnapshot CreateSnapshot(FreeControllerV3 ctrl) { var t = CreateTargetData(ctrl); return new TransformSnapshot { ctrl = ctrl, pos = t.startPos, rot = t.startRot, scale = t.startScale, scaleParam = t.startAtomScaleParam, cuaLoader = t.cuaLoader, isMainController = t.isMainController }; }
            
            /// <summary>
            /// Applies the before-states and moves the pointer back. The message shows the position
            /// after the move, e.g. "(2/3)".
            /// </summary>
            private void PerformUndo() { if (undoPointer < 0) return; ApplySnapshots(undoHistory[undoPointer].beforeStates); undoPointer--; SuperController.LogMessage($"↩️ Undo ({undoPointer + 1}/{undoHistory.Count})"); }
            /// <summary>
            /// Moves the pointer forward first and then applies that command's after-states. At the
            /// newest command there is nothing to redo.
            /// </summary>
            private void PerformRedo() { if (undoPointer >= undoHistory.Count - 1) return; undoPointer++; ApplySnapshots(undoHistory[undoPointer].afterStates); SuperController.LogMessage($"↪️ Redo ({undoPointer + 1}/{undoHistory.Count})"); }
            
            /// <summary>
            /// Destroyed controllers are skipped. Position and rotation follow the same Rigidbody
            /// rule as ApplyPosition and ApplyRotation.
            /// </summary>
            private void ApplySnapshots(List<TransformSnapshot> snapshots)
            {
                foreach (var s in snapshots)
                {
                    if (s.ctrl == null) continue;
                    Rigidbody rb = s.ctrl.GetComponent<Rigidbody>();
                    if (rb != null && !rb.isKinematic) { rb.MovePosition(s.pos); rb.MoveRotation(s.rot); }
                    else { s.ctrl.transform.position = s.pos; s.ctrl.transform.rotation = s.rot; }
                    // Scale goes back the way ApplyScale set it: through the scale parameter for
                    // main controllers of atoms that have one, else on the CustomUnityAsset loader
                    // or the controller's own transform.
                    var scaleParam = GetAtomScaleParam(s.ctrl.containingAtom);
                    if (scaleParam != null && s.isMainController) scaleParam.val = s.scaleParam;
                    else if (s.cuaLoader != null) s.cuaLoader.localScale = s.scale;
                    else s.ctrl.transform.localScale = s.scale;
                }
            }
        }
    }
}
