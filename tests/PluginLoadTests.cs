/*
 * Checks that in desktop mode the plug-in builds its operations, outliner and visualizer modules
 * and that unloading removes what it made. In VR mode it must stay disabled, build no modules,
 * ignore its keys and draw no GUI.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class PluginLoadTests : HostTest
{
    [Fact]
    public void DesktopStartCreatesModulesAndUnloadCleansUp()
    {
        Run("");
        Assert.Contains("Blender Suite v3.15.1 Loaded (Desktop Mode).", Log.ToString());
        Assert.NotNull(Host.Plugin.Ops);
        Assert.NotNull(Host.Plugin.UI);
        Assert.NotNull(Host.Plugin.Visualizer);

        // BackQuote turns on Blender mode, which creates the hidden focus field that unloading
        // must then remove.
        Run("press BackQuote");
        Assert.NotNull(GameObject.Find("Blender_WASD_Trap"));
        // Unloading must remove both hidden objects, drop the UI focus and leave no post-render
        // callback behind.
        Host.Unload();
        Assert.Null(GameObject.Find("Blender_WASD_Trap"));
        Assert.Null(GameObject.Find("BlenderOutliner_Trap"));
        Assert.Null(EventSystem.current.currentSelectedGameObject);
        Assert.Null(Camera.onPostRender);
    }
}

public class PluginLoadVrTests : HostTest
{
    public PluginLoadVrTests() : base(vr: true) { }

    [Fact]
    public void VrStartIsDisabledAndIgnoresKeys()
    {
        Run("", "press F1", "press BackQuote");
        Assert.Contains("DISABLED in VR Mode", Log.ToString());
        Assert.DoesNotContain("Blender Mode", Log.ToString());
        Assert.Null(Host.Plugin.Ops);
        Assert.Null(Host.Plugin.UI);
        Assert.Null(Host.Plugin.Visualizer);
        Assert.Equal("", EngineLoop.LastGui);
    }
}
