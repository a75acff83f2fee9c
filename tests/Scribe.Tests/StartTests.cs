/*
 * Resets the host and sets a 1280 x 720 window, then checks that the command-line handler parses
 * no parameters, takes that size as its defaults, and is still the same object after the
 * Walkthrough scene loads.
 */
using UnityEngine;
using Xunit;

// The program's start: the splash scene's command-line handling.
[Collection("Host")]
public class StartTests
{
    [Fact]
    public void CommandLineHandlerIsOneSurvivingObjectWithScreenDefaults()
    {
        Host.Reset();
        // The defaults asserted below must match this resolution, so it is set before parsing.
        Screen.SetResolution(1280, 720, false);
        CommandLineHandler handler = CommandLineHandler.instance;
        handler.ParseArguments();
        Assert.Same(handler, CommandLineHandler.instance);
        Assert.False(handler.hasCommanLineParameter);
        Assert.Equal(1280, handler.defaultWidth);
        Assert.Equal(720, handler.defaultHeight);
        Host.RegisterScene("Walkthrough", () => { });
        UnityEngine.SceneManagement.SceneManager.LoadScene("Walkthrough");
        // The object found after the scene load is the instance held before it.
        Assert.Same(handler, Object.FindObjectOfType<CommandLineHandler>());
    }
}
