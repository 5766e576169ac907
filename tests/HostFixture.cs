using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets the example's scene with the plug-in loaded, and its console output; the engine's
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
    }

    /// <summary>Runs one example line a frame.</summary>
    protected void Run(params string[] lines) { foreach (var line in lines) Host.Run(line); }

    protected FreeControllerV3 Ctrl(string spec) => Host.Ctrl(spec);

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    public void Dispose()
    {
        Host.Unload();
        EngineLoop.Reset();
        Console.SetOut(console);
    }
}
