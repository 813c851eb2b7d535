/*
 * Adds a skin named "Hellfire Captain" to the game's CaptainBody, using an asset bundle embedded
 * in the assembly. Start loads the bundle into a shared static field and puts the game's
 * HGStandard shader on the bundle's materials. It also hooks Language.LoadStrings to register the
 * skin's display name, and defers building the skin until the body catalog is available.
 * BodyCatalogInit then blocks SkinDef.Awake with a temporary hook while
 * AddCaptainBodyHellfireCaptainSkin builds the SkinDef, appends it to the model's skin controller
 * and copies the grown array into BodyCatalog.skins.
 */
using BepInEx;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;

namespace HellfireCaptain
{
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class HellfireCaptainPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID, passed through the attribute above.
        /// </summary>
        public const string MODUID = "com.gallaria.HellfireCaptain";
        public const string MODNAME = "HellfireCaptain";
        public const string MODVERSION = "1.2.2";

        /// <summary>
        /// Assigned in Start; stays null until then.
        /// </summary>
        internal static HellfireCaptainPlugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource InstanceLogger
        {
            // The null-conditional makes this null, not a throw, before Start has assigned
            // Instance.
            get => Instance?.Logger;
        }
        /// <summary>
        /// Collects every bundle material whose shader was swapped; the shown code only ever adds
        /// to it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Read by both the shader swap and the skin builder, so Start loads it before scheduling
        /// or calling either.
        /// </summary>
        private static AssetBundle assetBundle;

        private void Start()
        {
            Instance = this;

            // The using block disposes the resource stream once LoadFromStream has returned.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("HellfireCaptain.gallariahellfirecaptain"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Building the skin needs the CaptainBody prefab from the body catalog, so it is
            // deferred to this callback instead of running in Start.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // The handler's first parameter receives the original LoadStrings, so it can run the
            // game's loading before adding its own token.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            //While this is a fairly detailed way of replacing the shaders, if you are
            //making a mod that replaces more assets you will need to seperate them out
            //into their own chunks of code.

            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/Captain/matCaptain.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainChestArmor/matCaptainChestArmor.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainCoat/matCaptainCoat.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainGunArm/matCaptainGunArm.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainHat/matCaptainHat.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainHead/matCaptainHead.mat",
                "Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainUndercoat/matCaptainUndercoat.mat"
                );
        }

        //Loads the game's shader through Addressables and assigns it to the bundled materials.
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, and that single shader is then
            // shared by every listed material.
            var normalShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                // Paths are full asset names inside the bundle; the same paths are loaded again
                // for the skin's renderer infos.
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = normalShader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // Running orig first lets the game load its strings, so the token set afterwards is
            // not overwritten by that load.
            orig.Invoke(self);

            self.SetStringByToken("GALLARIA_SKIN_HELLFIRE_CAPTAIN_NAME", "Hellfire Captain");
        }

        /// <summary>
        /// Used as the body of the SkinDef.Awake hook; because orig is never invoked, Awake's own
        /// code is skipped for every SkinDef while the hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }

        //Adds the hellfire captain skin variant to CaptainBody while SkinDef.Awake is suppressed by a hook.
        private static void BodyCatalogInit()
        {
            // Awake is a non-public instance method, so both binding flags are needed to find it.
            var awakeMethodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(awakeMethodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddCaptainBodyHellfireCaptainSkin();

            // After removal, SkinDefs created later run Awake normally again; only the skin built
            // above was created under the suppressed Awake.
            HookEndpointManager.Remove(awakeMethodInfo, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        private static void AddCaptainBodyHellfireCaptainSkin()
        {
            var bodyName = "CaptainBody";
            var skinName = "Hellfire Captain";

            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                // This model root becomes the skin's rootObject, and its children are searched for
                // the skin controller and the renderers.
                var modelObject = modelLocator.modelTransform.gameObject;

                var skinController = modelObject.GetComponent<ModelSkinController>();
                // Passing true includes inactive renderers, so a part that is disabled by default
                // can still be matched by name below.
                var renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                // CreateInstance runs here while the Awake hook is active, so the empty Nothing
                // handler replaces Awake for this instance.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each label, such as "Icon", becomes the wrapping exception's Message, which the
                // catch below logs as the field causing the issue.
                TryCatchThrow("Icon",
                    () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\HellfireCaptain\\Icons\\Hellfire CaptainIcon.png"));

                skin.name = skinName;

                skin.nameToken = "GALLARIA_SKIN_HELLFIRE_CAPTAIN_NAME";

                skin.rootObject = modelObject;

                // The controller's first existing skin is listed as this skin's base skin.
                TryCatchThrow("Base Skins",
                    () => skin.baseSkins = new[] { skinController.skins[0] });

                TryCatchThrow("Unlockable Name",
                    () => skin.unlockableDef = null);

                // Empty arrays are assigned here and below, so code that iterates these fields
                // finds zero entries rather than null.
                TryCatchThrow("Game Object Activations",
                    () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                // Each entry pairs a bundle material with the model renderer of the matching name.
                // If no renderer is named "CaptainHat", for example, First throws
                // InvalidOperationException; TryCatchThrow wraps it under "Renderer Infos", and
                // the outer catch logs that label along with the original error.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/Captain/matCaptain.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "Captain")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainChestArmor/matCaptainChestArmor.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainChestArmor")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainCoat/matCaptainCoat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainCoat")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainGunArm/matCaptainGunArm.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainGunArm")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainHat/matCaptainHat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainHat")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainHead/matCaptainHead.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainHead")
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/PrestigiousSkinpack/Hellfire Captain/CaptainUndercoat/matCaptainUndercoat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers.First(r => r.name == "CaptainUndercoat")
                    }

                });

                TryCatchThrow("Mesh Replacements",
                    () => skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>());

                TryCatchThrow("Minion Skin Replacements",
                    () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                TryCatchThrow("Projectile Ghost Replacements",
                    () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize allocates a new array one slot longer, so a controller with 3 skins
                // gets a 4-element array, and the new skin goes into index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Because Resize replaced the controller's array reference, the catalog entry at
                // this body's index is pointed at the new array so both hold the same list of
                // skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                // Any failure abandons the whole skin, and Start has already finished by the time
                // this runs.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                // For failures raised through TryCatchThrow, Message is the field label rather
                // than the underlying error text.
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                // The wrapped original exception, with its own message and stack, is logged here.
                InstanceLogger.LogError(e.InnerException);
            }
        }

        //My method for throwing exceptions with field info for the log
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action does nothing and returns without throwing.
                action?.Invoke();
            }
            catch (Exception e)
            {
                // Wraps the failure with the label as Message and the original exception as
                // InnerException, which the caller's catch unpacks when logging.
                throw new Exception(message, e);
            }
        }
    }
}
