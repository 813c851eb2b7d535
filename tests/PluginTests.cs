using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// One class, so that the tests, which share the game's static catalog and the console, run one at a time.
public class PluginTests
{
    private const string NameToken = "GALLARIA_SKIN_HELLFIRE_CAPTAIN_NAME";
    private static readonly Shader GameShader = new Shader { name = "HGStandard" };

    // Starts the plugin before the catalog is available, then gives the catalog the bodies.
    private static string StartThenSetBodies(params GameObject[] bodies)
    {
        // A new ResourceAvailability starts unavailable, so callbacks queued through
        // CallWhenAvailable during Start run only inside SetBodyPrefabs; the previous test's one
        // is already available and would run them at once.
        BodyCatalog.availability = new ResourceAvailability();
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            Host.LoadPlugin(GameShader);
            BodyCatalog.SetBodyPrefabs(bodies);
        }
        finally
        {
            // Restored in finally so that a throwing step does not leave later tests writing into
            // this log.
            Console.SetOut(console);
        }
        // The log holds each warning and error written through ManualLogSource, as "[Level:Source]
        // message".
        return log.ToString();
    }

    private static SkinDef[] ModelSkins(GameObject body) =>
        body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void StartGivesEachBundledMaterialTheGameShader()
    {
        Host.LoadPlugin(GameShader);

        var materials = Host.BundledMaterials();
        Assert.Equal(7, materials.Length);
        // BundledMaterials reads the last bundle loaded, which is the one from this LoadPlugin
        // call.
        Assert.All(materials, material => Assert.Same(GameShader, material.shader));
    }

    [Fact]
    public void LanguageLoadedAfterStartReadsTheSkinNameEachTime()
    {
        Host.LoadPlugin(GameShader);
        var language = new Language(new Dictionary<string, string> { ["SKIN_CAPTAIN_DEFAULT"] = "Default" });

        language.LoadStrings();
        Assert.Equal("Hellfire Captain", language.GetLocalizedStringByToken(NameToken));
        language.SetStringByToken(NameToken, "changed");
        // LoadStrings rebuilds the table from the string files, which lack this token, so the name
        // coming back shows it is set again after each reload.
        language.LoadStrings();
        Assert.Equal("Hellfire Captain", language.GetLocalizedStringByToken(NameToken));
        Assert.Equal("Default", language.GetLocalizedStringByToken("SKIN_CAPTAIN_DEFAULT"));
    }

    [Fact]
    public void CaptainBodyGetsTheSkinAfterItsDefault()
    {
        var captainBody = Host.CaptainBody(Host.RendererNames);
        var defaultSkin = ModelSkins(captainBody)[0];

        // An empty log means no step reported a warning or error.
        Assert.Equal("", StartThenSetBodies(new GameObject("CommandoBody"), captainBody));

        var skins = ModelSkins(captainBody);
        // Same array: the catalog entry and the model's controller are both given the new skins.
        Assert.Same(skins, BodyCatalog.skins[1]);
        Assert.Equal(2, skins.Length);
        Assert.Same(defaultSkin, skins[0]);
        var skin = skins[1];
        Assert.Equal(("Hellfire Captain", NameToken), (skin.name, skin.nameToken));
        Assert.Equal(new[] { defaultSkin }, skin.baseSkins);
        Assert.Equal(Host.RendererNames, skin.rendererInfos.Select(info => info.renderer.name));
        Assert.All(skin.rendererInfos, info =>
        {
            // For renderer "CaptainHat", the material name must end in
            // "/CaptainHat/matCaptainHat.mat".
            Assert.EndsWith($"/{info.renderer.name}/mat{info.renderer.name}.mat", info.defaultMaterial.name);
            Assert.Same(GameShader, info.defaultMaterial.shader);
        });
        // The hook on SkinDef.Awake is gone, so a new SkinDef's Awake runs, and fails on its unassigned fields.
        Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
    }

    [Fact]
    public void FailedStepIsReportedAndTheGameGoesOn()
    {
        // Without the CaptainHat renderer, the renderer infos step fails.
        var captainBody = Host.CaptainBody(Host.RendererNames.Where(n => n != "CaptainHat").ToArray());
        var oldSkins = ModelSkins(captainBody);

        var log = StartThenSetBodies(captainBody);

        // The failure leaves the one-skin array in both the catalog and the model.
        Assert.Same(oldSkins, BodyCatalog.skins[0]);
        Assert.Same(oldSkins, ModelSkins(captainBody));
        Assert.Single(oldSkins);
        Assert.Contains("[Warning:HellfireCaptain] Failed to add \"Hellfire Captain\" skin to \"CaptainBody\"", log);
        Assert.Contains("[Warning:HellfireCaptain] Field causing issue: Renderer Infos", log);
        Assert.Contains("[Error:HellfireCaptain] System.InvalidOperationException", log);
        Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());

        // A failure outside a named step, here a catalog without CaptainBody, is reported too.
        Assert.Contains("Failed to add \"Hellfire Captain\" skin to \"CaptainBody\"", StartThenSetBodies(new GameObject("CommandoBody")));
    }
}
