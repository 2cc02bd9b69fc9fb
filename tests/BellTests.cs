using System.Linq;
using UnityEngine;
using Xunit;

namespace CalveRa.Tests;

public class BellTests
{
    private const string SmallClip = "Churchbell4_Three_Strikes_Extended_Decay.ogg";

    [Fact]
    public void J5_APlayerRingsABellAndTheStrikeStartsAtTheAudioStartFrame()
    {
        Host.Play(new Vector3(2f, 0f, 2f));
        var great = Host.Place("M_Great_Bell", -6f, 8f);
        var small = Host.Place("M_Church_Bell_2m", 0f, 4f);
        EngineLoop.Run(0.1f);
        Assert.Equal("Great Bell\n[<color=yellow><b>E</b></color>] Strike bell", great.GetComponent<Hoverable>().GetHoverText());
        Assert.Equal("2 m Church Bell\n[<color=yellow><b>E</b></color>] Pull rope", small.GetComponent<Hoverable>().GetHoverText());
        var pressed = AudioSettings.dspTime;
        Assert.True(Host.Press(great));
        Assert.True(Host.Press(small));
        EngineLoop.Run(8f);
        // Strikes start 0.1 s ahead; the great bell's sound at frame 48 of its 30 fps swing.
        Assert.Equal(pressed + 0.1 + 47 / 30d, Host.Sounds.Single(sound => sound.Clip == "Great_Bell.ogg").At, 3);
        Assert.Equal(pressed + 0.1, Host.Sounds.Single(sound => sound.Clip == SmallClip).At, 3);
        // The swings played to their ends: the great bell's through the Playables graph.
        Assert.Equal(4f, great.GetComponent<Animator>().poseTime);
        Assert.Equal(2.5f, small.GetComponent<Animation>().poseTime);
    }

    [Fact]
    public void J5_HeldInputStrangersWardsAndARingStillPlayingAreRefused()
    {
        Host.Play(new Vector3(2f, 0f, 2f));
        var bell = Host.Place("M_Door_Bell", 0f, 3f);
        EngineLoop.Run(0.1f);
        Assert.False(Host.Press(bell, hold: true));
        Assert.False(bell.GetComponent<Interactable>().Interact(new GameObject("Stranger").AddComponent<Humanoid>(), false, false));
        var ward = new GameObject("Ward");
        ward.AddComponent<PrivateArea>().m_creator = Host.Player.GetPlayerID() + 1;
        Assert.False(Host.Press(bell));
        Object.Destroy(ward);
        Assert.True(Host.Press(bell));
        EngineLoop.Run(1f);
        Assert.False(Host.Press(bell));
        EngineLoop.Run(1f);
        Assert.Single(Host.Sounds);
        Assert.True(Host.Press(bell));
    }

    [Fact]
    public void J6_RopesStopAboveTheFloorAndReturnToTheirLengthWithoutOne()
    {
        // The player stands right under the 2 m bell's rope, and is not taken for the floor.
        Host.Play(Vector3.zero);
        var plain = Host.Place("M_Church_Bell_4m", 4f, 6f);
        var skinned = Host.Place("M_Church_Bell_2m", 0f, 4f);
        EngineLoop.Run(0.6f);
        Assert.Equal(0.15f, Host.RopeBottom(plain), 3);
        Assert.Equal(0.15f, Host.RopeBottom(skinned), 3);
        Object.Destroy(Host.Floor);
        EngineLoop.Run(0.6f);
        // Both ropes hang 2 m below the bell's mouth: 2 m and 1 m long.
        Assert.Equal(2f, Host.RopeBottom(plain), 3);
        Assert.Equal(2f, Host.RopeBottom(skinned), 3);
    }

    [Fact]
    public void J6_TheSkinnedRopeKeepsItsBendWhileRingingAndRestsWhenTheBellIsRemoved()
    {
        Host.Play(new Vector3(3f, 0f, 3f));
        var bell = Host.Place("M_Church_Bell_2m", 0f, 4f);
        EngineLoop.Run(0.6f);
        var anchor = Host.Child(bell, "Bone0");
        var tip = Host.Child(bell, "Bone2");
        float Bend() => tip.position.x - anchor.position.x;
        Assert.Equal(0.1f, Bend(), 4);
        Assert.True(Host.Press(bell));
        EngineLoop.Run(0.5f);
        // The rope is stretched 2.85 times, so its sideways bend grows by the square root of that.
        Assert.Equal(0.1f * Mathf.Sqrt(2.85f), Bend(), 3);
        var strike = bell.GetComponent<AudioSource>();
        Assert.True(strike.isPlaying);
        ZNetScene.instance.Destroy(bell);
        Assert.False(strike.isPlaying);
        Assert.Equal(0.1f, Bend(), 4);
        Assert.Equal(0.15f, Host.RopeBottom(bell), 3);
    }
}
