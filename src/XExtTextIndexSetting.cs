/*
 * Lazily loads two text tables the first time Inst is read, then serves formatted strings from
 * them. Rows of the text index table become XExtTextIndex entries keyed by their Index string.
 * Rows of the UI table are copied into the static UILabel.id2StrDic. OnUnInit empties both stores
 * and drops the instance, so the next read of Inst loads everything again.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Analyze90;

//====================================
//高亮描述：表格对应数据结构
//====================================
public class XExtTextIndexSetting
{
	private readonly string LANGUAGE_INDEX_TABEL = "setting/text_index_setting.bytes";
    private readonly string UI_LANGUAGE_INDEX_TABEL = "setting/ui_text_index_setting.bytes";
    private static XExtTextIndexSetting mInstance = null;
	private Dictionary<string, XExtTextIndex> mTextIndexDic = new Dictionary<string, XExtTextIndex>();
	
	private XExtTextIndexSetting() { }
	
	/// <summary>
	/// The first read builds the instance and runs Load; later reads return that same object until
	/// OnUnInit sets it back to null.
	/// </summary>
	public static XExtTextIndexSetting Inst
	{
		get
		{
			if (mInstance == null)
			{
				mInstance = new XExtTextIndexSetting();
				mInstance.OnInit();
			}

			return mInstance;
		}
	}

	public void OnInit()
	{
		Load();
	}

	public void Activate()
	{

	}

	public void OnUnInit()
	{
		if (mTextIndexDic != null)
		{
                mTextIndexDic.Clear();
		}
		mInstance = null;
        if (UILabel.id2StrDic != null)
        {
            UILabel.id2StrDic.Clear();
        }
	}

	private void Load()
	{
		XExtTabFile languageFile = new XExtTabFile(LANGUAGE_INDEX_TABEL);
		// Rows are read from 3 up to GetHeight inclusive, so rows below 3 never become entries.
		for (int i = 3; i <= languageFile.GetHeight(); ++i)
		{
			XExtTextIndex item = new XExtTextIndex();
			item.index = languageFile.GetString(i, "Index");
			item.content = languageFile.GetString(i, "Content");
			item.skin = languageFile.GetInteger(i, "Skin");
			item.offset = languageFile.GetInteger(i, "Offset");
            item.cd = languageFile.GetFloat(i, "CD");
            // CD is clamped to 0..10: for example -2 becomes 0, 15 becomes 10 and 3.5 is kept.
            if (item.cd < 0)
            {
                item.cd = 0;
            }
            if(item.cd > 10)
            {
                item.cd = 10;
            }
            // Add throws on a repeated Index, so each Index in the table must be unique.
            mTextIndexDic.Add(item.index, item);
        }

        XExtTabFile uiLanguageFile = new XExtTabFile(UI_LANGUAGE_INDEX_TABEL);
        for (int i = 3; i <= uiLanguageFile.GetHeight(); ++i)
        {
            string key = uiLanguageFile.GetString(i, "Key");
            string content = uiLanguageFile.GetString(i, "Content");
            // When a key repeats, the first row keeps its content and later rows are ignored.
            if (UILabel.id2StrDic.ContainsKey(key) == false)
            {
                UILabel.id2StrDic.Add(key, content);
            }
        }

	}

    public string GetTextContent(int index, params object[] args)
	{
		XExtTextIndex item;
		// The int is turned into its decimal string, so 12 finds the entry whose Index is "12".
		mTextIndexDic.TryGetValue(index.ToString(), out item);

		if (item == null) return string.Empty;

		//格式：content   ，  args = { arg1,arg2,arg3…}
		//括号语法是用来解析格式说明符的  {}里面要么是索引  要么是命令字
        string content = string.Format(item.content, args);
	    // Turns the two-character sequence backslash-n stored in the table into a real line break.
	    content = content.Replace("\\n", "\n");
		return content;
	}

    public string GetTextContentByStringKey(string key, params object[] args)
    {
        XExtTextIndex item;
        mTextIndexDic.TryGetValue(key, out item);

        if (item == null) return string.Empty;

        string content;
        // Unlike GetTextContent, formatting is skipped when no args are given, so content holding
        // literal braces comes back unchanged.
        if (args != null && args.Length > 0)
        {
            content = string.Format(item.content, args);
        }
        else
        {
            content = item.content;
        }
        content = content.Replace("\\n", "\n");
        return content;
    }
}
