/*
 * A BepInEx plug-in that, outside VR, builds three modules and drives them each frame from Unity's
 * Update and OnGUI, passing on scene loads and atom add/remove events. Each frame it mirrors the
 * host's selected controller into LastKnownSelection and MultiSelection. Holding Ctrl when the
 * host selection changes adds to MultiSelection instead of replacing it. In VR the modules are
 * never built, and Update, OnGUI and the event handlers return early.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace BlenderSuite
{
    [BepInPlugin("dravevo.blender.suite", "Blender Suite (Refactored)", "3.15.1")]
    public class BlenderSuitePlugin : BaseUnityPlugin
    {
        public FreeControllerV3 LastKnownSelection = null;
        /// <summary>
        /// Last value read from GetSelectedController; comparing against it means the selection is
        /// only resynced when the host's choice changes, not on every frame.
        /// </summary>
        private FreeControllerV3 _lastRawVamSelection = null; 

        public bool IsMenuClick = false;
        /// <summary>
        /// This class only counts it down, by one per Update, until it reaches zero; a value of 3
        /// reaches zero after three frames.
        /// </summary>
        public int SelectionSyncCooldown = 0;

        public HashSet<FreeControllerV3> MultiSelection = new HashSet<FreeControllerV3>();

        private bool _isDisabled = false;
        /// <summary>
        /// Lets Update subscribe later if the singleton was null during OnEnable, without
        /// subscribing twice.
        /// </summary>
        private bool _atomHandlersAdded = false;

        // Modules
        public BlenderOperations Ops;
        public OutlinerUI UI;
        public SelectionVisualizer Visualizer;

        private void Start()
        {
            // --- SAFETY CHECK FOR VR ---
            bool isVR = false;
            if (SuperController.singleton != null)
            {
                if (SuperController.singleton.isOpenVR || XRSettings.enabled)
                    isVR = true;
            }
            else if (XRSettings.enabled)
            {
                isVR = true;
            }

            // The modules stay null here, so the ?. calls in OnDisable do nothing.
            if (isVR)
            {
                _isDisabled = true;
                Logger.LogInfo("⚠\uFE0F Blender Suite is DISABLED in VR Mode.");
                return;
            }

            Ops = new BlenderOperations(this);
            UI = new OutlinerUI(this);
            Visualizer = new SelectionVisualizer(this);

            // The active scene loaded before this handler was subscribed, so it is called directly
            // to get the same reset on start.
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
            Logger.LogInfo("Blender Suite v3.15.1 Loaded (Desktop Mode).");
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            if (SuperController.singleton != null)
            {
                SuperController.singleton.onAtomAddedHandlers += OnAtomListChanged;
                SuperController.singleton.onAtomRemovedHandlers += OnAtomListChanged;
                _atomHandlersAdded = true;
            }
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (SuperController.singleton != null)
            {
                SuperController.singleton.onAtomAddedHandlers -= OnAtomListChanged;
                SuperController.singleton.onAtomRemovedHandlers -= OnAtomListChanged;
            }
            // Cleared even when the singleton is null, so a later Update subscribes again.
            _atomHandlersAdded = false;
            UI?.Cleanup();
            Ops?.Cleanup();
            Visualizer?.Cleanup();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_isDisabled) return;
            MultiSelection.Clear();
            LastKnownSelection = null;
            _lastRawVamSelection = null;
            Ops?.OnSceneLoaded();
            UI?.OnSceneLoaded();
        }

        private void OnAtomListChanged(Atom atom)
        {
            if (_isDisabled) return;
            UI?.MarkDirty();
        }

        private void Update()
        {
            if (_isDisabled) return;
            if (SuperController.singleton == null) return;

            // Enabled before the host's controller existed, the plug-in adds its atom handlers
            // once the controller is there.
            if (!_atomHandlersAdded)
            {
                SuperController.singleton.onAtomAddedHandlers += OnAtomListChanged;
                SuperController.singleton.onAtomRemovedHandlers += OnAtomListChanged;
                _atomHandlersAdded = true;
            }

            if (SelectionSyncCooldown > 0) SelectionSyncCooldown--;

            if (Input.GetKeyDown(KeyCode.F1)) UI?.ToggleShow();
            if (Input.GetKeyDown(KeyCode.BackQuote)) Ops?.ToggleBlenderMode();

            SyncExternalSelection();

            Ops?.UpdateLogic();
            UI?.UpdateLogic();
        }

        private void OnGUI()
        {
            if (_isDisabled) return;
            if (SuperController.singleton == null) return;
            Ops?.OnGUI();
            UI?.OnGUI();
        }

        private void SyncExternalSelection()
        {
            // While transforming, _lastRawVamSelection is left as it was, so a host selection
            // change made during the transform is picked up on the first frame after it ends.
            if (Ops != null && Ops.IsTransforming) return;

            FreeControllerV3 currentVam = SuperController.singleton.GetSelectedController();

            if (currentVam != _lastRawVamSelection)
            {
                _lastRawVamSelection = currentVam;
                LastKnownSelection = currentVam;

                // With Ctrl held, earlier entries stay. A change to no selection then leaves the
                // set unchanged, while without Ctrl it empties the set.
                if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
                {
                    MultiSelection.Clear();
                }

                if (currentVam != null) MultiSelection.Add(currentVam);

                UI?.MarkDirty();
            }
        }
    }
}
