using UnityEngine.UI;
using Xunit;

// The start with the server stand-in running (README: the server, then the app pointed at it by SCRIBE_SERVER_URL).
[Collection("Host")]
public class ServerStartTests
{
    // The first run's connection check finds the server and goes on to the login, not to "No Internet Connection".
    [Fact]
    public void FirstRunFindsTheServerAndGoesOnToTheLogin()
    {
        // The using stops the server and restores SCRIBE_SERVER_URL even when an assertion throws.
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                // The server's log is the message, so a failure shows which requests came in.
                Assert.True(BackgroundRoutines.instance.isConnectedOnline, server.Log);
                Assert.Contains("GET /API -> 200", server.Log);
                Assert.False(BackgroundRoutines.instance.isFirstLoad);     // the login went on: HasUseTheApp
                Assert.DoesNotContain(PopupUtility.instance.GetComponentsInChildren<Text>(true), t => t.text == "No Internet Connection");
            });
    }
}
