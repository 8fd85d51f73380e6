// Stand-in for the game engine (UnityEngine): the frame loop, coroutines and time. Host is the
// entry that the program hosting the scripts calls; the rest mirrors the engine's members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        internal static List<GameObject> mSceneObjects = new List<GameObject>();
        internal static List<Coroutine> mCoroutines = new List<Coroutine>();
        internal static List<Object> mDestroyQueue = new List<Object>();
        internal static Dictionary<int, Action> mLevels = new Dictionary<int, Action>();
        internal static int mLevelToLoad = -1;
        internal static readonly Stopwatch mClock = Stopwatch.StartNew();

        /// <summary>A type of that full name among the loaded assemblies, or null.</summary>
        internal static Type FindType(string fullName)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>The scene builder that Application.LoadLevel(index) runs.</summary>
        public static void RegisterLevel(int index, Action builder)
        {
            mLevels[index] = builder;
        }

        /// <summary>Runs one frame: Start, FixedUpdate, Update, coroutines, then pending destroys and level loads.</summary>
        public static void Frame()
        {
            float now = (float)mClock.Elapsed.TotalSeconds;
            Time.deltaTime = Time.frameCount == 0 ? 0f : now - Time.time;
            Time.time = now;
            Time.frameCount++;

            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject go in mSceneObjects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.mComponents.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.mAwoken) live.Add(mb);
                }
            }
            // FixedUpdate is sent once a frame here, while Unity calls it on its own fixed
            // timestep, zero or more times a frame.
            foreach (string message in new[] { "Start", "FixedUpdate", "Update" })
            {
                foreach (MonoBehaviour mb in live)
                {
                    if (mb.mDestroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                    if (message == "Start")
                    {
                        if (mb.mStarted) continue;
                        mb.mStarted = true;
                    }
                    mb.SendMessageNow(message);
                }
            }

            foreach (Coroutine co in mCoroutines.ToArray())
            {
                if (co.Ready()) co.Step();
            }
            mCoroutines.RemoveAll(co => co.mDone);

            while (mDestroyQueue.Count > 0)
            {
                Object obj = mDestroyQueue[0];
                mDestroyQueue.RemoveAt(0);
                obj.DestroyNow();
            }

            if (mLevelToLoad >= 0)
            {
                int level = mLevelToLoad;
                mLevelToLoad = -1;
                foreach (GameObject go in mSceneObjects.ToArray())
                {
                    if (go.transform.parent == null && !go.mKeep) go.DestroyNow();
                }
                mLevels[level]();
            }
        }

        /// <summary>Runs frames, about 60 a second, until done() holds (true) or the time runs out (false).</summary>
        public static bool Run(Func<bool> done, double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                long start = watch.ElapsedMilliseconds;
                Frame();
                if (done()) return true;
                int rest = 16 - (int)(watch.ElapsedMilliseconds - start);
                if (rest > 0) Thread.Sleep(rest);
            }
            return false;
        }

        /// <summary>Sends OnApplicationFocus to every active behaviour, as the engine does when the app gains or loses focus.</summary>
        public static void SetApplicationFocus(bool focus)
        {
            foreach (GameObject go in mSceneObjects.ToArray())
            {
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                {
                    if (mb.mAwoken && go.activeInHierarchy) mb.SendMessageNow("OnApplicationFocus", focus);
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float mSeconds;
        public WaitForSeconds(float seconds) { mSeconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator mRoutine;
        internal MonoBehaviour mOwner;
        internal bool mDone;
        object mWait;
        int mFrame;
        float mUntil;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            mRoutine = routine;
            mOwner = owner;
        }

        internal bool Ready()
        {
            if (mDone) return false;
            // Here, only an owner that compares equal to null ends the coroutine. Unity also stops
            // a behaviour's coroutines when its GameObject is deactivated.
            if (mOwner == null)
            {
                mDone = true;
                return false;
            }
            if (mWait is WaitForSeconds) return Time.time >= mUntil;
            if (mWait is WWW) return ((WWW)mWait).isDone;
            if (mWait is Coroutine) return ((Coroutine)mWait).mDone;
            return Time.frameCount > mFrame;
        }

        internal void Step()
        {
            try
            {
                if (!mRoutine.MoveNext())
                {
                    mDone = true;
                    return;
                }
            }
            catch (Exception e)
            {
                mDone = true;
                Debug.LogError(e.ToString());
                return;
            }
            mWait = mRoutine.Current;
            mFrame = Time.frameCount;
            if (mWait is WaitForSeconds) mUntil = Time.time + ((WaitForSeconds)mWait).mSeconds;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)Host.mClock.Elapsed.TotalSeconds; } }
    }
}
