// Stand-in for the game's own classes that the plugin uses (namespace RoR2): the language table, the
// body catalog and the skin definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        // The game's string files for this language, as the host side hands them in.
        private readonly Dictionary<string, string> stringFiles;
        private Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public Language(Dictionary<string, string> stringFiles) => this.stringFiles = stringFiles;

        // Reloads the table from the string files, so strings set before are gone. Not inlined, so
        // that a hook on it reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => stringsByToken = new Dictionary<string, string>(stringFiles);

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out var localized) ? localized : token;
    }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available)
                return;
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        // Called by the host side with the game's bodies; each body's skins are its model's.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform.gameObject
                .GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        internal Renderer[] preparedRenderers;

        public struct GameObjectActivation { }

        public struct MeshReplacement { }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // Prepares the skin from its renderer infos, so it fails while they are unassigned.
        private void Awake() => preparedRenderers = rendererInfos.Select(info => info.renderer).ToArray();
    }
}
