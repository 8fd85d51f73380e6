// Stand-ins for LuaInterface's object translator and the Adjust SDK: called members only.
using System.Reflection;
using UnityEngine;

namespace LuaInterfaceU
{
    public class ObjectTranslator
    {
        public static Assembly UserDynamicAssembly;

        public static void SetUserDynamicAssembly(Assembly assembly)
        {
            UserDynamicAssembly = assembly;
        }
    }
}

namespace com.adjust.sdk
{
    /// <summary>An ad service is not rebuilt: no advertising id is ever known here.</summary>
    public class Adjust
    {
        public static string getAdid()
        {
            return null;
        }
    }
}
