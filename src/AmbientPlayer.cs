/*
 * Plays ambient sound through MusicHandler.currentHandler as one optional looping bed plus any
 * number of randomized one-shot channels. SetAmbient clears the old setup and feeds each config to
 * AddAmbient. A looping config replaces the single looping sound, and every other config becomes
 * an AmbientChannel. Update counts each channel's timer down and, when it runs out, plays a random
 * clip and schedules the next one. When a scene unloads, every sound it holds is stopped at once.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AmbientPlayer : MonoBehaviour
{
	public static AmbientPlayer instance = null;

	/// <summary>
	/// -1 means no looping sound is held; otherwise it is the sfx channel index returned by
	/// PlayAudio.
	/// </summary>
	private int loopingChannel = -1;

	private List<AmbientChannel> channels = new();

	private bool initialized = false;

	// Initialize the singleton instance.
	private void Awake()
	{
		if (instance == null)
			instance = this;

		SceneManager.sceneUnloaded += DisableAmbient;
	}

	public void SetLooping(AudioClip clip, float volume)
	{
		// The previous loop is stopped first, so at most one looping sound plays.
		if (loopingChannel >= 0)
			MusicHandler.currentHandler.StopChannel(loopingChannel, 0.1f);

		// Plays at fixed pitch, looping, fading in over 0.25 s; the result is -1 when sound is
		// off.
		loopingChannel =
			MusicHandler.currentHandler.PlayAudio(clip, 1.00f, 1.0f, volume, true, true, false, true, 0.25f);
	}

	class AmbientChannel
	{
		public int audioIndex = -1;
		/// <summary>
		/// Starting below zero makes the first Update play a clip right away.
		/// </summary>
		public float waitTime = -1;
		public AudioClip[] randomizedAmbientClips = null;
		public float volume = 1;
	}

	[System.Serializable]
	public class AmbientChannelConfig
	{
		public bool looping;
		public AudioClip[] clips;

		public float volume = 1;
	}

	public void AddAmbient(AmbientChannelConfig config)
	{
		// A looping config uses only its first clip, so it needs at least one.
		if (config.looping)
		{
			SetLooping(config.clips[0], config.volume);
			return;
		}

		var channel = new AmbientChannel();
		channel.randomizedAmbientClips = config.clips;
		channel.volume = config.volume;
		channels.Add(channel);
		// Update does nothing until the first randomized channel is added.
		this.initialized = true;
	}

	public void SetAmbient(AmbientChannelConfig[] config)
	{
		// Existing sounds are stopped and channels dropped before the new set is added.
		Clear();
		if (config != null)
		{
			foreach (AmbientChannelConfig ambientChannel in config)
			{
				AddAmbient(ambientChannel);
			}
		}
	}

	void Update()
	{
		if (initialized)
		{
			foreach (AmbientChannel channel in channels)
			{
				channel.waitTime -= Time.deltaTime;
				if (channel.waitTime < 0)
				{
					int i = UnityEngine.Random.Range(0, channel.randomizedAmbientClips.Length);
					channel.audioIndex = MusicHandler.currentHandler.PlayAudio(channel.randomizedAmbientClips[i],
						0.95f, 1.00f, channel.volume, true, false, false, false, 0.1f);
					// The wait is added, not assigned, so overshoot carries over; a 2 s clip
					// yields a next wait of 3 to 9 s.
					channel.waitTime += UnityEngine.Random.Range(1.5f, 4.5f) * channel.randomizedAmbientClips[i].length;
				}
			}
		}
	}

	// This is called when the scene is switched
	public void DisableAmbient<Scene>(Scene scene)
	{
		FadeOutSounds(true);
	}

	public void FadeOutSounds(bool instant = false)
	{
		if (loopingChannel != -1)
		{
			MusicHandler.currentHandler.StopChannel(loopingChannel, instant ? 0.0f : 0.25f);
			loopingChannel = -1;
		}

		foreach (AmbientChannel channel in channels)
		{
			// An audioIndex of -1 is ignored by StopChannel's range check.
			MusicHandler.currentHandler.StopChannel(channel.audioIndex, instant ? 0.0f : 0.25f);
		}
	}

	public void Clear()
	{
		FadeOutSounds(true);
		channels.Clear();
	}
}
