/*
 * xUnit tests that start the plugin through the Host helper and check what loading produces: the
 * written config with clamped settings, the hammer tab and its pieces, the components on each bell
 * and controller prefab, bell recipes that fall back when invalid, and an error path when a second
 * copy cannot load the bundle. Each test begins with Host.Start, optionally with config text, and
 * then reads ZNetScene, PieceManager, the config file and Host.Log.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CalveRa.Tests;

public class LoadTests
{
    /// <summary>
    /// Kept in the order the hammer lists the bells, so J3 can compare it with Host.Hammer
    /// directly.
    /// </summary>
    private static readonly string[] Bells = { "M_Church_Bell_6m", "M_Church_Bell_4m", "M_Church_Bell_2m", "M_Door_Bell", "M_Great_Bell" };

    [Fact]
    public void J1_LoadingBindsTheSettingsClampedAndAddsTheTab()
    {
        // The written values show the clamping: LinkRange 80 becomes 50 and PlayerDetectionRange
        // 0.5 becomes 1. A blank CustomHammerTab stays blank, but the category is still CalveRa.
        // ControllerLinkRange starts at 50, the clamped LinkRange.
        Host.Start("[Categories]\nCustomHammerTab =   \n[Controller]\nLinkRange = 80\nPlayerDetectionRange = 0.5\n");
        var config = File.ReadAllText(Host.ConfigPath);
        foreach (var line in new[] { "[Pieces]", "M_Great_Bell = true", "CustomHammerTab = ", "LinkRange = 50", "PlayerDetectionRange = 1", "ControllerLinkRange = 50", "LinkNearbyControllers = false" })
            Assert.Contains(line, config);
        Assert.Equal(new[] { "CalveRa" }, PieceManager.Instance.GetPieceCategories());
        // Five bells plus the controller, which J4 shows is also in the hammer.
        Assert.Equal(6, Host.Hammer.Count);

        // ControllerLinkRange copies LinkRange only when it is first written.
        Host.Start("[Controller]\nLinkRange = 20\nControllerLinkRange = 5\n");
        Assert.Contains("ControllerLinkRange = 5", File.ReadAllText(Host.ConfigPath));
    }

    [Fact]
    public void J1_WithoutAReadableBundleThePluginLogsAnErrorAndDoesNothingMore()
    {
        Host.Start();
        var config = File.ReadAllText(Host.ConfigPath);
        // The first copy holds the bundle, so a second copy of the plugin cannot load it.
        var log = new StringWriter();
        // Console output is captured so the test can require that exactly one line, the bundle
        // error, is logged.
        Console.SetOut(log);
        Chainloader.LoadPlugins(typeof(CalveRaPlugin).Assembly);
        new GameObject("_GameMain").AddComponent<Game>();
        EngineLoop.Run(0.1f);
        Assert.Equal("[Error: CalveRa] Could not load the embedded bells bundle." + Environment.NewLine, log.ToString());
        // The config file is byte for byte the same, so the failed copy wrote no settings.
        Assert.Equal(config, File.ReadAllText(Host.ConfigPath));
    }

    [Fact]
    public void J2_EachBellIsRegisteredWithItsComponentsAndOnlyOnce()
    {
        Host.Start();
        foreach (var name in Bells)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            Assert.NotNull(prefab.GetComponent<ZNetView>());
            Assert.NotNull(prefab.GetComponent<Piece>());
            Assert.NotNull(prefab.GetComponent<WearNTear>());
            Assert.NotNull(prefab.GetComponent<BellStrikePreview>());
            var sync = prefab.GetComponent<ZSyncTransform>();
            // Only scale is synced; position and rotation are not.
            Assert.True(sync.m_syncScale && !sync.m_syncPosition && !sync.m_syncRotation);
            // The true argument includes inactive children, so every collider, hidden or not, must
            // carry BellPreviewInteraction.
            Assert.All(prefab.GetComponentsInChildren<Collider>(true), collider => Assert.NotNull(collider.GetComponent<BellPreviewInteraction>()));
        }
        // Only the three church bells take part in controller ordering, with orders 2, 4 and 6;
        // the door bell has no ControllerBell.
        foreach (var (name, order) in new[] { ("M_Church_Bell_2m", 2), ("M_Church_Bell_4m", 4), ("M_Church_Bell_6m", 6) })
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            Assert.Equal(order, prefab.GetComponent<ControllerBell>().Order);
            Assert.NotNull(prefab.GetComponent<BellRopeLength>());
        }
        Assert.Null(ZNetScene.instance.GetPrefab("M_Door_Bell").GetComponent<ControllerBell>());
        // An empty log means registration raised no warning or error.
        Assert.Equal("", Host.Log.ToString());

        // A world loaded again raises the event again; nothing is registered twice.
        new GameObject("_GameMain").AddComponent<Game>();
        EngineLoop.Run(0.1f);
        Assert.Equal("", Host.Log.ToString());
    }

    [Fact]
    public void J3_PiecesGoIntoTheHammerWithTheirRecipesAndBadRecipesFallBack()
    {
        // Only the 6m recipe is valid. Each of the other four falls back to its default and logs
        // one warning: 4m lists Iron twice, 2m has no amount, Door has amount 0 and Great Bell
        // uses Gold. That gives the 4 warnings counted below.
        Host.Start("[Bell Recipes]\nM_Church_Bell_6m = Iron:3, Wood:2\nM_Church_Bell_4m = Iron:10, Iron:2\nM_Church_Bell_2m = Iron\n" +
            "M_Door_Bell = Tin:0\nM_Great_Bell = Gold:1\n[Bell Hammer Tabs]\nM_Door_Bell = Doors\n[Pieces]\nM_Controler = false\n");
        string Recipe(string name) => string.Join(", ", ZNetScene.instance.GetPrefab(name).GetComponent<Piece>().m_resources.Select(item => $"{item.m_resItem.name}:{item.m_amount}"));
        Assert.Equal("Iron:3, Wood:2", Recipe("M_Church_Bell_6m"));
        Assert.Equal("Iron:10, Copper:5", Recipe("M_Church_Bell_4m"));
        Assert.Equal("Silver:10, Iron:5", Recipe("M_Church_Bell_2m"));
        Assert.Equal("Tin:2", Recipe("M_Door_Bell"));
        Assert.Equal("RoundLog:10, Copper:20, Wood:10", Recipe("M_Great_Bell"));
        Assert.Equal(4, Host.Log.ToString().Split('\n').Count(line => line.StartsWith("[Warning: CalveRa] Invalid recipe for")));
        Assert.Equal(Bells, Host.Hammer.Select(prefab => prefab.name));
        Assert.All(Host.Hammer, prefab => Assert.Equal("forge", prefab.GetComponent<Piece>().m_craftingStation));
        // The per-bell tab setting moves only the door bell, and its Doors tab is added as a
        // second category.
        Assert.Equal(new[] { "CalveRa", "CalveRa", "CalveRa", "Doors", "CalveRa" }, Host.Hammer.Select(prefab => prefab.GetComponent<Piece>().m_category));
        Assert.Equal(new[] { "CalveRa", "Doors" }, PieceManager.Instance.GetPieceCategories());

        // Out of the hammer, the controller still resolves and places by name.
        Host.Player = Game.instance.SpawnPlayer(Vector3.zero);
        Assert.NotNull(Host.Place("M_Controler", 0f, 1f));
    }

    [Fact]
    public void J4_TheControllerIsRegisteredWithItsClickAndInteraction()
    {
        Host.Start();
        var prefab = ZNetScene.instance.GetPrefab("M_Controler");
        Assert.Contains(prefab, Host.Hammer);
        Assert.NotNull(prefab.GetComponent<Piece>());
        Assert.NotNull(prefab.GetComponent<WearNTear>());
        Assert.NotNull(prefab.GetComponent<BellController>());
        var click = Host.Child(prefab, "Button").GetComponent<AudioSource>();
        Assert.Equal("Assets/CalveRa/Sound/button.ogg", click.clip.name);
        Assert.Equal(10f, click.maxDistance);
        var colliders = prefab.GetComponentsInChildren<Collider>(true);
        // The controller has exactly two colliders, and each carries ControllerInteraction.
        Assert.Equal(2, colliders.Length);
        Assert.All(colliders, collider => Assert.NotNull(collider.GetComponent<ControllerInteraction>()));
    }
}
