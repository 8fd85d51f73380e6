/*
 * Checks the launcher's text tables inside a sandboxed launcher run against a live test server.
 * Each test builds a persistent folder and hands a scenario to Sandbox.Run; the scenario steps
 * frames until the launcher has loaded its text setting, then asserts lookups.
 */
using System.IO;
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
        // Lookups are only valid once the launcher has created its text setting, so frames run
        // until that field is set.
        Sandbox.Until(() => XLauncher.Inst.mExtTextIndexSetting != null);
        Assert.Equal("Not enough free space:\n1.00MB needed, 0.50MB available",
            XExtTextIndexSetting.Inst.GetTextContentByStringKey("XExtUpdatePanel_10", "1.00MB", "0.50MB"));
    }

    [Fact]
    public void TextsByNumberOrKeyAndUITextsWithTheFirstOfARepeatedKey()
    {
        using (TestServer server = new TestServer())
        {
            string persistent = Support.Persistent(server.Port);
            // A header row, then tab-separated key and content rows; UI_OK appears twice so the
            // test can show that the first value, OK, is the one kept.
            File.WriteAllText(Path.Combine(persistent, "setting/ui_text_index_setting.bytes"), "Key\tContent\nkey\ttext\nUI_OK\tOK\nUI_OK\tConfirm\nUI_Retry\tRetry");
            Sandbox.Run(persistent, ReadTexts);
        }
    }

    static void ReadTexts()
    {
        Sandbox.Until(() => XLauncher.Inst.mExtTextIndexSetting != null);
        XExtTextIndexSetting texts = XExtTextIndexSetting.Inst;
        Assert.Equal("Loading game...", texts.GetTextContent(1001, "game"));
        // Number 1002 and, below, the unknown key XExtUpdatePanel_404 both come back as an empty
        // string rather than throwing.
        Assert.Equal(string.Empty, texts.GetTextContent(1002));
        // Called with no arguments, the template keeps its {0} placeholder unfilled.
        Assert.Equal("An update of {0} is ready. Download it over the mobile network?", texts.GetTextContentByStringKey("XExtUpdatePanel_1"));
        Assert.Equal(string.Empty, texts.GetTextContentByStringKey("XExtUpdatePanel_404"));
        Assert.Equal("OK", UILabel.id2StrDic["UI_OK"]);
        Assert.Equal("Retry", UILabel.id2StrDic["UI_Retry"]);
    }
}
