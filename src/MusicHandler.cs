using DG.Tweening;
using UnityEngine;
using UnityEngine.Audio;
using static Util;

// Provides the functionality of playing all the sounds in the gameplay and menus
public class MusicHandler : MonoBehaviour
{
	/// <summary>
	/// Read only in Awake, so it must be set before the object wakes.
	/// </summary>
	public bool dontDestroyOnSceneSwitch = false;

	public AudioMixer mixer;

	public MusicInterface activeInterface = null;

	public interface MusicInterface
	{
		bool isSoundOn();
		float getSoundVolume();

		bool isMusicOn();
		float getMusicVolume();
		float getUIVolume();
	};

	// Our current MusicHandler object. This is a static singleton
	public static MusicHandler currentHandler = null;

	// This is a speaker that will play our current music, such as the background theme
	public AudioSource musicSource;

	// A list of source sound emmiters
	[HideInInspector] public AudioSource[] sfxSource;

	private bool destroying = false;

	private Transform listener;

	// A speaker for ui sounds
	public AudioSource uiSoundSource;

	private InternalAudioRecord musicData = null;

	private Transform Listener
	{
		get
		{
			// Unity's null check is also true for a destroyed camera, so the cached transform is
			// fetched again after the main camera is replaced.
			if (listener == null)
				listener = Camera.main.transform;
			return listener;
		}
	}

	// Basically, this pitch value will be 1. But there are small offsets to add some randomization
	public int PlayRandomizedAudio(AudioClip[] clips, float lowPitchRange = 1, float highPitchRange = 1,
		float volume = 1)
	{
		// An empty array plays nothing. Otherwise restart is forced to true.
		if (clips.Length <= 0)
		{
			Debug.Log("Audio not found");
			return -1;
		}
		else
		{
			int randomSound = Random.Range(0, clips.Length);
			return PlayAudio(clips[randomSound], lowPitchRange, highPitchRange, volume, true);
		}
	}

	public class InternalAudioRecord
	{
		public float baseVolume = 0;
		public AudioClip clip = null;
	}


	// Stop one sfx channel from playing, with a little smooth out added first
	public void StopChannel(int channel, float fadeTime = 0.1f)
	{
		// -1 and other out-of-range indices are ignored. So are all calls after OnDestroy, so
		// pending tweens never touch torn-down sources.
		if (channel >= sfxSource.Length || channel < 0 || destroying)
			return;
		// Below 0.01 s, the source stops at once without a tween.
		if (fadeTime < 0.01f)
		{
			sfxSource[channel].Stop();
		}
		else
		{
			sfxSource[channel].DOFade(0.0f, fadeTime).OnComplete(() =>
			{
				sfxSource[channel].Stop();
			});
		}
	}

	// Play a sound happening in a specific position in the 3d space
	public int PlayAudioPositional(AudioClip clip, Vector3 position, float maxDistance = 300, float volume = 1f,
		bool restart = true)
	{
		// Squared distances avoid a square root. For example, maxDistance 300 gives a threshold of
		// 90000.
		if ((Listener.position - position).sqrMagnitude >= maxDistance * maxDistance)
			return -1;


		// PlayAudio resets the source to 2D, so the 3D settings must be applied after it returns.
		int channel = PlayAudio(clip, 1, 1, volume, restart);
		if (channel >= 0)
		{
			AudioSource src = sfxSource[channel];
			src.spatialBlend = 1.0f;
			// Full volume within 10% of the range. For example, 300 gives 30.
			src.minDistance = 0.1f * maxDistance;
			src.maxDistance = maxDistance;
			src.transform.position = position;
		}
		return channel;
	}

	// Play a sound on one of the sfx channels and return the channel index, or -1 if nothing was played
	public int PlayAudio(AudioClip clip, float lowPitchRange = 1f, float highPitchRange = 1f, float volume = 1,
		bool restart = true, bool looping = false, bool duplicateSound = false, bool fadeIn = false,
		float fadeTime = 0.1f, float delay = 0f, float skipTime = 0f)
	{
		// its not possible to play so skip the entire call
		if (!activeInterface.isSoundOn())
			return -1;


		float randomPitch = Random.Range(lowPitchRange, highPitchRange);
		int sfxIndex = 0;

		// Just in case we've already played this sound
		if (!restart && !duplicateSound)
		{
			for (int i = 0; i < sfxSource.Length; i++)
			{
				if (sfxSource[i].clip == clip && sfxSource[i].isPlaying)
				{
					sfxIndex = -1;
					break;
				}
			}
		}

		if (sfxIndex != -1)
		{
			//go through the list of audiosources, and find one that is free now (not playing), or repeating the same sound.
			for (int i = 0; i < sfxSource.Length; i++)
			{
				// Takes the first idle source, or one already holding this clip. If every source
				// is busy with other clips, the index stays 0 and source 0 is taken over.
				if (!sfxSource[i].isPlaying || (sfxSource[i].clip == clip && !duplicateSound))
				{
					sfxIndex = i;
					break;
				}
			}

			AudioSource activeSfx = sfxSource[sfxIndex];

			// Completing pending tweens runs any StopChannel fade callback now, before Play.
			// Otherwise the late Stop would cut off the new sound.
			activeSfx.DOComplete(true);

			// and now we assign all the parameters.
			activeSfx.pitch = randomPitch;

			activeSfx.time = skipTime;

			if (fadeIn)
			{
				activeSfx.volume = 0;
				// The target volume is jittered to 90–100% of the requested volume.
				activeSfx.DOFade(Random.Range(0.9f, 1) * volume, fadeTime);
			}
			else
				activeSfx.volume = Random.Range(0.9f, 1f) * volume;

			activeSfx.clip = clip;
			if (delay > 0f)
				activeSfx.PlayDelayed(delay);
			else
				activeSfx.Play();

			activeSfx.loop = looping;

			// The source may have been used positionally before, so it is reset to 2D at the
			// origin.
			activeSfx.spatialBlend = 0.0f;
			activeSfx.transform.position = Vector3.zero;
		}

		return sfxIndex;
	}

	// UI sounds are always played by this function
	public void PlayUISound(AudioClip clip, float volume = 1f)
	{
		uiSoundSource.PlayOneShot(clip, volume);
	}

	// And if we need to stop all the music, let's play it smoothly. It's basically a silence really.
	public void FadeOutMusic(float fadeOutTime = 0.5f)
	{
		musicSource.DOComplete();
		// Unscaled update lets the fade run while Time.timeScale is 0.
		musicSource.DOFade(0f, fadeOutTime).SetUpdate(true);
	}

	// All the playing sounds should go. Reset, reset.
	public void FadeOutSounds(float fadeOutTime = 0.5f)
	{
		for (int i = 0; i < sfxSource.Length; i++)
		{
			// The coroutine restores each source's volume after stopping it, so later plays are
			// not silent.
			if (sfxSource[i] != null && sfxSource[i].isPlaying)
				StartCoroutine(FadeOut(sfxSource[i], fadeOutTime, false));
		}
	}


	public static void RefreshMusicSounds()
	{
		if (currentHandler != null)
			currentHandler.ReadjustMusicSounds();
	}

	// Start a background theme playback
	public void PlayMusic(AudioClip musicClip, Util.VoidCallback musicDoneCallback, float sound = 1,
		bool looping = true, float fadeInTime = 0.5f)
	{
		// baseVolume is what ReadjustMusicSounds restores when settings change.
		musicData = new InternalAudioRecord();

		musicSource.loop = looping;
		musicSource.clip = musicClip;
		musicData.baseVolume = sound;
		musicData.clip = musicClip;

		if (activeInterface.isMusicOn())
		{
			// either fade the new track in, or start it right away at the requested volume
			if ((musicSource.clip != musicClip || musicSource.volume < 0.01f || !musicSource.isPlaying) &&
			    fadeInTime > 0.01f)
			{
				musicSource.volume = 0;
				musicSource.Play();
				musicSource.DOFade(sound, fadeInTime).SetUpdate(true);
			}
			else
			{
				musicSource.volume = sound;
				musicSource.Play();
			}
		}
		else
		{
			musicSource.Stop();
			musicSource.volume = 0;
		}

		musicDone = musicDoneCallback;
		// Only a non-looping track arms the end-of-track callback in Update.
		expectedMusicCallback = !looping;
	}

	public void Connect(MusicInterface newInterface)
	{
		activeInterface = newInterface;

		ReadjustMusicSounds();
	}

	private void SetMixerVolume(string name, float value) =>
		mixer.SetFloat(name, Mathf.Log(Mathf.Clamp(value, 0.00001f, 4.0f)) * 14f);

	// Settings update to all the playing background music: mute if the music is off , or update the volume otherwise.
	public void ReadjustMusicSounds()
	{
		musicSource.mute = !activeInterface.isMusicOn();

		SetMixerVolume("MusicVolume", activeInterface.getMusicVolume());
		SetMixerVolume("SoundVolume", activeInterface.getSoundVolume());
		SetMixerVolume("UIVolume", activeInterface.getUIVolume());

		// update current music if it is playing
		if (activeInterface.isMusicOn())
		{
			// Undoes any fade-out that left the music source at 0.
			musicSource.volume = musicData.baseVolume;

			if (!musicSource.isPlaying)
			{
				// Music restarted here re-arms the end callback for non-looping tracks.
				expectedMusicCallback = !musicSource.loop;
				musicSource.Play();
			}
		}
	}

	private void Awake()
	{
		if (currentHandler == null)
		{
			currentHandler = this;
		}
		else
		{
			// The return keeps the duplicate from touching sfxSource or musicData.
			Destroy(this.gameObject); // Destroy the new one if the major exists already. We'll keep the one, which is currently in use
			return;
		}

		if (dontDestroyOnSceneSwitch)
			DontDestroyOnLoad(this.gameObject); // Do not destroy anything during scene switches

		// A child named "SoundPlayer" must exist; its AudioSources become the sfx channels in
		// hierarchy order.
		sfxSource =
			transform.Find("SoundPlayer")
				.GetComponentsInChildren<AudioSource>(); // Make sure to get all the sfx Sources from the collection
		// Starts at base volume 0 until PlayMusic sets a record.
		this.musicData = new InternalAudioRecord();
	}

	// Fade out a selected sound, can be music or sfx. Speed is regulated also
	public static System.Collections.IEnumerator FadeOut(AudioSource audioSource,
		float fadeTime,
		bool pause = false)
	{
		float startVolume = audioSource.volume;

		while (audioSource.volume > 0f)
		{
			// A linear step on unscaled time, so it also runs while paused. For example, start 0.8
			// over 0.5 s removes 1.6 per second. A start volume of 0 skips the loop.
			audioSource.volume -= startVolume * Time.unscaledDeltaTime / fadeTime;

			yield return null;
		}

		if (pause)
		{
			audioSource.Pause();
		}
		else
		{
			audioSource.Stop();
		}

		// Put back so the next Play or UnPause is audible.
		audioSource.volume = startVolume;
	}

	public static void FadeIn(AudioSource audioSource,
		float startVolume,
		float endVolume,
		float fadeTime,
		bool unpause)
	{
		bool fade = fadeTime > 0.01f;
		if (fade)
		{
			audioSource.volume = 0.0f;
			audioSource.volume = startVolume;
		}
		else
		{
			audioSource.volume = 1.0f;
		}


		if (unpause)
		{
			audioSource.UnPause();
		}
		else
		{
			audioSource.Play();
		}

		if (fade)
		{
			audioSource.DOFade(endVolume, fadeTime);
		}
	}

	private VoidCallback musicDone;
	private bool expectedMusicCallback = false;

	private void Update()
	{
		if (expectedMusicCallback)
		{
			if (!musicSource.isPlaying)
			{
				// While music is off, the flag stays set and the callback waits.
				if (activeInterface.isMusicOn())
				{
					musicDone?.Invoke();
					expectedMusicCallback = false;
				}
			}
		}
	}

	private void OnDestroy()
	{
		// Stops StopChannel from starting tweens on sources being destroyed.
		destroying = true;
	}
}
