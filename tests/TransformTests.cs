/*
 * Exercises the move, rotate and scale operations end to end: start with G, R or S, lock an axis
 * with X, Y or Z, type a value or drag the mouse, then confirm, cancel or undo. The hands start at
 * x = -0.5 and 0.5, y = 1.2 and z = 0.1, as the expected positions show, so most assertions are
 * offsets from there. Further tests cover where a scale is written for each kind of target,
 * mirroring onto the partner controller, Z-up key swapping, pivot modes and typed-number parsing.
 */
using UnityEngine;
using Xunit;
using static BlenderSuite.BlenderOperations;

public class TransformTests : HostTest
{
    private FreeControllerV3 LHand => Ctrl("Person:lHandControl");
    private FreeControllerV3 RHand => Ctrl("Person:rHandControl");

    /// <summary>
    /// Projects a screen point onto the camera-facing plane at the depth of the given world point.
    /// The difference between two calls is the world move a mouse drag should cause at that depth.
    /// </summary>
    private static Vector3 MouseWorld(float x, float y, Vector3 at)
    {
        var cam = Camera.main;
        float depth = Vector3.Dot(at - cam.transform.position, cam.transform.forward);
        return cam.ScreenToWorldPoint(new Vector3(x, y, depth));
    }

    private void SelectBothHands() => Run("select Person:lHandControl", "hold LeftControl", "select Person:rHandControl", "release LeftControl");

    [Fact]
    public void MoveFollowsTheMouseThenATypedDistanceAlongTheLock()
    {
        var start = LHand.transform.position;
        Run("press BackQuote", "select Person:lHandControl", "mouse 960 540", "press G", "mouse 1060 580");
        // With no lock the move follows the mouse in the view plane, and the 100 by 40 pixel drag
        // is converted at the hand's depth.
        Near(start + MouseWorld(1060, 580, start) - MouseWorld(960, 540, start), LHand.transform.position);
        Assert.Contains("<b>Move</b> along View | <color=#88FF88>", EngineLoop.LastGui);

        // Locking X drops the view-plane offset in y and z, so the height returns to its start.
        Run("press X");
        Assert.Equal(start.y, LHand.transform.position.y, 3);
        // Backspace removes the 5 of 25, leaving 2 as the typed distance along global X.
        Run("type 25", "press Backspace");
        Near(start + new Vector3(2, 0, 0), LHand.transform.position);
        Assert.Contains("<b>Move</b> along X (Global) | <color=#FFD700>Input: 2</color>", EngineLoop.LastGui);
        // Button 0, the left mouse button, confirms the move and keeps the typed position.
        Run("button 0");
        Assert.False(Host.Plugin.Ops.IsTransforming);
        Near(start + new Vector3(2, 0, 0), LHand.transform.position);
    }

    [Fact]
    public void RotateByTypedAngleAboutTheLockOrByTheCursorTurn()
    {
        Run("press BackQuote", "select Person:lHandControl", "press R", "press Y", "type 90", "press Return");
        Near(new Vector3(0, 90, 0), LHand.transform.rotation.eulerAngles);

        var cam = Camera.main;
        var before = LHand.transform.rotation;
        var pivot = cam.WorldToScreenPoint(LHand.transform.position);
        // The cursor starts 100 pixels right of the pivot and ends 100 pixels above it, a quarter
        // turn around the pivot on screen. The test expects this as 90 degrees about the camera's
        // forward axis.
        Run($"mouse {pivot.x + 100} {pivot.y}", "press R", $"mouse {pivot.x} {pivot.y + 100}", "press Return");
        var expected = Quaternion.AngleAxis(90, cam.transform.forward) * before;
        Near(expected * Vector3.right, LHand.transform.right);
        Near(expected * Vector3.up, LHand.transform.up);
    }

    [Fact]
    public void ScaleGoesToTheScaleParamTheLoaderOrTheLocalScaleAndUndoPutsItBack()
    {
        // A whole Person is scaled through its rescaleObject storable, so the root control's own
        // localScale stays at one.
        Run("press BackQuote", "select Person", "press S", "type 0.5", "press Return");
        Assert.Equal(0.5f, Host.Atom("Person").GetStorableByID("rescaleObject").GetFloatJSONParam("scale").val, 3);
        Near(Vector3.one, Ctrl("Person").transform.localScale);

        // A Cube is scaled through its scale storable, and a custom asset through the loader's
        // transform.
        Run("select Cube", "press S", "type 3", "press Return");
        Assert.Equal(3f, Host.Atom("Cube").GetStorableByID("scale").GetFloatJSONParam("scale").val, 3);

        Run("select CUA", "press S", "type 2", "press Return");
        Near(new Vector3(2, 2, 2), Host.Atom("CUA").GetComponentInChildren<CustomUnityAssetLoader>().transform.localScale);

        // A plain controller with X locked scales only its local x.
        Run("select Person:lHandControl", "press S", "press X", "type 3", "press Return");
        Near(new Vector3(3, 1, 1), LHand.transform.localScale);

        var screen = Camera.main.WorldToScreenPoint(RHand.transform.position);
        // Dragging from 100 to 150 pixels right of the pivot gives a factor of 150 / 100 = 1.5 on
        // every axis.
        Run("select Person:rHandControl", $"mouse {screen.x + 100} {screen.y}", "press S", $"mouse {screen.x + 150} {screen.y}", "press Return");
        Near(new Vector3(1.5f, 1.5f, 1.5f), RHand.transform.localScale);

        // Five undos, one for each scale above, must restore every kind of target.
        Run("hold LeftControl", "press Z", "press Z", "press Z", "press Z", "press Z");
        Assert.Equal(1f, Host.Atom("Person").GetStorableByID("rescaleObject").GetFloatJSONParam("scale").val, 3);
        Assert.Equal(1f, Host.Atom("Cube").GetStorableByID("scale").GetFloatJSONParam("scale").val, 3);
        Near(Vector3.one, Host.Atom("CUA").GetComponentInChildren<CustomUnityAssetLoader>().transform.localScale);
        Near(Vector3.one, LHand.transform.localScale);
    }

    [Fact]
    public void SeveralTargetsWithASharedPivotOnlySpreadTheirPositions()
    {
        // The hands sit 0.5 either side of their median at x = 0, so a factor of 2 moves them to
        // -1 and 1 while their own scale is left alone.
        SelectBothHands();
        Run("press BackQuote", "press S", "type 2", "press Return");
        Near(new Vector3(-1, 1.2f, 0.1f), LHand.transform.position);
        Near(new Vector3(1, 1.2f, 0.1f), RHand.transform.position);
        Near(Vector3.one, LHand.transform.localScale);

        var screen = Camera.main.WorldToScreenPoint(RHand.transform.position);
        // The drag goes from 100 to 200 pixels off the right hand, a factor of 2 shown as 2.000 x,
        // which doubles the spread again to -2 and 2.
        Run($"mouse {screen.x + 100} {screen.y}", "press S", $"mouse {screen.x + 200} {screen.y}", "", "");
        Assert.Contains("2.000 x", EngineLoop.LastGui);
        Near(new Vector3(-2, 1.2f, 0.1f), LHand.transform.position);
        Near(new Vector3(2, 1.2f, 0.1f), RHand.transform.position);
    }

    [Fact]
    public void AnotherModeKeyConfirmsAndStartsItTheSameKeyConfirms()
    {
        // Pressing R during a move confirms the move, here 1 along X to x = 0.5, and starts a
        // rotate.
        Run("press BackQuote", "select Person:lHandControl", "press G", "press X", "type 1", "press R");
        Near(new Vector3(0.5f, 1.2f, 0.1f), LHand.transform.position);
        Assert.Contains("<b>Rotate</b>", EngineLoop.LastGui);
        // Pressing R again during the rotate confirms it instead of restarting it.
        Run("press Z", "type 90", "press R");
        Assert.False(Host.Plugin.Ops.IsTransforming);
        Near(new Vector3(0, 0, 90), LHand.transform.rotation.eulerAngles);
        // One undo reverts only the rotation, and the confirmed move stays.
        Run("hold LeftControl", "press Z");
        Near(Vector3.zero, LHand.transform.rotation.eulerAngles);
        Near(new Vector3(0.5f, 1.2f, 0.1f), LHand.transform.position);
    }

    [Fact]
    public void MirrorMovesThePartnerAcrossTheWorldPlaneAndCancelOrUndoPutsItBack()
    {
        Host.Plugin.Ops.CurrentMirrorMode = MirrorMode.Global;
        // The left hand moves by -0.3 to x = -0.8 and the right hand mirrors to 0.8. Pressing R
        // confirms that and starts a 30 degree turn about Y, which the partner takes mirrored as
        // 330.
        Run("press BackQuote", "select Person:lHandControl", "press G", "press X", "type -0.3", "press R", "press Y", "type 30");
        Near(new Vector3(-0.8f, 1.2f, 0.1f), LHand.transform.position);
        Near(new Vector3(0.8f, 1.2f, 0.1f), RHand.transform.position);
        Near(new Vector3(0, 330, 0), RHand.transform.rotation.eulerAngles);
        // Escape cancels only the open rotate, so the partner keeps its mirrored position but
        // loses the turn.
        Run("press Escape");
        Near(new Vector3(0.8f, 1.2f, 0.1f), RHand.transform.position);
        Near(Vector3.zero, RHand.transform.rotation.eulerAngles);
        // Undoing a confirmed mirrored turn also reverts the partner.
        Run("press R", "press Y", "type 30", "press Return", "hold LeftControl", "press Z");
        Near(Vector3.zero, RHand.transform.rotation.eulerAngles);
    }

    [Fact]
    public void LocalMirrorUsesTheAtomsOwnPlaneAndASelectedPartnerIsLeftAlone()
    {
        Host.Plugin.Ops.CurrentMirrorMode = MirrorMode.Local;
        Ctrl("Person").transform.rotation = Quaternion.Euler(0, 90, 0);
        Run("press BackQuote", "select Person:lFootControl", "press G", "press Z", "type 1", "press Return");
        // The Person's local x is the world's -z, so its mirror plane is z = 0 through (0, 1, 0).
        Near(new Vector3(-0.2f, 0, 1), Ctrl("Person:lFootControl").transform.position);
        Near(new Vector3(-0.2f, 0, -1), Ctrl("Person:rFootControl").transform.position);

        // When both partners are selected each moves on its own: 1 up along Y lifts both to 2.2,
        // and neither is mirrored onto the other.
        SelectBothHands();
        Run("press G", "press Y", "type 1", "press Return");
        Near(new Vector3(-0.5f, 2.2f, 0.1f), LHand.transform.position);
        Near(new Vector3(0.5f, 2.2f, 0.1f), RHand.transform.position);
    }

    [Fact]
    public void ZUpSwapsTheYAndZKeys()
    {
        // In Blender coordinates the Y and Z keys swap: Y moves along world z (0.1 to 1.1), Z
        // rotates about world y, and Z scales local y.
        Host.Plugin.UI.UseBlenderCoords = true;
        Run("press BackQuote", "select Person:lHandControl", "press G", "press Y", "type 1", "press Return");
        Near(new Vector3(-0.5f, 1.2f, 1.1f), LHand.transform.position);
        Run("press R", "press Z", "type 90", "press Return");
        Near(new Vector3(0, 90, 0), LHand.transform.rotation.eulerAngles);
        Run("press S", "press Z", "type 2", "press Return");
        Near(new Vector3(1, 2, 1), LHand.transform.localScale);
    }

    [Fact]
    public void CancelPutsBackEveryTargetAndNothingStartsWithoutASelectionOrWithCtrlOrAlt()
    {
        // With nothing selected, G starts nothing.
        Run("press BackQuote", "press G");
        Assert.False(Host.Plugin.Ops.IsTransforming);
        Run("select Person", "hold LeftControl", "press G", "release LeftControl", "hold LeftAlt", "press S", "release LeftAlt");
        Assert.False(Host.Plugin.Ops.IsTransforming);

        var scale = Host.Atom("Person").GetStorableByID("rescaleObject").GetFloatJSONParam("scale");
        // Button 1, the right mouse button, cancels the scale, so the typed 4 never reaches the
        // storable.
        Run("press S", "type 4", "button 1");
        Assert.Equal(1f, scale.val, 3);
        SelectBothHands();
        Run("press R", "press X", "type 45", "press Escape");
        Near(new Vector3(-0.5f, 1.2f, 0.1f), LHand.transform.position);
        Near(Vector3.zero, RHand.transform.rotation.eulerAngles);
        // Cancelled operations leave no history, so Ctrl+Z has nothing to undo and logs nothing.
        Run("hold LeftControl", "press Z");
        Assert.DoesNotContain("Undo", Log.ToString());
    }

    [Fact]
    public void TheSameAxisKeyAgainLocksTheLocalAxis()
    {
        LHand.transform.rotation = Quaternion.Euler(0, 90, 0);
        // Pressing X twice switches the lock to the hand's local x. After the 90 degree yaw that
        // axis points along world -z, so 1 unit takes z from 0.1 to -0.9.
        Run("press BackQuote", "select Person:lHandControl", "press G", "press X", "press X", "type 1");
        Assert.Contains("along X (Local)", EngineLoop.LastGui);
        Near(new Vector3(-0.5f, 1.2f, -0.9f), LHand.transform.position);
        // C clears the lock back to the view plane.
        Run("press C");
        Assert.Contains("along View", EngineLoop.LastGui);
    }

    [Theory]
    [InlineData("1-2", 12f)]
    [InlineData("-1.5", -1.5f)]
    [InlineData("1.2.5", 1.25f)]
    public void TypedNumbersKeepOneLeadingMinusAndOnePoint(string typed, float expected)
    {
        // A minus after the first character and any second point are dropped: 1-2 reads as 12 and
        // 1.2.5 as 1.25, each added to the start x of -0.5.
        Run("press BackQuote", "select Person:lHandControl", "press G", "press X", $"type {typed}");
        Assert.Equal(-0.5f + expected, LHand.transform.position.x, 3);
    }

    [Theory]
    [InlineData(PivotMode.Individual, -0.5f, 0.5f)]
    [InlineData(PivotMode.MedianPoint, 0f, 0f)]
    [InlineData(PivotMode.ActiveElement, 0.5f, 0.5f)]
    public void PivotModesTurnInPlaceAroundTheMedianOrAroundTheActive(PivotMode mode, float lX, float rX)
    {
        Host.Plugin.Ops.CurrentPivotMode = mode;
        SelectBothHands();   // rHand is the active one
        // Both hands turn 90 degrees about Z. Individual turns each hand in place. MedianPoint
        // turns about x = 0, taking the left offset (-0.5, 0, 0) to (0, -0.5, 0), so x becomes 0.
        // ActiveElement turns about the right hand, taking the offset (-1, 0, 0) to (0, -1, 0), so
        // x becomes 0.5.
        Run("press BackQuote", "press R", "press Z", "type 90", "press Return");
        Near(new Vector3(0, 0, 90), LHand.transform.rotation.eulerAngles);
        Assert.Equal(lX, LHand.transform.position.x, 3);
        Assert.Equal(rX, RHand.transform.position.x, 3);
    }
}
