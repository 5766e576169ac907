/*
 * Drives the plug-in's scene outliner window through the text recorded for each GUI pass. Every
 * test finds a control by its shown text and the row it sits on, clicks it by number through the
 * HostTest helpers, and holds or releases keys between frames. It then checks either the recorded
 * text or the plug-in's selection and the states of atoms and controllers. Click runs one extra
 * frame after the clicked one, so the Gui text read afterwards already shows the click's effect.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static BlenderSuite.BlenderOperations;

public class OutlinerTests : HostTest
{
    private string Gui => EngineLoop.LastGui;

    public OutlinerTests() { Run("wait 5"); }   // the first tree comes with the four-second poll

    /// <summary>
    /// Unfolds the Person row, then the Root Control row found on the redrawn pass, so that the
    /// controller rows such as lHand and head get drawn.
    /// </summary>
    private void OpenPersonControls() { Click("▶", "👤 Person"); Click("▶", "Root Control"); }

    [Fact]
    public void TreeGroupsAtomsAndFoldsOpen()
    {
        var rows = Gui.Split('\n');
        // Group headers end in "] Name" after their fold button, and the Person group must be
        // drawn above the Custom Assets group.
        Assert.True(System.Array.FindIndex(rows, r => r.EndsWith("] Person")) < System.Array.FindIndex(rows, r => r.EndsWith("] Custom Assets")));
        Assert.Contains("📦 CUA", Gui);
        Assert.DoesNotContain("CoreControl", Gui);
        Assert.DoesNotContain("Cube", Gui);

        // Shift stays held across both frames of the click on the Shapes arrow. Afterwards Cube is
        // shown but Sphere is not, because Sphere needs Cube's own row unfolded.
        Run("hold LeftShift");
        Click("▶", "] Shapes");
        Run("release LeftShift");
        Assert.Contains("🔹 Cube", Gui);
        Assert.DoesNotContain("Sphere", Gui);   // listed under its parent only
        Click("▶", "🔹 Cube");
        Assert.Contains("[Sphere]</color> Sphere", Gui);

        OpenPersonControls();
        Assert.Contains("⚪ lHand]", Gui);
        Assert.Contains("⚪ head]", Gui);
        Click("X");
        Assert.DoesNotContain("Scene Outliner", Gui);
    }

    [Fact]
    public void FiltersAndLinkedOrParentedAtomsAndControllerlessAtoms()
    {
        Click("▶", "] Light");
        Click("▶", "SimpleLight");
        Assert.Contains("Lamp", Gui);
        Click("On", "Atoms:");
        Run("");
        Assert.DoesNotContain("Lamp", Gui);
        Click("Off", "Atoms:");
        Run("");
        Assert.Contains("Lamp", Gui);
        Assert.DoesNotContain("CUA", Gui);
        Click("All", "Atoms:");

        // Hiding the left hand first lets the two filters be told apart: Vis drops lHand, while
        // Hid keeps lHand and drops the visible rHand.
        Ctrl("Person:lHandControl").hidden = true;
        OpenPersonControls();
        Click("Vis", "Ctrls:");
        Assert.DoesNotContain("lHand", Gui);
        Click("Hid", "Ctrls:");
        Assert.Contains("lHand", Gui);
        Assert.DoesNotContain("rHand", Gui);
        Assert.Contains("(Filtered)", Gui);

        // Cam has no main controller but is still listed once Misc is unfolded. Linking CUA to
        // Person's rigidbody removes the Custom Assets group from the tree after Refresh.
        Host.AddAtom("Camera", "Cam", "Misc", Vector3.zero).mainController = null;
        Host.AddAtom("Box", "Crate", "Misc", Vector3.zero).mainController = null;
        Ctrl("CUA").linkToRB = Ctrl("Person").GetComponent<Rigidbody>();
        Click("Refresh");
        Assert.DoesNotContain("Crate", Gui);
        Assert.DoesNotContain("Custom Assets", Gui);
        Run("hold LeftShift");
        Click("▶", "] Misc");
        Assert.Contains("📷 Cam", Gui);
    }

    [Fact]
    public void RowClicksSelectWithCtrlShiftAndDoubleClick()
    {
        var l = Ctrl("Person:lHandControl"); var r = Ctrl("Person:rHandControl");
        OpenPersonControls();
        // A single click selects in the outliner only: the plug-in's selection holds lHand while
        // the engine's selected controller stays null.
        Click("⚪ lHand");
        Assert.Equal(new[] { l }, Host.Plugin.MultiSelection);
        Assert.Same(l, Host.Plugin.LastKnownSelection);
        Assert.Null(SuperController.singleton.GetSelectedController());

        Run("hold LeftControl");
        Click("📦 CUA");
        Assert.Equal(2, Host.Plugin.MultiSelection.Count);
        Assert.Same(Ctrl("CUA"), Host.Plugin.LastKnownSelection);
        // The one-second wait keeps the second click from counting as a double click. With Control
        // held, that click takes CUA back out, and LastKnownSelection falls back to lHand.
        Run("wait 1");
        Click("📦 CUA");
        Assert.Equal(new[] { l }, Host.Plugin.MultiSelection);
        Assert.Same(l, Host.Plugin.LastKnownSelection);
        Run("release LeftControl");

        // A right-button click on a row leaves the selection unchanged.
        Click("⚪ rFoot", button: 1);
        Assert.Equal(new[] { l }, Host.Plugin.MultiSelection);
        Click("⚪ head");
        Run("wait 1");
        Click("⚪ head");
        Assert.Null(SuperController.singleton.GetSelectedController());
        // Two clicks on consecutive frames count as a double click. This hands head to the
        // engine's selection and makes it the whole multi-selection, whereas the same clicks with
        // a wait between them left the engine's selection empty.
        Run($"click {Control("⚪ head")}", $"click {Control("⚪ head")}", "");
        Assert.Same(Ctrl("Person:headControl"), SuperController.singleton.GetSelectedController());
        Assert.Equal(new[] { Ctrl("Person:headControl") }, Host.Plugin.MultiSelection);
    }

    [Fact]
    public void ShiftClickSelectsTheRowsBetweenInScreenOrder()
    {
        OpenPersonControls();
        Click("⚪ rFoot");
        Run("hold LeftShift");
        Click("⚪ lHand");
        // Names are sorted because only the set is checked. The four names show that lFoot and
        // rHand are drawn between the anchor rFoot and lHand.
        var names = Host.Plugin.MultiSelection.Select(c => c.name).OrderBy(n => n);
        Assert.Equal(new[] { "lFootControl", "lHandControl", "rFootControl", "rHandControl" }, names);
        Assert.Same(Ctrl("Person:lHandControl"), Host.Plugin.LastKnownSelection);

        Click("👤 Person");   // the anchor stays at rFoot
        Assert.Equal(6, Host.Plugin.MultiSelection.Count);
        Run("release LeftShift");
        Click("📦 CUA");
        Run("hold LeftShift", "hold LeftControl");
        Click("⚪ lHand");
        Assert.Equal(5, Host.Plugin.MultiSelection.Count);
    }

    [Fact]
    public void RowButtonsSwitchAtomsStatesAndVisibility()
    {
        var l = Ctrl("Person:lHandControl"); var r = Ctrl("Person:rHandControl");
        Click("ON", "📦 CUA");
        Assert.False(Host.Atom("CUA").on);
        // Turning CUA off relabels its button to OFF, drawn just before the atom's name.
        Assert.Matches(@"\d+ OFF\] \[\d+ 📦 CUA", Gui);

        OpenPersonControls();
        // Once lHand and rHand are both selected, R on rHand and ○ on lHand change both
        // controllers, so these buttons act on the whole selection.
        Click("P", "⚪ lHand");
        Assert.Equal(FreeControllerV3.PositionState.Comply, l.currentPositionState);
        Click("⚪ lHand");
        Run("hold LeftControl");
        Click("⚪ rHand");
        Run("release LeftControl");
        Click("R", "⚪ rHand");
        Assert.Equal(FreeControllerV3.RotationState.Comply, l.currentRotationState);
        Assert.Equal(FreeControllerV3.RotationState.Comply, r.currentRotationState);
        Click("○", "⚪ lHand");
        Assert.True(l.hidden && r.hidden);

        Click("⚪ head");
        Run("hold LeftShift");
        // With Shift held, ○ hides every controller of Person, and on Cube it hides Cube and its
        // child Sphere too.
        Click("○", "Root Control");
        Assert.All(Host.Atom("Person").freeControllers, c => Assert.True(c.hidden));
        Run("release LeftShift");
        Click("▶", "] Shapes");
        Click("▶", "] Cube");
        Run("hold LeftShift");
        Click("○", "🔹 Cube");
        Assert.True(Ctrl("Cube").hidden && Ctrl("Sphere").hidden);
    }

    [Fact]
    public void ToolButtonsShowTheModeAndSetPivotMirrorAxisAndZUp()
    {
        Assert.Contains("[ VAM ]", Gui);
        Assert.DoesNotContain("Pivot:", Gui);
        // The Z-Up toggle is drawn off at first. A right-button click on it leaves
        // UseBlenderCoords false, and a left click sets it.
        Click("off Z-Up", button: 1);
        Assert.False(Host.Plugin.UI.UseBlenderCoords);
        Click("off Z-Up");
        Assert.True(Host.Plugin.UI.UseBlenderCoords);

        // Selecting Person and pressing BackQuote switches the mode label to BLENDER and brings up
        // the Pivot and Mirror rows.
        Run("select Person", "press BackQuote");
        Assert.Contains("[ BLENDER ]</b> Sel: 1", Gui);
        Click("Indiv", "Pivot:");
        Assert.Equal(PivotMode.Individual, Host.Plugin.Ops.CurrentPivotMode);
        Click("Local", "Mirror:");
        Assert.Equal(MirrorMode.Local, Host.Plugin.Ops.CurrentMirrorMode);
        Click("Z", "Axis:");
        Assert.Equal(MirrorAxis.Z, Host.Plugin.Ops.CurrentMirrorAxis);
        Click("Off", "Mirror:");
        Run("");
        Assert.DoesNotContain("Axis:", Gui);
    }

    [Fact]
    public void WindowDragsResizesStaysOnScreenAndItsBlockerFollows()
    {
        Assert.Contains("(x:1570, y:60, width:350, height:600)", Gui);
        // Dragging from (1600, 70), inside the window, by (-100, 50) moves it from (1570, 60) to
        // (1470, 110). Grabbing at x 1815, just inside the right edge at 1820, widens it by 60 to
        // 410. Grabbing at y 705, just above the bottom edge at 710, shrinks the height by 400 to
        // 300.
        Run("drag 1600 70 -100 50", "");
        Assert.Contains("(x:1470, y:110, width:350, height:600)", Gui);
        Run("drag 1815 300 60 0", "");
        Assert.Contains("(x:1470, y:110, width:410, height:600)", Gui);
        Run("drag 1600 705 0 -400", "");
        Assert.Contains("(x:1470, y:110, width:410, height:300)", Gui);
        // A move by (400, -500) would give (1870, -390). Instead the window stops at x 1510, where
        // its right edge reaches 1920, and at y 0.
        Run("drag 1500 120 400 -500", "");
        Assert.Contains("(x:1510, y:0, width:410, height:300)", Gui);

        // The blocker object takes the window's size and position, and it is inactive after F1.
        var blocker = GameObject.Find("SceneAtoms/CoreControl/MainWindowUI/MonitorModeUI/BlenderOutliner_Trap");
        var rect = (RectTransform)blocker.transform;
        Assert.Equal(new Vector2(410, 300), rect.sizeDelta);
        Assert.Equal(new Vector2(1510, 0), rect.anchoredPosition);
        Run("press F1");
        Assert.False(blocker.activeSelf);
    }
}
