/*
 * Checks the minimap shown in a level. One step opens the map, sets the map camera to MinimapZoom
 * and draws the camera's target texture once: MinimapMargin in from the right edge, twice the
 * margin down from the top, with MinimapOpacity as alpha. Pressing M closes the map the minimap
 * opened, sets the camera back to 10 and stops drawing, and pressing M again reopens it.
 */
using HostEssentials;
using UnityEngine;
using Xunit;

public class MinimapTests : PluginTest
{
    [Fact]
    public void MinimapDrawsTheMapCameraInItsCornerAndTheKeyHidesIt()
    {
        RunInLevel();
        new GameObject("Director").AddComponent<GameDirector>();
        var map = new GameObject("Map").AddComponent<Map>();
        var camera = new GameObject("Dirt Finder Map Camera").AddComponent<Camera>();
        camera.targetTexture = new RenderTexture();
        int width = Settings.MinimapWidth.Value, height = Settings.MinimapHeight.Value, margin = Settings.MinimapMargin.Value;

        GUI.drawn.Clear();
        Engine.Step();
        Assert.True(map.Active);
        Assert.Equal(Settings.MinimapZoom.Value, camera.orthographicSize);
        var (rect, texture, color) = Assert.Single(GUI.drawn);
        // For a width w and margin m, the rectangle starts at x = Screen.width - w - m and y = 2m,
        // and is w by h.
        Assert.Equal(new Rect(Screen.width - width - margin, margin * 2f, width, height), rect);
        Assert.Same(camera.targetTexture, texture);
        Assert.Equal(Settings.MinimapOpacity.Value, color.a);

        GUI.drawn.Clear();
        Input.Press(KeyCode.M);
        Engine.Step();
        Assert.False(map.Active); // the map it opened, it closes
        // 10 is the size the camera is given back once the minimap lets go of it.
        Assert.Equal(10f, camera.orthographicSize);
        Assert.Empty(GUI.drawn);

        Input.Press(KeyCode.M);
        Engine.Step();
        Assert.True(map.Active);
    }
}
