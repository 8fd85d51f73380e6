/*
 * Exercises the client_init gate request by swapping the reply file the test server serves. A
 * route reply must send the next request to the new path, carrying the renamed platform. An error
 * reply must be retried, shown on the retry panel and recover once the real reply is back. An
 * unresolvable host and a closed port must each show their own panel text.
 */
using System.IO;
using System.Text;
using Xunit;

/// <summary>The gate: a redirect, and a failing gate tried twice before the retry panel.</summary>
public class GateTests
{
    [Fact]
    public void RouteSendsClientInitAgainToTheNewGateUnderTheNewName()
    {
        using (TestServer server = new TestServer())
        {
            string reply = Path.Combine(server.Root, "client_init.json");
            // The real reply moves to gate2.json, so only the redirected request gets a normal
            // answer.
            File.Move(reply, Path.Combine(server.Root, "gate2.json"));
            File.WriteAllText(reply, "{\"route\":\"http://127.0.0.1:" + server.Port + "/gate2\",\"name\":\"second\",\"renamePlatform\":\"android_renamed\"}");
            // The whole redirected launch is expected to exit with code 0.
            Assert.Equal(0, Support.RunPlayer(Support.Persistent(server.Port), new StringBuilder()));
            Assert.Contains("POST /gate2", server.Output);
            Assert.Contains("\"qdname\":\"android_renamed\"", server.Output);
        }
    }

    [Fact]
    public void AFailingGateIsTriedTwiceThenTheRetryPanelNamesTheCause()
    {
        using (TestServer server = new TestServer())
        {
            string reply = Path.Combine(server.Root, "client_init.json");
            File.Move(reply, reply + ".away");
            File.WriteAllText(reply, "ERR maintenance");
            Sandbox.Run(Support.Persistent(server.Port), OtherErrorThenRetry, reply);
            // Three posts: the two failed tries and the one made after RetryBtn.
            Assert.Equal(3, Support.Count(server.Output, "POST /client_init"));

            string unresolved = Support.Persistent(server.Port);
            Support.Replace(Path.Combine(unresolved, "setting/logininfo/platform.bytes"), "127.0.0.1:" + server.Port, "nosuchhost.invalid");
            // An unresolvable host ends on panel text 8, while a closed port below ends on text 7.
            Sandbox.Run(unresolved, Sandbox.ShowsPanel, "XExtUpdatePanel_8");

            int closed = Support.ClosedPort();
            Sandbox.Run(Support.Persistent(closed), Sandbox.ShowsPanel, "XExtUpdatePanel_7");
        }
    }

    static void OtherErrorThenRetry()
    {
        Sandbox.AssertPanel("XExtUpdatePanel_2");
        // Sandbox.Data is the reply path passed to Sandbox.Run; the error reply is replaced by the
        // saved one before Retry is clicked.
        File.Delete(Sandbox.Data);
        File.Move(Sandbox.Data + ".away", Sandbox.Data);
        Sandbox.Click("RetryBtn");
        Sandbox.Until(Program.LauncherEnded);
    }
}
