/*
 * Plays one bell strike by posing the swing clip from the DSP audio clock, through either a legacy
 * Animation state or a manually updated PlayableGraph, with the strike sound scheduled from a
 * given clip frame. A coroutine sets up the animation, samples a pose each frame until Duration
 * passes, rests on the final pose and tears down; OnDisable stops early and resets to the first
 * pose instead. An attached BellRopeLength is marked ringing, and its extension is removed before
 * each sample and reapplied after.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace CalveRa;

internal sealed class BellStrikePreview : MonoBehaviour
{
	[SerializeField] private AnimationClip swing;
	[SerializeField] private AudioSource strike;
	[SerializeField] private int audioStartFrame;
	private PlayableGraph graph;
	private AnimationClipPlayable motion;
	private Animation legacyAnimation;
	private AnimationState legacyState;
	private bool playing;
	private BellRopeLength rope;

	/// <summary>
	/// Whichever ends later, the clip or the sound; e.g. a 2 s clip at 30 fps with audioStartFrame
	/// 16 and a 1.5 s sound gives max(2, 15/30 + 1.5) = 2 s.
	/// </summary>
	internal float Duration => Mathf.Max(swing.length,
		(audioStartFrame - 1) / swing.frameRate + strike.clip.length);

	public void Configure(AnimationClip animationClip, AudioSource audioSource, int soundStartFrame)
	{
		swing = animationClip;
		strike = audioSource;
		audioStartFrame = soundStartFrame;
	}

	/// <summary>
	/// A negative elapsed puts the start 0.1 s in the future, so the pose holds at time 0 briefly
	/// and the sound gets extra lead time.
	/// </summary>
	public bool TryStrike() => TryStrikeAfter(-0.1);

	internal bool TryStrikeAfter(double elapsed)
	{
		ZNetView view = GetComponent<ZNetView>();
		if (playing || !swing || !strike || !strike.clip || !view || !view.IsValid()) return false;
		StartCoroutine(PlayRingSequence(AudioSettings.dspTime - elapsed));
		return true;
	}

	private IEnumerator PlayRingSequence(double started)
	{
		if (swing.legacy) {
			legacyAnimation = GetComponent<Animation>();
			if (!legacyAnimation) yield break;
			legacyAnimation.enabled = true;
			legacyAnimation.playAutomatically = false;
			if (!legacyAnimation.GetClip(swing.name)) legacyAnimation.AddClip(swing, swing.name);
			legacyState = legacyAnimation[swing.name];
			// Speed 0 keeps the state from advancing by itself; SetPose sets its time directly.
			legacyState.speed = 0f;
			legacyState.wrapMode = WrapMode.ClampForever;
			legacyAnimation.Play(swing.name);
		} else {
			Animator animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
			animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
			graph = PlayableGraph.Create("CalveRa");
			graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
			motion = AnimationClipPlayable.Create(graph, swing);
			motion.SetSpeed(0d);
			AnimationPlayableOutput.Create(graph, "Bell", animator).SetSourcePlayable(motion);
			graph.Play();
		}
		playing = true;
		rope = GetComponent<BellRopeLength>();
		if (rope) rope.SetRinging(true);

		yield return PlayTimedStrike(started);
		SetPose(swing.length, extendRope: false);

		if (swing.legacy) {
			legacyAnimation.Stop();
			legacyAnimation.enabled = false;
		} else {
			graph.Destroy();
		}
		if (rope)
		{
			rope.ApplyExtension(false);
			rope.SetRinging(false);
		}
		playing = false;
	}

	private IEnumerator PlayTimedStrike(double started)
	{
		double audioOffset = (audioStartFrame - 1) / (double)swing.frameRate;
		double audioStart = started + audioOffset;
		// Schedules the sound at least 20 ms ahead; if the ideal start has already passed, seek
		// starts the clip partway in, and no sound plays once seek reaches its length.
		double scheduled = Math.Max(AudioSettings.dspTime + 0.02, audioStart);
		double seek = scheduled - audioStart;
		if (seek < strike.clip.length) {
			strike.time = (float)seek;
			strike.PlayScheduled(scheduled);
		}

		double duration = Duration;
		while (true) {
			double elapsed = AudioSettings.dspTime - started;
			SetPose(Mathf.Clamp((float)elapsed, 0f, swing.length));
			if (elapsed >= duration) break;
			yield return null;
		}
	}

	private void SetPose(float time, bool extendRope = true)
	{
		if (rope) rope.RemoveExtension();
		if (swing.legacy) {
			legacyState.time = Mathf.Min(time, swing.length);
			legacyAnimation.Sample();
		} else {
			motion.SetTime(Mathf.Min(time, swing.length));
			graph.Evaluate(0f);
		}
		if (extendRope && rope) rope.ApplyExtension(true);
	}

	private void OnDisable()
	{
		if (!playing) return;
		StopAllCoroutines();
		strike.Stop();
		if (swing.legacy) {
			SetPose(0f, extendRope: false);
			legacyAnimation.Stop();
			legacyAnimation.enabled = false;
		} else if (graph.IsValid()) {
			SetPose(0f, extendRope: false);
			graph.Destroy();
		}
		if (rope)
		{
			rope.ApplyExtension(false);
			rope.SetRinging(false);
		}
		playing = false;
	}
}
