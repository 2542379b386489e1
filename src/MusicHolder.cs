using System;
using UnityEngine;

namespace NorviVan
{
	// Holds the scene's soundtrack groups and UI sounds and plays them through the MusicHandler
	public class MusicHolder : SceneSingletonCreate<MusicHolder>
	{
		[Serializable]
		public class SoundtrackGroup
		{
			public string name;
			public AudioClip[] tracks;
		}

		public SoundtrackGroup[] soundtrackGroups = new SoundtrackGroup[0];

		public AudioClip confirmSound;
		public AudioClip hoverSound;
		public AudioClip errorSound;
		public AudioClip trinketCollected;

		int currentTrack = -1;

		public string CurrentMusicGroup { get; private set; }

		public void SetSoundtrackGroup(string group)
		{
			CurrentMusicGroup = group;
		}

		// Play a random track of the current group, other than track `skip`; when it ends the next random track follows
		public void PlayRandomSoundtrack(int skip = -1, float fadeInTime = 0.5f)
		{
			var tracks = Array.Find(soundtrackGroups, g => g.name == CurrentMusicGroup)?.tracks;
			if (tracks == null || tracks.Length == 0)
			{
				MusicHandler.currentHandler.FadeOutMusic();
				return;
			}

			if (skip >= 0 && skip < tracks.Length && tracks.Length > 1)
			{
				currentTrack = UnityEngine.Random.Range(0, tracks.Length - 1);
				if (currentTrack >= skip)
					currentTrack++;
			}
			else
			{
				currentTrack = UnityEngine.Random.Range(0, tracks.Length);
			}

			MusicHandler.currentHandler.PlayMusic(tracks[currentTrack], () => PlayRandomSoundtrack(currentTrack), 1f, false, fadeInTime);
		}

		public void PlayButtonConfirm()
		{
			MusicHandler.currentHandler.PlayUISound(confirmSound);
		}

		public void PlayButtonHoverSound()
		{
			MusicHandler.currentHandler.PlayUISound(hoverSound);
		}
	}
}
