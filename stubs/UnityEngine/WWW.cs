// Stand-in for the game engine (UnityEngine): WWW loads files and HTTP URLs on a background task;
// AssetBundle reads the stand-in bundle format (a JSON document, or any other file as a TextAsset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using LitJson;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        volatile bool mDone;
        string mError;
        byte[] mBytes;
        AssetBundle mBundle;

        public WWW(string url) : this(url, null) { }

        public WWW(string url, byte[] postData)
        {
            Task.Run(() => Load(url, postData));
        }

        public bool isDone { get { return mDone; } }
        public string error { get { return mDone ? mError : null; } }
        public byte[] bytes { get { return mBytes; } }
        public string text { get { return mBytes == null ? string.Empty : Encoding.UTF8.GetString(mBytes); } }

        public AssetBundle assetBundle
        {
            get
            {
                if (mBundle == null && mBytes != null) mBundle = new AssetBundle(mBytes);
                return mBundle;
            }
        }

        void Load(string url, byte[] postData)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    mBytes = Http(url, postData);
                }
                else
                {
                    string path = url.StartsWith("file://") ? Uri.UnescapeDataString(url.Substring(7)) : url;
                    mBytes = File.ReadAllBytes(path);
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null)
                {
                    mError = (int)response.StatusCode + " " + response.StatusDescription;
                }
                else if (e.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    mError = "Couldn't resolve host name";
                }
                else
                {
                    mError = e.Message;
                }
            }
            catch (Exception e)
            {
                mError = e.Message;
            }
            mDone = true;
        }

        static byte[] Http(string url, byte[] postData)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (postData != null)
            {
                request.Method = "POST";
                request.ContentLength = postData.Length;
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(postData, 0, postData.Length);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream buffer = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Nothing is released here, unlike Unity, which frees the download's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class AssetBundle : Object
    {
        internal AssetBundle(byte[] data)
        {
            string text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("{"))
            {
                mainAsset = Build(JsonMapper.ToObject(text), null);
            }
            else
            {
                TextAsset asset = new TextAsset();
                asset.bytes = data;
                mainAsset = asset;
            }
        }

        public Object mainAsset { get; private set; }

        /// <summary>
        /// With false nothing is released here, unlike Unity, which still frees the bundle's own
        /// data.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects && !ReferenceEquals(mainAsset, null)) mainAsset.DestroyNow();
        }

        static Object Build(JsonData data, Transform parent)
        {
            string type = (string)data["type"];
            if (type != "GameObject")
            {
                Object asset = (Object)Activator.CreateInstance(FindType(type));
                Apply(asset, data);
                return asset;
            }
            GameObject go = new GameObject((string)data["name"], true);
            go.transform.SetParentNow(parent);
            IDictionary keys = data;
            if (keys.Contains("active")) go.mActiveSelf = (bool)data["active"];
            if (keys.Contains("components"))
            {
                foreach (JsonData c in data["components"])
                {
                    Type t = FindType((string)c["type"]);
                    Component component = t == typeof(Transform) ? go.transform : (Component)Activator.CreateInstance(t);
                    if (component != go.transform)
                    {
                        component.mGameObject = go;
                        go.mComponents.Add(component);
                    }
                    Apply(component, c);
                }
            }
            if (keys.Contains("children"))
            {
                foreach (JsonData child in data["children"]) Build(child, go.transform);
            }
            return go;
        }

        static Type FindType(string name)
        {
            Type type = Host.FindType(name) ?? Host.FindType("UnityEngine." + name);
            if (type == null) throw new Exception("AssetBundle: unknown type " + name);
            return type;
        }

        /// <summary>Sets the target's fields or properties from the document's keys.</summary>
        static void Apply(object target, JsonData data)
        {
            foreach (string key in data.Keys)
            {
                if (key == "type" || key == "components" || key == "children" || key == "active") continue;
                Type t = target.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo field = t.GetField(key, flags);
                if (field != null)
                {
                    field.SetValue(target, Convert(data[key], field.FieldType));
                    continue;
                }
                PropertyInfo property = t.GetProperty(key, flags);
                if (property == null) throw new Exception(string.Format("AssetBundle: {0} has no member {1}", t, key));
                property.SetValue(target, Convert(data[key], property.PropertyType), null);
            }
        }

        static object Convert(JsonData value, Type type)
        {
            if (value == null) return null;
            if (type.IsEnum) return Enum.Parse(type, value.ToString());
            if (type == typeof(string)) return value.ToString();
            if (type.IsPrimitive)
            {
                object raw = value.IsBoolean ? (object)(bool)value : value.IsString ? (string)value : value.IsDouble ? (double)value : (object)(long)value;
                return System.Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonData item in value) list.Add(Convert(item, element));
                if (!type.IsArray) return list;
                Array array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            object result = Activator.CreateInstance(type);
            Apply(result, value);
            return result;
        }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
    }
}
