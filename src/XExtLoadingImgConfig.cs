/*
 * Lazily created singleton that reads the loading-screen image paths from a table file once and
 * hands them out at random.
 */
using LitJson;
using System;
using System.Text;
using UnityEngine;
using Analyze90;

internal class XExtLoadingImgConfig
{
	private static XExtLoadingImgConfig _instance;
	private string[] _loadingImgPathArr;
	private string _lastRandomPath;

    public XExtLoadingImgConfig()
	{
		LoadConfig();
	}	

	public static XExtLoadingImgConfig Inst
	{
		get
		{
			if(_instance == null)
			{
				_instance = new XExtLoadingImgConfig();	
			}
			
			return _instance;	
		}
	}

	private void LoadConfig()
	{
		XExtTabFile tabFile = new XExtTabFile("setting/loading/loading_img.bytes");
        // Rows 3 to GetHeight() inclusive hold paths, so a height of H gives H-2 entries at
        // indices 0 to H-3; fewer than two entries fails the assert.
        _loadingImgPathArr = new string[tabFile.GetHeight() - 2];
		for(int i = 3; i <= tabFile.GetHeight(); i++)
		{
			string imgPath = tabFile.GetString(i, "path");
            _loadingImgPathArr[i - 3] = imgPath;	
		}
        XExtLoading.Assert(_loadingImgPathArr.Length > 1,"至少要配两张图");
	}

	public string GetRandomImgPath()
	{
        int loop = 0;
        int randomIdx = 0;
        // Redraws up to 10 times to avoid repeating the previous path; after 10 matches the repeat
        // is accepted.
        do 
        {
            ++loop;
            randomIdx = UnityEngine.Random.Range(0, _loadingImgPathArr.Length);
        }
        while (_loadingImgPathArr[randomIdx] == _lastRandomPath && loop < 10);
        _lastRandomPath = _loadingImgPathArr[randomIdx];

        return _loadingImgPathArr[randomIdx];
	}
}
