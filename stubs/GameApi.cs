// Stand-in for the game's scripting API (global namespace): the scene controller with its atoms and
// selection, atoms, their free controllers and float parameters. The game is not served by any
// registry and does not run here; only what the plug-in calls and a host needs is kept.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SuperController : MonoBehaviour
{
    public static SuperController singleton;

    public delegate void AtomHandler(Atom atom);
    public AtomHandler onAtomAddedHandlers;
    public AtomHandler onAtomRemovedHandlers;
    public bool isOpenVR;

    private readonly List<Atom> atoms = new List<Atom>();
    private FreeControllerV3 selectedController;

    private void Awake() { singleton = this; }

    public List<Atom> GetAtoms() => atoms;
    public FreeControllerV3 GetSelectedController() => selectedController;
    public Atom GetSelectedAtom() => selectedController != null ? selectedController.containingAtom : null;

    /// <summary>The flags are the game's display options; the stand-in only keeps the selection.</summary>
    public void SelectController(FreeControllerV3 controller, params bool[] flags) { selectedController = controller; }
    public void ClearSelection(params bool[] flags) { selectedController = null; }

    /// <summary>Host side: puts an atom in the scene and tells the added handlers.</summary>
    public void AddAtom(Atom atom)
    {
        atoms.Add(atom);
        onAtomAddedHandlers?.Invoke(atom);
    }

    public void RemoveAtom(Atom atom)
    {
        if (!atoms.Remove(atom)) return;
        onAtomRemovedHandlers?.Invoke(atom);
        Destroy(atom.gameObject);
    }

    public static void LogMessage(string message) { Console.WriteLine(message); }
}

public class JSONStorableFloat
{
    public readonly string name;
    public float val;

    public JSONStorableFloat(string name, float startingValue) { this.name = name; val = startingValue; }
}

public class JSONStorable : MonoBehaviour
{
    public string storeId;
    private readonly Dictionary<string, JSONStorableFloat> floatParams = new Dictionary<string, JSONStorableFloat>();

    public void RegisterFloat(JSONStorableFloat param) { floatParams[param.name] = param; }
    public JSONStorableFloat GetFloatJSONParam(string paramName) => floatParams.TryGetValue(paramName, out var p) ? p : null;
}

/// <summary>An atom: a component on the atom's object, its controllers on child objects.</summary>
public class Atom : JSONStorable
{
    public string type, category, uid;
    public FreeControllerV3 mainController;
    public FreeControllerV3[] freeControllers;
    public Atom parentAtom;
    public Transform reParentObject;

    public bool on { get; private set; } = true;

    public void SetOn(bool value) { on = value; }

    public JSONStorable GetStorableByID(string id) => GetComponentsInChildren<JSONStorable>().Find(s => s.storeId == id);
}

public class FreeControllerV3 : JSONStorable
{
    public enum PositionState { On, Comply, ParentLink }
    public enum RotationState { On, Comply, ParentLink }

    public delegate void ControllerHandler(FreeControllerV3 controller);
    public ControllerHandler onPositionChangeHandlers;
    public ControllerHandler onRotationChangeHandlers;
    public ControllerHandler onGrabEndHandlers;

    public Atom containingAtom;
    public bool hidden;
    public Rigidbody linkToRB;
    public PositionState currentPositionState = PositionState.On;
    public RotationState currentRotationState = RotationState.On;

    private void Awake()
    {
        Vector3 p = transform.position, r = transform.rotation.eulerAngles;
        var values = new[] { ("x", p.x), ("y", p.y), ("z", p.z), ("rotX", r.x), ("rotY", r.y), ("rotZ", r.z) };
        foreach (var (paramName, value) in values) RegisterFloat(new JSONStorableFloat(paramName, value));
    }
}

public class CustomUnityAssetLoader : MonoBehaviour { }
