using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace CalveRa.Tests;

/// <summary>
/// Does the host's part as the example does: a fresh game process in a new game folder loads the
/// mod and starts the world; a player on a floor whose top is at 0 m places pieces and uses them.
/// </summary>
internal static class Host
{
    internal static readonly List<(string Clip, double At, double Begin)> Sounds = new();
    internal static StringWriter Log;
    internal static Player Player;
    internal static GameObject Floor;

    // Begin is where the clip's own start lies on the DSP clock, after a seek into it.
    static Host() => EngineLoop.SoundStarted += (source, clip, at) => Sounds.Add((Path.GetFileName(clip.name), at, at - source.time));

    internal static string ConfigPath => Path.Combine(Paths.ConfigPath, "CalveRa.cfg");
    internal static List<GameObject> Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<PieceTable>().m_pieces;

    internal static void Start(string config = null)
    {
        EngineLoop.Reset();
        PieceManager.Reset();
        Sounds.Clear();
        var folder = Path.Combine(Path.GetTempPath(), "calvera-tests");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.SetCurrentDirectory(Directory.CreateDirectory(folder).FullName);
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, config);
        }
        Console.SetOut(Log = new StringWriter());
        Chainloader.LoadPlugins(typeof(CalveRaPlugin).Assembly);
        new GameObject("_GameMain").AddComponent<Game>();
        EngineLoop.Run(0.1f);
    }

    internal static void Play(Vector3 player, string config = null)
    {
        Start(config);
        Floor = new GameObject("Floor");
        Floor.transform.position = new Vector3(0f, -0.5f, 0f);
        Floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        Player = Game.instance.SpawnPlayer(player);
    }

    internal static GameObject Place(string name, float x, float y, float z = 0f) => Player.PlacePiece(name, new Vector3(x, y, z), Quaternion.identity);

    internal static bool Press(GameObject target, bool hold = false) => Player.Interact(target, hold, false);

    internal static Transform Child(GameObject piece, string name) => piece.GetComponentsInChildren<Transform>(true).First(child => child.name == name);

    /// <summary>The lowest point of a bell's rope collider.</summary>
    internal static float RopeBottom(GameObject bell) => Child(bell, "Rope").GetComponent<BoxCollider>().bounds.min.y;

    internal static Color Glow(GameObject controller)
    {
        var block = new MaterialPropertyBlock();
        Child(controller, "Button").GetComponent<Renderer>().GetPropertyBlock(block);
        return block.GetColor(Shader.PropertyToID("_EmissionColor"));
    }
}
