// Stand-in for the Unity engine: only the members that the plugin and the example host call.
// Nothing is rendered; objects live in one list so that FindObjectsOfTypeAll can find them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        public string name { get; set; }
        public Object() { All.Add(this); }
    }

    public class Behaviour : Object
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set { bool was = isEnabled; isEnabled = value; if (value && !was) OnEnable(); }
        }
        protected virtual void OnEnable() { }

        /// <summary>Calls the named method of this object, public or not, as the engine's messages do.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All.OfType<T>().ToArray(); }
    }

    public static class Time
    {
        /// <summary>Set by whoever drives the frames.</summary>
        public static float unscaledDeltaTime { get; set; }
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font(fontnames[0]); }
    }

    public struct Vector2 { public float x; }
    public struct Rect { public float width; }
    public class RectTransform { public Rect rect; }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void LoadScene(string sceneName) { sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single); }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
