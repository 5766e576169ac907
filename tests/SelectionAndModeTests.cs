/*
 * Drives the plug-in with scripted host events and key presses. It checks how the plug-in's
 * selection follows the host's, how Blender mode and the outliner manage their hidden focus
 * objects, what a scene load resets, and which canvas the hidden objects are placed under. Each
 * test runs text commands through Run and then inspects the plug-in's state, the log or the last
 * GUI pass.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class SelectionAndModeTests : HostTest
{
    [Fact]
    public void HostSelectionReplacesOrWithControlExtends()
    {
        var l = Ctrl("Person:lHandControl"); var r = Ctrl("Person:rHandControl");
        Run("select Person:lHandControl");
        Assert.Equal(new[] { l }, Host.Plugin.MultiSelection);
        Assert.Same(l, Host.Plugin.LastKnownSelection);

        // With LeftControl held, a host selection is added instead of replacing the set, and a
        // host deselect does not shrink it.
        Run("hold LeftControl", "select Person:rHandControl");
        Assert.Equal(new[] { l, r }, Host.Plugin.MultiSelection.OrderBy(c => c.name));
        Run("deselect");
        Assert.Equal(2, Host.Plugin.MultiSelection.Count);

        // Once the modifier is released, the next host selection replaces both hands with the head
        // alone.
        Run("release LeftControl", "select Person:headControl");
        Assert.Equal(new[] { Ctrl("Person:headControl") }, Host.Plugin.MultiSelection);
        // A selection the host keeps is not taken again once it is dropped here.
        Host.Plugin.MultiSelection.Clear();
        Run("");
        Assert.Empty(Host.Plugin.MultiSelection);
        // Only a host deselect clears the last known selection.
        Run("deselect");
        Assert.Null(Host.Plugin.LastKnownSelection);
    }

    [Fact]
    public void HostSelectionIsIgnoredWhileTransforming()
    {
        // G starts a move, so the right hand that the host selects during it is not taken.
        Run("press BackQuote", "select Person:lHandControl", "press G", "select Person:rHandControl");
        Assert.Equal(new[] { Ctrl("Person:lHandControl") }, Host.Plugin.MultiSelection);
        // Escape ends the move, and the next idle pass picks up the host's current selection.
        Run("press Escape", "");
        Assert.Equal(new[] { Ctrl("Person:rHandControl") }, Host.Plugin.MultiSelection);
    }

    [Fact]
    public void F1HidesTheOutlinerAndRebuildsOnReopen()
    {
        Run("");
        Assert.Contains("Scene Outliner (F1)", EngineLoop.LastGui);
        // An atom added while the outliner is hidden must still appear when it reopens, so the
        // tree is rebuilt rather than kept.
        Run("press F1", "add Cube Box2");
        Assert.DoesNotContain("Scene Outliner", EngineLoop.LastGui);
        // Assert.False on a Unity object passes here when GameObject.Find returns null because
        // nothing matches.
        Assert.False(GameObject.Find("BlenderOutliner_Trap"));
        Run("press F1");
        Assert.Contains("Uncategorized", EngineLoop.LastGui);
        Assert.True(GameObject.Find("BlenderOutliner_Trap"));
    }

    [Fact]
    public void BlenderModeKeepsItsHiddenFieldFocusedAndOffCancels()
    {
        Run("press BackQuote");
        Assert.Contains("Blender Mode: ON", Log.ToString());
        var trap = GameObject.Find("SceneAtoms/CoreControl/WorldScaleAdjust/HUD/MainUICanvas/Blender_WASD_Trap");
        Assert.True(trap);
        Assert.IsType<RectTransform>(trap.transform);
        Assert.Equal(Color.clear, trap.GetComponent<Image>().color);
        Assert.True(trap.GetComponent<InputField>().isFocused);
        Assert.Same(trap, EventSystem.current.currentSelectedGameObject);

        // If the UI focus moves elsewhere, the next pass must take it back so keys keep going to
        // the hidden field.
        EventSystem.current.SetSelectedGameObject(GameObject.Find("EventSystem"));
        Run("");
        Assert.Same(trap, EventSystem.current.currentSelectedGameObject);

        var hand = Ctrl("Person:lHandControl");
        var start = hand.transform.position;
        // Leaving Blender mode mid-move cancels the move, so the typed 3 along X is dropped and
        // the hand returns to its start.
        Run("select Person:lHandControl", "press G", "press X", "type 3", "press BackQuote");
        Assert.Contains("Blender Mode: OFF", Log.ToString());
        Assert.False(Host.Plugin.Ops.IsTransforming);
        Near(start, hand.transform.position);
        Assert.False(trap.activeSelf);
    }

    [Fact]
    public void SceneLoadResetsSelectionOpsAndExpansion()
    {
        var hand = Ctrl("Person:lHandControl");
        Run("press BackQuote", "select Person:lHandControl", "press G", "press X", "type 1", "press Return");
        // Clicking Global sets the mirror mode, and the next click collapses the Person group,
        // which the GUI then shows with ▶.
        Click("Global", "Mirror:");
        Run("");   // the axis row shows one pass later
        Click("▼", "] Person");
        Run("press G");
        Assert.Contains("▶] Person", EngineLoop.LastGui);

        Run("load", "wait 5");   // the emptied tree comes back with the four-second poll
        Assert.Empty(Host.Plugin.MultiSelection);
        Assert.Null(Host.Plugin.LastKnownSelection);
        Assert.False(Host.Plugin.Ops.IsBlenderMode);
        Assert.False(Host.Plugin.Ops.IsTransforming);
        Assert.Equal(BlenderSuite.BlenderOperations.MirrorMode.None, Host.Plugin.Ops.CurrentMirrorMode);
        Assert.Contains("▼] Person", EngineLoop.LastGui);
        Assert.Contains("▼] Custom Assets", EngineLoop.LastGui);
        Assert.Contains("▼] CustomUnityAsset", EngineLoop.LastGui);

        var moved = hand.transform.position;
        // The load clears the history, so Ctrl+Z neither moves the hand back nor logs an undo.
        Run("hold LeftControl", "press Z");
        Near(moved, hand.transform.position);
        Assert.DoesNotContain("Undo", Log.ToString());
    }

    [Fact]
    public void AtomAddedOrRemovedShowsInTheNextFrame()
    {
        Run("wait 5");   // the first tree comes with the four-second poll
        Assert.Contains("CUA", EngineLoop.LastGui);
        // While the left mouse button is held the outliner does not refresh, even though a pass
        // runs after the add.
        Run("hold Mouse0", "add Cube Box2", "");
        Assert.DoesNotContain("Uncategorized", EngineLoop.LastGui);   // not while the left button is down
        Run("release Mouse0");
        Assert.Contains("Uncategorized", EngineLoop.LastGui);
        Run("remove CUA", "");
        Assert.DoesNotContain("CUA", EngineLoop.LastGui);

        // A plug-in enabled before the host's controller exists is told of changes all the same.
        Host.Unload();
        var game = SuperController.singleton;
        SuperController.singleton = null;
        var early = new GameObject("EarlyLoader");
        early.AddComponent<BlenderSuite.BlenderSuitePlugin>();
        Run("");
        // The host controller is restored before the poll, and the early plug-in must then reflect
        // the Lamp removal within one frame.
        SuperController.singleton = game;
        Run("wait 5", "remove Lamp", "");
        Assert.DoesNotContain("Light", EngineLoop.LastGui);
        UnityEngine.Object.Destroy(early);
    }

    [Fact]
    public void WithoutTheGamesCanvasesBothHiddenObjectsGoUnderAnyCanvas()
    {
        // With both of the game's UI roots destroyed, the plug-in must fall back to whatever
        // Canvas it finds.
        UnityEngine.Object.Destroy(GameObject.Find("WorldScaleAdjust"));
        UnityEngine.Object.Destroy(GameObject.Find("MainWindowUI"));
        new GameObject("OtherCanvas").AddComponent<Canvas>();
        Run("press BackQuote");
        Assert.True(GameObject.Find("OtherCanvas/Blender_WASD_Trap"));
        Assert.True(GameObject.Find("OtherCanvas/BlenderOutliner_Trap"));
    }
}
