using Xunit;

public class TextTests
{
    [Fact]
    public void ShippedTextTableFillsArgumentsAndBreaksLines()
    {
        using (TestServer server = new TestServer())
        {
            Sandbox.Run(Support.Persistent(server.Port), ReadTextTable);
        }
    }

    static void ReadTextTable()
    {
        Sandbox.Until(() => XLauncher.Inst.mExtTextIndexSetting != null);
        Assert.Equal("Not enough free space:\n1.00MB needed, 0.50MB available",
            XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_10", "1.00MB", "0.50MB"));
    }
}
