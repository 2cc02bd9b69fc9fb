// The host's part: loads the mod as the game does, in the game folder that is the working
// directory, starts the world, prints the hammer, then plays a short session with one player.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CalveRa;
using UnityEngine;

Console.WriteLine($"Game folder: {Directory.GetCurrentDirectory()}");
// The mod's plugin classes are added to one scene object, whose Awake runs at once, so the mod is
// set up before the Game object below exists.
Chainloader.LoadPlugins(typeof(CalveRaPlugin).Assembly);
// Adding the Game script runs its Awake at once; its Start waits for the first stepped frame.
new GameObject("_GameMain").AddComponent<Game>();
string[] pieces = { "M_Church_Bell_6m", "M_Church_Bell_4m", "M_Church_Bell_2m", "M_Door_Bell", "M_Great_Bell", "M_Controler" };
// Steps frames of 0.02 s until ZNetScene exists and knows the controller prefab, for at most 50
// frames (one second). If it never appears, the check further down ends the run after the hammer
// listing.
for (var frame = 0; frame < 50 && !(ZNetScene.instance && ZNetScene.instance.GetPrefab("M_Controler")); frame++) EngineLoop.Step();

// The hammer's piece table holds the prefabs the player can pick from.
var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<PieceTable>().m_pieces;
Console.WriteLine("Hammer:");
foreach (var prefab in hammer)
{
    var piece = prefab.GetComponent<Piece>();
    var recipe = string.Join(", ", piece.m_resources.Select(item => $"{item.m_resItem.name}:{item.m_amount}"));
    Console.WriteLine($"  [{piece.m_category}] {piece.m_name} ({prefab.name}): {recipe} at the {piece.m_craftingStation}");
}
// Of the six names, this lists those the scene knows as prefabs but the hammer's table lacks.
// Names the scene does not know at all are not listed.
foreach (var name in pieces.Where(name => ZNetScene.instance.GetPrefab(name) && !hammer.Contains(ZNetScene.instance.GetPrefab(name))))
    Console.WriteLine($"  kept out of the hammer, placeable by name: {name}");
// The session below needs the 2 m bell and the controller; without either, the run ends here.
if (!ZNetScene.instance.GetPrefab("M_Church_Bell_2m") || !ZNetScene.instance.GetPrefab("M_Controler")) return;

// Every sound is printed as it starts, with its time since the last mark (a press or a walk).
var mark = 0d;
// A strike that starts late joins its clip part-way, so the clip's own start stays on the beat.
EngineLoop.SoundStarted += (source, clip, at) => Console.WriteLine($"    +{at - mark:F2} s: {source.name} sounds {Path.GetFileName(clip.name)}"
    + (source.time > 0f ? $", {source.time:F2} s into the clip, which began at +{at - source.time - mark:F2} s" : ""));
// The floor box is 1 m tall and centred at -0.5 m, so its top face is at 0 m and the heights
// printed below read directly as heights above it.
var floor = new GameObject("Floor");
floor.transform.position = new Vector3(0f, -0.5f, 0f);
floor.AddComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
var player = Game.instance.SpawnPlayer(new Vector3(2f, 0f, 3f));
var small = player.PlacePiece("M_Church_Bell_2m", new Vector3(0f, 4f, 0f), Quaternion.identity);
var medium = player.PlacePiece("M_Church_Bell_4m", new Vector3(4f, 6f, 0f), Quaternion.identity);
var great = player.PlacePiece("M_Great_Bell", new Vector3(-6f, 8f, 0f), Quaternion.identity);
// One second of frames lets the placed pieces run their Start and first updates before anything is
// measured.
EngineLoop.Run(1f);
Console.WriteLine("A floor at 0 m, the 2 m bell hung at 4 m, the 4 m bell at 6 m, the great bell at 8 m.");
// The rope's length is the height of the world-space box around the Rope child's collider, and its
// lower end is that box's minimum y.
foreach (var bell in new[] { small, medium }) Console.WriteLine($"{Name(bell)}: the rope is {Top(bell) - Bottom(bell):F2} m long, its lower end {Bottom(bell):F2} m above the floor");

Console.WriteLine($"The player looks at the 2 m bell: \"{Hover(small)}\"");
Console.WriteLine($"E: {Press(small)}");
EngineLoop.Run(1f);
Console.WriteLine($"E again while it rings: {Press(small)}");
EngineLoop.Run(2.5f);
// poseTime is the clip time of the last sampled pose, capped at the clip's length.
Console.WriteLine($"Swing ended at {small.GetComponent<Animation>().poseTime:F2} s of the clip. E again: {Press(small)}");
EngineLoop.Run(3.5f);
Console.WriteLine($"The player looks at the great bell: \"{Hover(great)}\"");
// Frame 48 at 30 fps is 48 / 30 = 1.6 s into the swing, so with the 0.1 s lead the strike is 1.7 s
// after the press.
Console.WriteLine($"E (the sound starts at frame 48 of the 30 fps swing, after the 0.1 s lead): {Press(great)}");
EngineLoop.Run(7f);
Console.WriteLine($"Swing ended at {great.GetComponent<Animator>().poseTime:F2} s of the clip.");

// The controller is placed 1.5 m up, near where the player stands.
var controller = player.PlacePiece("M_Controler", new Vector3(2f, 1.5f, -1f), Quaternion.identity);
EngineLoop.Run(0.5f);
// Rope looks through inactive children too, so a hidden rope is still found, and activeSelf tells
// whether it is shown.
Console.WriteLine($"Controller placed: ropes shown {Rope(small).gameObject.activeSelf} and {Rope(medium).gameObject.activeSelf}; the 2 m bell says \"{Hover(small)}\"");
Console.WriteLine($"E on the 2 m bell: {Press(small)}");
Console.WriteLine($"The player looks at the controller: \"{Hover(controller)}\"");
Console.WriteLine($"E on the controller: {Press(controller)}");
EngineLoop.Run(0.2f);
Console.WriteLine($"Button glow: {Glow()}");
EngineLoop.Run(12f);
Console.WriteLine($"E on the controller again: {Press(controller)}");
EngineLoop.Run(0.2f);
Console.WriteLine($"Button glow: {Glow()}");
EngineLoop.Run(6f);
player.transform.position = new Vector3(40f, 0f, 0f);
EngineLoop.Run(1f);
Console.WriteLine("The player walked 40 m away, and now comes back:");
player.transform.position = new Vector3(2f, 0f, 3f);
// The mark is reset on the return, so sounds from here on are timed from the moment the player
// came back.
mark = AudioSettings.dspTime;
EngineLoop.Run(8f);
ZNetScene.instance.Destroy(controller);
EngineLoop.Run(0.2f);
Console.WriteLine($"Controller removed: ropes shown {Rope(small).gameObject.activeSelf} and {Rope(medium).gameObject.activeSelf}; the 2 m bell says \"{Hover(small)}\"");

var tracker = new PlayerEntryTracker();
// Observe takes squared distances: 51 × 51 = 2601 and 49 × 49 = 2401, both for the same id 1.
Console.WriteLine($"Entry tracker: first seen at 51 m {tracker.Observe(1, 51f * 51f)}, then at 49 m {tracker.Observe(1, 49f * 49f)}");

string Name(GameObject bell) => bell.GetComponent<Piece>().m_name;
// Hover text can span several lines; they are joined with " / " to fit on one printed line.
string Hover(GameObject target) => target.GetComponent<Hoverable>().GetHoverText().Replace("\n", " / ");
// First throws if the bell has no child named Rope.
BoxCollider Rope(GameObject bell) => bell.GetComponentsInChildren<Transform>(true).First(child => child.name == "Rope").GetComponent<BoxCollider>();
float Top(GameObject bell) => Rope(bell).bounds.max.y;
float Bottom(GameObject bell) => Rope(bell).bounds.min.y;
// Reads the first active renderer under the controller. An emission colour that was never set
// comes back as the default colour, all zero.
Color Glow()
{
    var block = new MaterialPropertyBlock();
    controller.GetComponentsInChildren<Renderer>()[0].GetPropertyBlock(block);
    return block.GetColor(Shader.PropertyToID("_EmissionColor"));
}
bool Press(GameObject target)
{
    // The mark is set before interacting, so any sound the press starts prints its time since the
    // press.
    mark = AudioSettings.dspTime;
    return player.Interact(target, false, false);
}
