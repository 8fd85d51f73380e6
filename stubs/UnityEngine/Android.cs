// Stand-in for the game engine (UnityEngine): the bridge to the device's Java side. A Java class is
// served by the loaded C# class of the same full name; a class that is not there throws, as JNI does.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject : IDisposable
    {
        protected Type mType;
        protected object mObject;

        protected AndroidJavaObject() { }

        internal AndroidJavaObject(object obj)
        {
            mObject = obj;
            mType = obj.GetType();
        }

        protected static Type FindClass(string className)
        {
            Type type = Host.FindType(className);
            if (type != null) return type;
            throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
        }

        object Invoke(object target, string methodName, object[] args)
        {
            foreach (MethodInfo method in mType.GetMethods())
            {
                // This takes the first public method with this name, argument count and
                // static-ness. Unity instead finds the Java method by a signature built from the
                // argument types.
                if (method.Name == methodName && method.GetParameters().Length == args.Length && method.IsStatic == (target == null))
                {
                    try
                    {
                        return method.Invoke(target, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw new AndroidJavaException(e.InnerException.Message);
                    }
                }
            }
            throw new AndroidJavaException("java.lang.NoSuchMethodError: " + mType.FullName + "." + methodName);
        }

        static T As<T>(object value)
        {
            if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)(value == null ? null : new AndroidJavaObject(value));
            return (T)value;
        }

        public void Call(string methodName, params object[] args) { Invoke(mObject, methodName, args); }
        public T Call<T>(string methodName, params object[] args) { return As<T>(Invoke(mObject, methodName, args)); }
        public void CallStatic(string methodName, params object[] args) { Invoke(null, methodName, args); }
        public T CallStatic<T>(string methodName, params object[] args) { return As<T>(Invoke(null, methodName, args)); }

        public T GetStatic<T>(string fieldName)
        {
            FieldInfo field = mType.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if (field == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: " + fieldName);
            return As<T>(field.GetValue(null));
        }

        /// <summary>
        /// This releases nothing; Unity's Dispose frees the Java reference.
        /// </summary>
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
            mType = FindClass(className);
        }
    }
}
