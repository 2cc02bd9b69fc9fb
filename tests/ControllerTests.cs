/*
 * Exercises the wall-button controller that takes over nearby church bells. Each test starts a
 * session with Host.Play at a player position, places prefabs, advances simulated time with
 * EngineLoop.Run, then checks the recorded sounds, the button's glow, the bells' rope visibility
 * and hover text. In each recorded sound, At is its DSP time and Begin is what strike spacing is
 * measured with; "button.ogg" is the press click.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CalveRa.Tests;

public class ControllerTests
{
    /// <summary>
    /// Clip a 2 m bell plays per strike; the 2 m bell is struck first in each round.
    /// </summary>
    private const string SmallClip = "Churchbell4_Three_Strikes_Extended_Decay.ogg";
    /// <summary>
    /// Multiplying scales all four channels, so the expected looping glow is (0.2, 0.76, 2, 2),
    /// alpha included.
    /// </summary>
    private static readonly Color Blue = new Color(0.1f, 0.38f, 1f) * 2f;

    /// <summary>
    /// A hidden rope marks a bell as taken over by a controller.
    /// </summary>
    private static bool RopeShown(GameObject bell) => Host.Child(bell, "Rope").gameObject.activeSelf;

    /// <summary>
    /// Keeps only bell strikes at or after the given DSP time, dropping button clicks.
    /// </summary>
    private static string[] Strikes(double from) => Host.Sounds.Where(sound => sound.At >= from && sound.Clip != "button.ogg").Select(sound => sound.Clip).ToArray();

    [Fact]
    public void J7_PressingTheButtonTogglesTheChime()
    {
        // The player stands about 4.3 m from the button at (2, 1.5, -1), close enough to press it.
        Host.Play(new Vector3(2f, 0f, 3f));
        Host.Place("M_Church_Bell_2m", 0f, 4f);
        var controller = Host.Place("M_Controler", 2f, 1.5f, -1f);
        EngineLoop.Run(0.2f);
        // Black means idle.
        Assert.Equal(Color.black, Host.Glow(controller));
        // Read before pressing, so the click's At must match it exactly: the click is not delayed.
        var pressed = AudioSettings.dspTime;
        Assert.True(Host.Press(controller));
        EngineLoop.Run(1f);
        Assert.Equal(("button.ogg", pressed), (Host.Sounds[0].Clip, Host.Sounds[0].At));
        // The round starts 0.35 s ahead: the strike's clip is joined where that start puts it.
        Assert.InRange(Host.Sounds[1].Begin - pressed, 0.349, 0.351);
        Assert.Equal(Blue, Host.Glow(controller));
        Assert.True(Host.Press(controller));
        EngineLoop.Run(0.2f);
        Assert.Equal(Color.black, Host.Glow(controller));
    }

    [Fact]
    public void J7_FarHeldAndWardedPressesChangeNothing()
    {
        Host.Play(new Vector3(2f, 0f, -8f));
        Host.Place("M_Church_Bell_2m", 0f, 4f);
        var controller = Host.Place("M_Controler", 2f, 1.5f, -1f);
        EngineLoop.Run(0.2f);
        // 7.2 m from the button: the request goes out, and the group's leader ignores it.
        Assert.True(Host.Press(controller));
        // Now in reach, but a held press is still refused.
        Host.Player.transform.position = new Vector3(2f, 0f, 3f);
        Assert.False(Host.Press(controller, hold: true));
        // A ward owned by a different player id blocks the press.
        new GameObject("Ward").AddComponent<PrivateArea>().m_creator = Host.Player.GetPlayerID() + 1;
        Assert.False(Host.Press(controller));
        // After 2 s nothing has sounded, including from the far press that returned true.
        EngineLoop.Run(2f);
        Assert.Empty(Host.Sounds);
        Assert.Equal(Color.black, Host.Glow(controller));
    }

    [Fact]
    public void J8_RoundsStrikeTheBellsInOrderOneAndAHalfSecondsApartAndRepeat()
    {
        Host.Play(new Vector3(2f, 0f, 3f));
        // Bells are placed out of strike order; the round goes 2 m, 4 m, 6 m.
        var bells = new[] { Host.Place("M_Church_Bell_6m", -4f, 7f), Host.Place("M_Church_Bell_4m", 4f, 6f), Host.Place("M_Church_Bell_2m", 0f, 4f) };
        // 30 m away, so no controller claims it and its rope stays visible.
        var far = Host.Place("M_Church_Bell_2m", 30f, 4f);
        var controller = Host.Place("M_Controler", 2f, 1.5f, -1f);
        EngineLoop.Run(0.2f);
        Assert.All(bells, bell => Assert.False(RopeShown(bell)));
        Assert.True(RopeShown(far));
        Assert.Equal("2 m Church Bell\nControlled by a nearby wall button", bells[2].GetComponent<Hoverable>().GetHoverText());
        // A controlled bell cannot be rung directly.
        Assert.False(Host.Press(bells[2]));
        Assert.True(Host.Press(controller));
        EngineLoop.Run(10f);
        var strikes = Host.Sounds.Skip(1).ToArray();
        Assert.Equal(new[] { SmallClip, "Hells_Bell_4m_Three_Strikes.ogg", "Churchbell3_Three_Strikes.ogg", SmallClip }, strikes.Select(sound => sound.Clip));
        // Strikes start at 0, 1.5 and 3 s, compared to three decimals.
        Assert.Equal(1.5, strikes[1].Begin - strikes[0].Begin, 3);
        Assert.Equal(1.5, strikes[2].Begin - strikes[1].Begin, 3);
        // The next round waits for the 6 m bell, whose 6 s sound starts 3 s in, to finish.
        Assert.InRange(strikes[3].Begin - strikes[0].Begin, 9.35, 9.46);
    }

    [Fact]
    public void J9_AnArrivingPlayerRingsOneRoundButNotWhenFirstSeenInsideOrWhileLooping()
    {
        Host.Play(new Vector3(2f, 0f, 3f));
        Host.Place("M_Church_Bell_2m", 0f, 4f);
        Host.Place("M_Church_Bell_4m", 4f, 6f);
        var controller = Host.Place("M_Controler", 2f, 1.5f, -1f);
        // Present from the start counts as first seen inside, so nothing rings.
        EngineLoop.Run(1f);
        Assert.Empty(Host.Sounds);
        Host.Player.transform.position = new Vector3(40f, 0f, 0f);
        EngineLoop.Run(1f);
        Host.Player.transform.position = new Vector3(2f, 0f, 3f);
        EngineLoop.Run(12f);
        // One round of two strikes and no repeat within 12 s.
        Assert.Equal(2, Host.Sounds.Count);

        // An arrival while the chime loops queues nothing for after it stops.
        Assert.True(Host.Press(controller));
        EngineLoop.Run(1f);
        Host.Player.transform.position = new Vector3(40f, 0f, 0f);
        EngineLoop.Run(1f);
        Host.Player.transform.position = new Vector3(2f, 0f, 3f);
        EngineLoop.Run(1f);
        Assert.True(Host.Press(controller));
        // Taken after the stop so only later strikes are counted.
        var stopped = AudioSettings.dspTime;
        EngineLoop.Run(12f);
        Assert.Empty(Strikes(stopped));
    }

    [Fact]
    public void J10_LinkedControllersShareOneLoopAndOneRound()
    {
        // With linking on, the second button 8 m away joins the first, and the 4 m bell near it
        // joins the round.
        Host.Play(new Vector3(2f, 0f, 3f), "[Controller]\nLinkNearbyControllers = true\n");
        Host.Place("M_Church_Bell_2m", 0f, 4f);
        Host.Place("M_Church_Bell_4m", 12f, 6f);
        var near = Host.Place("M_Controler", 2f, 1.5f, -1f);
        var other = Host.Place("M_Controler", 10f, 1.5f, -1f);
        EngineLoop.Run(0.2f);
        Assert.True(Host.Press(near));
        EngineLoop.Run(3f);
        Assert.Equal(Blue, Host.Glow(near));
        Assert.Equal(Blue, Host.Glow(other));
        var strikes = Host.Sounds.Skip(1).ToArray();
        // One round strikes both bells once each, 1.5 s apart, though they sit near different
        // buttons.
        Assert.Equal(new[] { SmallClip, "Hells_Bell_4m_Three_Strikes.ogg" }, strikes.Select(sound => sound.Clip));
        Assert.Equal(1.5, strikes[1].Begin - strikes[0].Begin, 3);
    }

    [Fact]
    public void J11_RemovingTheLastControllerShowsTheRopesAgain()
    {
        Host.Play(new Vector3(2f, 0f, 3f));
        var bell = Host.Place("M_Church_Bell_2m", 0f, 4f);
        var first = Host.Place("M_Controler", 2f, 1.5f, -1f);
        var second = Host.Place("M_Controler", -2f, 1.5f, -1f);
        EngineLoop.Run(0.2f);
        ZNetScene.instance.Destroy(first);
        EngineLoop.Run(0.2f);
        // The remaining controller still covers the bell.
        Assert.False(RopeShown(bell));
        ZNetScene.instance.Destroy(second);
        // Checked with no time advanced: the rope returns as soon as the last controller is
        // destroyed.
        Assert.True(RopeShown(bell));
        Assert.Equal("2 m Church Bell\n[<color=yellow><b>E</b></color>] Pull rope", bell.GetComponent<Hoverable>().GetHoverText());
    }
}
