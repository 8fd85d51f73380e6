/*
 * Parses the comma-separated key:value text that describes an update package, and holds small
 * state objects that coroutines poll. Parsing keeps only pairs with exactly one colon. The
 * constructor then requires amount, size, mark, from, to and packsize, so a missing key throws,
 * which the info loader catches as invalid data.
 */
using UnityEngine;
using System;
using System.Net.Security;
using System.Collections.Generic;


public class XUpdateResInfoState
{
    public bool isDone = false;
	public XUpdateResInfo result = null;
}

public class XUpdateDownloadState
{
    public bool isDone = false;
}

public class XUpdateResInfo
{
	public XUpdateResInfo(string content)
	{
		Dictionary<string, string> dict = ParseUpdateInfo(content);

        RawContent = content;
		Amount = Convert.ToInt32(dict["amount"]);
		Size = Convert.ToInt64(dict["size"]);
		UUID = dict["mark"];
		From = Convert.ToInt32(dict["from"]);
		To = Convert.ToInt32(dict["to"]);
        PackSize = Convert.ToInt32(dict["packsize"]);
	}
    
    private static Dictionary<string, string> ParseUpdateInfo(string text)
    {
    	Dictionary<string, string> ret = new Dictionary<string, string>();
    	
    	// "v:1,amount:1,size:10" gives three entries; a repeated key makes Add throw.
    	string[] pairs = text.Split( new char[]{','} );
    	foreach( var pair in pairs )
    	{
    		string[] keyValue = pair.Split( new char[]{':'} );
			if (keyValue.Length == 2)
            { 
                ret.Add( keyValue[0], keyValue[1] );
			}
    	}
    	
    	return ret;
    }

	public int Amount { get; private set; }
	public long Size { get; private set; }
	public string UUID { get; private set; }

	public int From { get; private set; }
    public int To { get; private set; }
    public long PackSize { get; private set; }
    
    public string RawContent { get; private set; }
}

public class XVersionUnavailable : Exception
{
	public XVersionUnavailable(string message) : base(message)
	{
	}
}
