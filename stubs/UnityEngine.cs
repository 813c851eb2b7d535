// Stand-in for the Unity engine: objects, components on GameObjects in a Transform hierarchy, an asset
// bundle and the game's assets under Addressables keys. It has no frames and renders nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Runs an engine message such as Awake or Start, where the object's class has one.
        internal static void RunMessage(object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // The engine runs Start before the first frame; the stand-in has no frames, so it runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            RunMessage(component, "Awake");
            RunMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // The stand-in has no inactive objects, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            RunMessage(instance, "Awake");
            return instance;
        }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Sprite : Object { }

    // The bundle is a placeholder for the missing art: a text file naming its assets, one a line.
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> loadedBundles = new List<AssetBundle>();
        private readonly string[] assetNames;
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        private AssetBundle(string[] assetNames) => this.assetNames = assetNames;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle(new StreamReader(stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            loadedBundles.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loadedBundles;

        public string[] GetAllAssetNames() => assetNames.ToArray();

        // Null for a name the bundle lacks; else the same object each time the name is loaded.
        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assetNames.Contains(name))
                return null;
            if (!assets.TryGetValue(name, out var asset))
                assets[name] = asset = new T { name = name };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Filled by the host side: the game's assets under their keys.
        public static readonly Dictionary<object, Object> GameAssets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new AsyncOperationHandle<T>(GameAssets.TryGetValue(key, out var asset) && asset is T result ? result : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // The stand-in loads at once, so the operation is always complete.
    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
