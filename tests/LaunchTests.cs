using System.IO;
using System.Text;
using Xunit;

public class LaunchTests
{
    [Fact]
    public void FirstStartUpdatesFromOneToTwoAndTheNextIsUpToDate()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            StringBuilder first = new StringBuilder();
            Assert.Equal(0, Support.RunPlayer(persistent, first));
            string output = first.ToString();
            Assert.Contains("Finish BreakpointDownload: http://127.0.0.1:" + server.Port + "/update/Android_1_2.zip", output);
            Assert.Contains("extract: update.pack", output);
            Assert.Contains("XLostPlanet.SetClientInitResult: {\"resourceUpdate\"", output);
            Assert.Contains("XMain started", output);
            Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(persistent, "update/bundle_version.txt")));
            Assert.StartsWith("amount:1,", File.ReadAllText(Path.Combine(persistent, "update/local.info")));
            Assert.False(File.Exists(Path.Combine(persistent, "update.pack")));

            StringBuilder second = new StringBuilder();
            Assert.Equal(0, Support.RunPlayer(persistent, second));
            Assert.DoesNotContain("BreakpointDownload", second.ToString());
            Assert.Contains("XMain started", second.ToString());

            string reports = server.Output;
            Assert.Contains("\"at\":\"Launch\",\"msg\":\"ver=1|", reports);
            Assert.Contains("\"at\":\"check_version\",\"msg\":\"version=1\"", reports);
            Assert.Contains("\"at\":\"check_version_succeed\",\"msg\":\"version=1|ser_version=2|reason=unpack_ok\"", reports);
            Assert.Contains("\"at\":\"check_version_succeed\",\"msg\":\"version=2|ser_version=2|reason=skip\"", reports);
        }
    }
}
