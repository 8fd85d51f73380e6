// Stand-in for the game's own assembly, which the launcher loads from its bundle and starts.
// It only keeps and logs what the launcher hands it.
using System.Reflection;
using UnityEngine;

public class XMain : MonoBehaviour
{
    static bool sStarted;

    void Start()
    {
        sStarted = true;
        Debug.Log("XMain started");
    }

    public static bool CheckStartGameSucceed()
    {
        return sStarted;
    }
}

public class XLostPlanet
{
    public static string ClientInitResult;

    public static void SetClientInitResult(string result)
    {
        ClientInitResult = result;
        Debug.Log("XLostPlanet.SetClientInitResult: " + result);
    }
}

public class XMethodHelper
{
    public static Assembly UserDynamicAssembly;

    public static void SetUserDynamicAssembly(Assembly assembly)
    {
        UserDynamicAssembly = assembly;
        Debug.Log("XMethodHelper.SetUserDynamicAssembly: " + assembly.GetName().Name);
    }
}
