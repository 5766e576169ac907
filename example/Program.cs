// The example plays the host: it builds a small scene with the stand-ins in stubs/, loads the
// plug-in as the mod loader does, runs one frame for each line of standard input and prints what
// the plug-in shows and changes. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BlenderSuite;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

/// <summary>
/// Host owns the plug-in, the scene root that every atom is parented under, and the object the
/// plug-ins live on. Build it with Start, because BuildScene and LoadPlugins are private and Run
/// needs the SuperController singleton that BuildScene creates.
/// </summary>
public class Host
{
    public BlenderSuitePlugin Plugin;
    private GameObject sceneAtoms;
    private GameObject loaderObject;

    /// <summary>A clean engine, the scene, and the plug-in loaded into it.</summary>
    public static Host Start(bool vr = false)
    {
        // Reset runs first so that objects, input, time, scene handlers and GL records left by an
        // earlier Host don't carry over. XR is switched on only after it, because Reset puts
        // XRSettings.enabled back to false.
        EngineLoop.Reset();
        XRSettings.enabled = vr;
        var host = new Host();
        // The scene is built before the plug-ins load, so the plug-in's Awake and OnEnable, which
        // AddComponent sends at once, already find the camera, the SuperController singleton and
        // every atom below.
        host.BuildScene();
        host.LoadPlugins();
        return host;
    }

    private void BuildScene()
    {
        var cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0, 1, -10);
        // Looking along the negated position turns the camera at (0, 1, -10) toward the world
        // origin.
        cam.transform.rotation = Quaternion.LookRotation(-cam.transform.position);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        // Adding this component runs its Awake, which sets SuperController.singleton; every
        // AddAtom call below goes through that singleton.
        new GameObject("SuperController").AddComponent<SuperController>();
        sceneAtoms = new GameObject("SceneAtoms");

        var core = AddAtom("CoreControl", "CoreControl", "Core", new Vector3(0, 0, 0));
        // This builds the path CoreControl/WorldScaleAdjust/HUD/MainUICanvas with a Canvas on the
        // last object. GameObject.Find matches path endings, so "HUD/MainUICanvas" finds it.
        Child(Child(Child(core.transform, "WorldScaleAdjust"), "HUD"), "MainUICanvas").gameObject.AddComponent<Canvas>();
        Child(Child(core.transform, "MainWindowUI"), "MonitorModeUI");

        // Person ends up with six controllers: the main "control" at (0, 1, 0) followed by the
        // five named here, in this order.
        var person = AddAtom("Person", "Person", "People", new Vector3(0, 1, 0),
            ("headControl", new Vector3(0, 1.6f, 0)),
            ("lHandControl", new Vector3(-0.5f, 1.2f, 0.1f)), ("rHandControl", new Vector3(0.5f, 1.2f, 0.1f)),
            ("lFootControl", new Vector3(-0.2f, 0, 0)), ("rFootControl", new Vector3(0.2f, 0, 0)));
        Storable(person.transform, "rescaleObject", 1f);

        var cua = AddAtom("CustomUnityAsset", "CUA", "Misc", new Vector3(2, 0, 0));
        Child(cua.transform, "loader").gameObject.AddComponent<CustomUnityAssetLoader>();

        var cube = AddAtom("Cube", "Cube", "Shapes", new Vector3(-2, 0, 0));
        Storable(cube.transform, "scale", 1f);
        // The Sphere's parentAtom points at the Cube, so the two atoms are linked in the scene
        // model but not in the transform hierarchy.
        AddAtom("Sphere", "Sphere", "Shapes", new Vector3(-2, 1, 0)).parentAtom = cube;
        // The lamp starts switched off, and Show lists it as "off".
        AddAtom("SimpleLight", "Lamp", "Light", new Vector3(0, 3, 0)).SetOn(false);
    }

    /// <summary>
    /// Position is copied after parenting because transforms here hold world values and a parent
    /// never moves its children. Without the copy, a new child would sit at the origin instead of
    /// at its parent's place.
    /// </summary>
    private static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = parent.position;
        return go.transform;
    }

    /// <summary>
    /// The storable sits on its own child object with the given storeId and a single "scale" float.
    /// For example, Person gets "rescaleObject" with scale 1.
    /// </summary>
    private static void Storable(Transform atom, string id, float scale)
    {
        var storable = Child(atom, id).gameObject.AddComponent<JSONStorable>();
        storable.storeId = id;
        storable.RegisterFloat(new JSONStorableFloat("scale", scale));
    }

    /// <summary>An atom with a main "control" at the given place and any further named controllers.</summary>
    public Atom AddAtom(string type, string name, string category, Vector3 at, params (string name, Vector3 at)[] controllers)
    {
        var atomObject = new GameObject(name);
        atomObject.transform.SetParent(sceneAtoms.transform);
        atomObject.transform.position = at;
        var atom = atomObject.AddComponent<Atom>();
        atom.type = type; atom.category = category; atom.uid = name;
        // The main "control" always comes first, at the atom's own position, so controllers are
        // created in the order control, then those passed in.
        foreach (var (ctrlName, pos) in new[] { ("control", at) }.Concat(controllers))
        {
            var c = Child(atomObject.transform, ctrlName);
            c.position = pos;
            // Each controller object carries a kinematic Rigidbody next to its FreeControllerV3.
            c.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            var fc = c.gameObject.AddComponent<FreeControllerV3>();
            fc.storeId = ctrlName;
            fc.containingAtom = atom;
            // These listeners print whenever something invokes a controller's position, rotation
            // or grab-end handlers, so changes the plug-in reports show up in the output.
            fc.onPositionChangeHandlers += f => Console.WriteLine($"listener: {Name(f)} position changed");
            fc.onRotationChangeHandlers += f => Console.WriteLine($"listener: {Name(f)} rotation changed");
            fc.onGrabEndHandlers += f => Console.WriteLine($"listener: {Name(f)} grab ended");
        }
        // GetComponentsInChildren returns the atom object's own components first, then its
        // children depth first in the order they were added. The atom object has no controller
        // itself, so index 0 is "control".
        atom.freeControllers = atomObject.GetComponentsInChildren<FreeControllerV3>().ToArray();
        atom.mainController = atom.freeControllers[0];
        // Registering the atom calls onAtomAddedHandlers. Atoms made later by the "add" command
        // therefore reach any handler the plug-in has subscribed.
        SuperController.singleton.AddAtom(atom);
        return atom;
    }

    /// <summary>As the mod loader does: every class marked BepInPlugin is added to one object.</summary>
    private void LoadPlugins()
    {
        loaderObject = new GameObject("BepInEx_Manager");
        // Every type in the plug-in assembly that carries BepInPlugin is added to the one loader
        // object. Each gets Awake and OnEnable here and Start on the first frame.
        foreach (var type in typeof(BlenderSuitePlugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            loaderObject.AddComponent(type);
        Plugin = loaderObject.GetComponent<BlenderSuitePlugin>();
    }

    /// <summary>
    /// Destroying the loader sends OnDisable to every plug-in component on it and then marks each
    /// one destroyed.
    /// </summary>
    public void Unload() { UnityEngine.Object.Destroy(loaderObject); }

    /// <summary>
    /// This returns the first atom with that uid, or null. An atom's uid is the name it was made
    /// with, so after duplicate "add" commands the earliest atom wins.
    /// </summary>
    public Atom Atom(string uid) => SuperController.singleton.GetAtoms().FirstOrDefault(a => a.uid == uid);

    /// <summary>"Atom" for its main controller, "Atom:controller" for another.</summary>
    public FreeControllerV3 Ctrl(string spec)
    {
        var parts = spec.Split(':');
        var atom = Atom(parts[0]);
        if (atom == null) return null;
        return parts.Length == 1 ? atom.mainController : atom.freeControllers.FirstOrDefault(c => c.name == parts[1]);
    }

    /// <summary>
    /// A null or destroyed controller prints as "-", and one without an atom prints its atom as
    /// "?".
    /// </summary>
    public static string Name(FreeControllerV3 c) => c == null ? "-" : $"{(c.containingAtom != null ? c.containingAtom.uid : "?")}:{c.name}";

    /// <summary>Applies one line of input and runs its frame (three for drag).</summary>
    public void Run(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // rest is everything after the command word, with inner spaces kept, so "type hello world"
        // types "hello world".
        string rest = words.Length > 0 ? line.Trim().Substring(words[0].Length).Trim() : "";
        try
        {
            switch (words.Length > 0 ? words[0] : "")
            {
                case "": break;
                // press marks keys down for the next frame only, because Frame clears Input.down.
                // hold also keeps them held until release.
                case "press": foreach (var k in Keys(words)) EngineLoop.Press(k); break;
                case "hold": foreach (var k in Keys(words)) EngineLoop.Hold(k); break;
                case "release": foreach (var k in Keys(words)) EngineLoop.Release(k); break;
                case "type": EngineLoop.Type(rest); break;
                case "mouse": EngineLoop.Mouse(Num(words[1]), Num(words[2])); break;
                // The argument is an offset from Mouse0, so "button 1" presses Mouse1.
                case "button": EngineLoop.Press(KeyCode.Mouse0 + int.Parse(words[1])); break;
                case "click": EngineLoop.Click(int.Parse(words[1]), words.Length > 2 ? int.Parse(words[2]) : 0); break;
                // drag spans three frames: MouseDown at from, MouseDrag at from + by, and MouseUp
                // in the frame that always follows the switch. For example, "drag 100 200 30 -10"
                // ends at (130, 190).
                case "drag":
                    var from = new Vector2(Num(words[1]), Num(words[2]));
                    var by = new Vector2(Num(words[3]), Num(words[4]));
                    EngineLoop.GuiMouse(EventType.MouseDown, from, Vector2.zero); EngineLoop.Frame();
                    EngineLoop.GuiMouse(EventType.MouseDrag, from + by, by); EngineLoop.Frame();
                    EngineLoop.GuiMouse(EventType.MouseUp, from + by, Vector2.zero);
                    break;
                case "select":
                    var ctrl = Ctrl(words[1]);
                    if (ctrl == null) { Console.WriteLine($"no such controller: {words[1]}"); break; }
                    SuperController.singleton.SelectController(ctrl);
                    break;
                case "deselect": SuperController.singleton.ClearSelection(); break;
                // An added atom sits at the origin with an empty category and only its main
                // controller.
                case "add": AddAtom(words[1], words[2], "", Vector3.zero); break;
                case "remove":
                    var atom = Atom(words[1]);
                    if (atom == null) Console.WriteLine($"no such atom: {words[1]}");
                    else SuperController.singleton.RemoveAtom(atom);
                    break;
                case "load":
                    // A new scene starts with nothing selected in the game.
                    SuperController.singleton.ClearSelection();
                    // Loading only raises sceneLoaded. The atoms and the rest of the scene stay in
                    // place.
                    SceneManager.LoadScene("Loaded");
                    break;
                // wait moves both clocks forward, and the usual frame still runs after it.
                case "wait": EngineLoop.Wait(Num(words[1])); break;
                case "show": break;
                default: Console.WriteLine($"unknown command: {line}"); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
        {
            Console.WriteLine($"can't read: {line}");
        }
        // Every line steps one frame, including empty and unknown ones, and show prints only after
        // that frame has run.
        EngineLoop.Frame();
        if (words.Length > 0 && words[0] == "show") Show();
    }

    private static IEnumerable<KeyCode> Keys(string[] words)
    {
        foreach (var w in words.Skip(1))
        {
            // Key names must match the enum exactly, including case. A number is also accepted as
            // the key's value.
            if (Enum.TryParse(w, out KeyCode k)) yield return k;
            else Console.WriteLine($"unknown key: {w}");
        }
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same way on any machine.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private void Show()
    {
        Console.WriteLine("--- GUI ---");
        Console.Write(EngineLoop.LastGui);
        Console.WriteLine("--- selection ---");
        Console.WriteLine($"host: {Name(SuperController.singleton.GetSelectedController())}");
        Console.WriteLine($"MultiSelection: {string.Join(", ", Plugin.MultiSelection.Select(Name))}");
        Console.WriteLine($"LastKnownSelection: {Name(Plugin.LastKnownSelection)}");
        Console.WriteLine("--- atoms ---");
        foreach (var atom in SuperController.singleton.GetAtoms())
        {
            Console.WriteLine($"{atom.uid} ({atom.type}, {(atom.on ? "on" : "off")})");
            // The condition uses the implicit bool of engine objects, so controllers destroyed
            // after the atom was built are skipped even though they stay in the array.
            foreach (var c in atom.freeControllers.Where(c => c))
            {
                var t = c.transform;
                string link = c.linkToRB != null ? c.linkToRB.name : "-";
                string pars = string.Join(" ", new[] { "x", "y", "z", "rotX", "rotY", "rotZ" }.Select(p => $"{p}={c.GetFloatJSONParam(p).val:F2}"));
                Console.WriteLine($"  {c.name} pos {t.position} rot {t.rotation.eulerAngles} scale {t.localScale} hidden={c.hidden} state={c.currentPositionState}/{c.currentRotationState} link={link} {pars}");
            }
            // Controllers are excluded and only storables with a "scale" float print, for example
            // "rescaleObject.scale=1.00" for Person and "scale.scale=1.00" for Cube. The atom
            // itself has no such parameter.
            foreach (var s in atom.GetComponentsInChildren<JSONStorable>().Where(s => !(s is FreeControllerV3)))
                if (s.GetFloatJSONParam("scale") is JSONStorableFloat p) Console.WriteLine($"  {s.storeId}.scale={p.val:F2}");
            var loader = atom.GetComponentInChildren<CustomUnityAssetLoader>();
            if (loader != null) Console.WriteLine($"  loader scale {loader.transform.localScale}");
        }
        // These are the lines recorded by onPostRender in the most recent frame, because Frame
        // clears the list first.
        Console.WriteLine($"--- GL lines ({EngineLoop.LastLines.Count}) ---");
        foreach (var l in EngineLoop.LastLines) Console.WriteLine(l);
    }

    public static void Main(string[] args)
    {
        // Invariant culture also makes the vectors and the F2 values in Show print with a point as
        // the decimal separator.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // "--vr" anywhere in the arguments starts the scene with XR enabled.
        var host = Start(args.Contains("--vr"));
        string line;
        while ((line = Console.ReadLine()) != null) host.Run(line);
        host.Unload();
    }
}
