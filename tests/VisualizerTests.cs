/*
 * Checks the line gizmos drawn for selected controllers and during a locked rotate, reading the
 * lines the last render pass recorded.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class VisualizerTests : HostTest
{
    /// <summary>
    /// Copies the recorded lines into an array, so each read reflects the latest pass.
    /// </summary>
    private static GL.Line[] Lines => EngineLoop.LastLines.ToArray();

    [Fact]
    public void SelectedControllersGetAxesTheActiveOneLongerAndOpaque()
    {
        var l = Ctrl("Person:lHandControl"); var r = Ctrl("Person:rHandControl");
        Run("select Person:lHandControl", "hold LeftControl", "select Person:rHandControl");
        // There are three axis lines per selected controller: the left hand at indices 0 to 2 and
        // the active right hand at 3 to 5, ordered red x, green y, blue z.
        Assert.Equal(6, Lines.Length);
        var lines = Lines;
        // Non-active axes are 0.15 long at alpha 0.4, and the active controller's axes are 0.25
        // long and opaque.
        foreach (var (from, axis, length, alpha) in new[] { (l, 0, 0.15f, 0.4f), (r, 3, 0.25f, 1f) })
        {
            Assert.All(lines.Skip(axis).Take(3), line => Assert.Equal(from.transform.position, line.from));
            Near(from.transform.position + Vector3.right * length, lines[axis].to);
            Near(from.transform.position + Vector3.forward * length, lines[axis + 2].to);
            Assert.Equal(new Color(1f, 0.15f, 0.15f, alpha), lines[axis].color);
            Assert.Equal(new Color(0.15f, 1f, 0.15f, alpha), lines[axis + 1].color);
            Assert.Equal(new Color(0.15f, 0.5f, 1f, alpha), lines[axis + 2].color);
        }

        // With Blender coordinates the y and z colours swap, so the active hand's index 4 turns
        // blue and index 5 green.
        Host.Plugin.UI.UseBlenderCoords = true;
        Run("");
        Assert.Equal(new Color(0.15f, 0.5f, 1f, 1f), Lines[4].color);
        Assert.Equal(new Color(0.15f, 1f, 0.15f, 1f), Lines[5].color);

        new GameObject("Other").AddComponent<Camera>();
        // An inactive controller gets no axes. With the left hand still inactive, the test expects
        // six lines again once a camera named MonitorCamera exists.
        l.gameObject.SetActive(false);
        Run("");
        Assert.Equal(3, Lines.Length);
        new GameObject("MonitorCamera").AddComponent<Camera>();
        Run("");
        Assert.Equal(6, Lines.Length);
    }

    [Fact]
    public void RotateWithALockDrawsTheAxisTheMouseLineAndACircleAroundTheAxis()
    {
        var pivot = Ctrl("Person:lHandControl").transform.position;
        Run("press BackQuote", "select Person:lHandControl", "mouse 100 100", "press R", "press X");
        var lines = Lines;
        // The lines are three axes, one along the locked X axis, one from the pivot to the cursor,
        // and a 64-segment circle.
        Assert.Equal(3 + 1 + 1 + 64, lines.Length);
        // The lock line reaches 1000 units each way from the pivot.
        Near(pivot - Vector3.right * 1000f, lines[3].from, 0.01f);
        Near(pivot + Vector3.right * 1000f, lines[3].to, 0.01f);
        Assert.Equal(new Color(1f, 0.15f, 0.15f, 1f), lines[3].color);
        Assert.Equal(pivot, lines[4].from);
        var cam = Camera.main;
        Near(cam.ScreenToWorldPoint(new Vector3(100, 100, Vector3.Dot(pivot - cam.transform.position, cam.transform.forward))), lines[4].to);
        Assert.Equal(new Color(1f, 1f, 1f, 0.3f), lines[4].color);
        // The circle has radius 0.3 in the plane x = pivot.x, and its last segment ends where the
        // first begins.
        Assert.All(lines.Skip(5), line =>
        {
            Assert.Equal(0.3f, Vector3.Distance(pivot, line.from), 3);
            Assert.Equal(pivot.x, line.from.x, 3);
        });
        Near(lines[5].from, lines[68].to);

        // Without a lock the axis line is dropped and the circle lies in the view plane.
        Run("press C");
        var forward = Camera.main.transform.forward;
        Assert.Equal(3 + 1 + 64, Lines.Length);
        Assert.All(Lines.Skip(4), line => Assert.Equal(0f, Vector3.Dot(line.from - pivot, forward), 3));
        // A locked move draws only the axes and the lock line.
        Run("press Escape", "press G", "press X");
        Assert.Equal(3 + 1, Lines.Length);
    }
}
