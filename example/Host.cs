// The host's part, as the loader and the game do it: loads the plugin, gives the game its shader, a
// language and a CaptainBody, and prints what the game then has.
using System;
using System.Collections.Generic;
using System.Linq;
using HellfireCaptain;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

public static class Host
{
    public const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader";
    public static readonly string[] RendererNames = { "Captain", "CaptainChestArmor", "CaptainCoat", "CaptainGunArm", "CaptainHat", "CaptainHead", "CaptainUndercoat" };

    // As the loader does: the plugin is a component on a GameObject, and its Start runs.
    public static HellfireCaptainPlugin LoadPlugin(Shader gameShader)
    {
        Addressables.GameAssets[ShaderKey] = gameShader;
        return new GameObject("BepInEx_Manager").AddComponent<HellfireCaptainPlugin>();
    }

    // A CaptainBody whose model holds one default skin and a renderer on a child object for each name.
    public static GameObject CaptainBody(params string[] rendererNames)
    {
        var model = new GameObject("mdlCaptain");
        var defaultSkin = new SkinDef { name = "skinCaptainDefault", nameToken = "SKIN_CAPTAIN_DEFAULT", rendererInfos = new CharacterModel.RendererInfo[0] };
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        foreach (var rendererName in rendererNames)
            new GameObject(rendererName).AddComponent<Renderer>().transform.SetParent(model.transform);
        var body = new GameObject("CaptainBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    // The materials in the bundle that the plugin loaded last.
    public static Material[] BundledMaterials()
    {
        var bundle = AssetBundle.GetAllLoadedAssetBundles().Last();
        return bundle.GetAllAssetNames().Where(n => n.EndsWith(".mat")).Select(bundle.LoadAsset<Material>).ToArray();
    }

    public static void Main()
    {
        LoadPlugin(new Shader { name = "HGStandard" });
        foreach (var material in BundledMaterials())
            Console.WriteLine($"material {material.name}: shader {material.shader?.name}");

        var language = new Language(new Dictionary<string, string> { ["SKIN_CAPTAIN_DEFAULT"] = "Default" });
        language.LoadStrings();
        Console.WriteLine($"GALLARIA_SKIN_HELLFIRE_CAPTAIN_NAME: {language.GetLocalizedStringByToken("GALLARIA_SKIN_HELLFIRE_CAPTAIN_NAME")}");

        var captainBody = CaptainBody(RendererNames);
        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), captainBody });
        foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(captainBody)])
        {
            Console.WriteLine($"skin {skin.name}: {language.GetLocalizedStringByToken(skin.nameToken)}");
            if (skin.baseSkins == null)
                continue;
            Console.WriteLine($"  base skin {skin.baseSkins[0].name}, icon {skin.icon?.name}");
            foreach (var info in skin.rendererInfos)
                Console.WriteLine($"  renderer {info.renderer.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
        }
    }
}
