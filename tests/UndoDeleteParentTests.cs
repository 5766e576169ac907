/*
 * Checks the undo and redo history, deleting atoms, parent links set with Ctrl+P and cleared with
 * Alt+P, and what a confirm writes to the controllers' panel values and listeners. The
 * TMP_InputField class provides a component of that name, so the delete test can cover both kinds
 * of text field.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TMP_InputField : MonoBehaviour { }

public class UndoDeleteParentTests : HostTest
{
    private FreeControllerV3 LHand => Ctrl("Person:lHandControl");

    /// <summary>
    /// Each pass confirms one move of 1 along global X, adding one history step.
    /// </summary>
    private void MoveX(int times) { for (int i = 0; i < times; i++) Run("press G", "press X", "type 1", "press Return"); }

    [Fact]
    public void UndoAndRedoWorkInAndOutOfBlenderModeButNotDuringAnOperation()
    {
        // Nothing has been done yet, so undo logs nothing.
        Run("hold LeftControl", "press Z", "release LeftControl");
        Assert.DoesNotContain("Undo", Log.ToString());

        Run("press BackQuote", "select Person:lHandControl");
        MoveX(1);
        // Undo still works after Blender mode is turned off, and the log shows position 0 of 1
        // step.
        Run("press BackQuote", "hold LeftControl", "press Z");
        Assert.Contains("↩️ Undo (0/1)", Log.ToString());
        Near(new Vector3(-0.5f, 1.2f, 0.1f), LHand.transform.position);
        Run("hold LeftShift", "press Z", "release LeftShift", "release LeftControl");
        Assert.Contains("↪️ Redo (1/1)", Log.ToString());
        Near(new Vector3(0.5f, 1.2f, 0.1f), LHand.transform.position);

        // Undo is ignored while a move is open, so the log still holds exactly one Undo entry,
        // which the split turns into two parts.
        Run("press BackQuote", "press G", "hold LeftControl", "press Z");
        Assert.Equal(2, Log.ToString().Split("Undo (").Length);
    }

    [Fact]
    public void HistoryKeepsTenStepsAndANewStepDropsTheRedoSteps()
    {
        Run("press BackQuote", "select Person:lHandControl");
        // Eleven moves take x from -0.5 to 10.5, but only ten steps are kept, so eleven undos stop
        // after the first move at x = 0.5.
        MoveX(11);
        Run("hold LeftControl");
        for (int i = 0; i < 11; i++) Run("press Z");
        Assert.Contains("↩️ Undo (0/10)", Log.ToString());
        Near(new Vector3(0.5f, 1.2f, 0.1f), LHand.transform.position);

        Run("release LeftControl");
        // A new step after undoing drops the redo steps, so Ctrl+Shift+Z logs nothing and the hand
        // stays at 1.5.
        MoveX(1);
        Run("hold LeftControl", "hold LeftShift", "press Z");
        Assert.DoesNotContain("Redo", Log.ToString());
        Near(new Vector3(1.5f, 1.2f, 0.1f), LHand.transform.position);
    }

    [Fact]
    public void DeleteRemovesSelectedAtomsButNeverCoreControl()
    {
        var cube = Host.Atom("Cube");
        // CoreControl and a Person controller are selected along with the Cube. Only the Cube atom
        // is removed, and the selection is cleared in both the plug-in and the host.
        Run("select CoreControl", "hold LeftControl", "select Cube", "select Person:lHandControl", "release LeftControl", "press Delete");
        Assert.DoesNotContain(cube, SuperController.singleton.GetAtoms());
        Assert.False(cube.gameObject);
        Assert.NotNull(Host.Atom("CoreControl"));
        Assert.NotNull(Host.Atom("Person"));
        Assert.Empty(Host.Plugin.MultiSelection);
        Assert.Null(SuperController.singleton.GetSelectedController());
        Run("");
        Assert.DoesNotContain("Cube", EngineLoop.LastGui);

        // Deleting with only a Person controller selected keeps both the atom and the selection.
        Run("select Person:lHandControl", "press Delete");
        Assert.NotNull(Host.Atom("Person"));
        Assert.Single(Host.Plugin.MultiSelection);
    }

    [Fact]
    public void DeleteDoesNothingWhileATextFieldHasFocus()
    {
        var field = new GameObject("Field");
        field.AddComponent<InputField>();
        var tmp = new GameObject("TmpField");
        tmp.AddComponent<TMP_InputField>();
        Run("select Cube");
        // Delete is skipped whether the focused object carries a Unity InputField or a
        // TMP_InputField.
        foreach (var focused in new[] { field, tmp })
        {
            EventSystem.current.SetSelectedGameObject(focused);
            Run("press Delete");
            Assert.NotNull(Host.Atom("Cube"));
        }
    }

    [Fact]
    public void CtrlPLinksToTheActiveAndAltPClearsTheLinks()
    {
        var cua = Ctrl("CUA");
        var cubeBody = Ctrl("Cube").GetComponent<Rigidbody>();
        // With CUA alone selected, Ctrl+P links nothing.
        Run("select CUA", "hold LeftControl", "press P");
        Assert.Null(cua.linkToRB);

        // Ctrl-selecting the Cube makes it the active target. Ctrl+P links CUA to the Cube's
        // Rigidbody with both states set to ParentLink, and the linked CUA leaves the Custom
        // Assets group after the poll.
        Run("select Cube", "press P", "release LeftControl", "wait 5");
        Assert.Same(cubeBody, cua.linkToRB);
        Assert.Equal(FreeControllerV3.PositionState.ParentLink, cua.currentPositionState);
        Assert.Equal(FreeControllerV3.RotationState.ParentLink, cua.currentRotationState);
        Assert.Null(Ctrl("Cube").linkToRB);
        Assert.DoesNotContain("Custom Assets", EngineLoop.LastGui);

        // Alt+P clears the link, sets both states back to On, and the group returns after one
        // pass.
        Run("hold LeftAlt", "press P", "release LeftAlt", "");
        Assert.Null(cua.linkToRB);
        Assert.Equal(FreeControllerV3.PositionState.On, cua.currentPositionState);
        Assert.Equal(FreeControllerV3.RotationState.On, cua.currentRotationState);
        Assert.Contains("Custom Assets", EngineLoop.LastGui);
    }

    [Fact]
    public void ConfirmWritesPanelValuesAndCallsTheListenersOfTargetsAndPartners()
    {
        Host.Plugin.Ops.CurrentMirrorMode = BlenderSuite.BlenderOperations.MirrorMode.Global;
        // With global mirroring, a 90 degree Y turn and a 0.5 move up on the left hand give it x
        // -0.5, y 1.7 and rotY 90, and give the right partner x 0.5 and rotY 270.
        Run("press BackQuote", "select Person:lHandControl", "press R", "press Y", "type 90", "press G", "press Y", "type 0.5", "press Return");
        foreach (var (hand, x, rotY) in new[] { (LHand, -0.5f, 90f), (Ctrl("Person:rHandControl"), 0.5f, 270f) })
        {
            Assert.Equal(x, hand.GetFloatJSONParam("x").val, 3);
            Assert.Equal(1.7f, hand.GetFloatJSONParam("y").val, 3);
            Assert.Equal(rotY, hand.GetFloatJSONParam("rotY").val, 3);
            // Each listener message must be logged exactly twice per hand, since Split returns one
            // more part than there are matches.
            foreach (var what in new[] { "position changed", "rotation changed", "grab ended" })
                Assert.Equal(2, Log.ToString().Split($"listener: {Host.Name(hand)} {what}").Length - 1);
        }
    }
}
