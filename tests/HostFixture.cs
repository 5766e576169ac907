using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets the example's scene with the plug-in loaded and started, and its console output; the engine's
/// statics are shared, so the plug-in is unloaded and the engine reset after each test.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected Host Host;
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected HostTest(bool vr = false)
    {
        Console.SetOut(Log);
        Host = Host.Start(vr);
        Host.Run("");   // the plug-in's Start
    }

    /// <summary>Runs one example line a frame.</summary>
    protected void Run(params string[] lines) { foreach (var line in lines) Host.Run(line); }

    /// <summary>The number of the first control shown as [N text] in the last GUI pass, on a line holding <paramref name="line"/>.</summary>
    protected static int Control(string text, string line = "")
    {
        foreach (var row in EngineLoop.LastGui.Split('\n'))
        {
            var m = Regex.Match(row, @"\[(\d+) " + Regex.Escape(text) + @"\]");
            if (row.Contains(line) && m.Success) return int.Parse(m.Groups[1].Value);
        }
        throw new Xunit.Sdk.XunitException($"no control [{text}] on a line with '{line}' in:\n{EngineLoop.LastGui}");
    }

    /// <summary>Clicks the control shown as [N text] in the last pass with mouse button b, then runs a frame to show the change.</summary>
    protected void Click(string text, string line = "", int button = 0) => Run($"click {Control(text, line)} {button}", "");

    protected FreeControllerV3 Ctrl(string spec) => Host.Ctrl(spec);

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    public void Dispose()
    {
        Host.Unload();
        EngineLoop.Reset();
        Console.SetOut(console);
        // The engine logs a plug-in's exception and goes on; no test may have caused one.
        Assert.DoesNotContain("Exception in ", Log.ToString());
    }
}
