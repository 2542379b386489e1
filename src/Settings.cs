/*
 * Holds user preferences and serves them to MusicHandler through MusicInterface, which reads the
 * volumes and treats them as on/off switches. Write and Read keep one fixed field order. Read
 * takes the save version and reads newer fields only when the version is high enough, otherwise
 * falling back to defaults or current values. The input-mode properties tie the preferred mode to
 * forceMouseOnlyMode and the button-hint flag.
 */
using System.IO;
using NorviVan;
using NorviVan.UI;
using MEC;
using UnityEngine;

// Contains all user preferences. (volume, windowed or fullscreen...)
public class Settings : MusicHandler.MusicInterface, IIxnenexSerializable
{
	#region Sound settings

	/// <summary>
	/// Volumes also act as switches: 0.01 or less counts as off.
	/// </summary>
	public float soundVolume = 0.8f;
	public float musicVolume = 0.6f;
	public float uiSoundVolume = 0.75f;

	#endregion

	#region Controls

	public enum InputMode
	{
		KeyboardOrController,
		MouseOnly,
		AutoSwitch,
		/// <summary>
		/// Alias for the last real mode.
		/// </summary>
		InputModeLast = AutoSwitch,
	};

	private const bool DEFAULT_MOUSE_ONLY_MODE = false;
	public bool forceMouseOnlyMode;
	private bool showButtonHints = true;
	public const bool DEFAULT_SHOW_BUTTON_HINTS = true;
	private InputMode prefferedInputMode = InputMode.AutoSwitch;
	public const bool FORCE_INPUT_AUTO = false;

	private const bool DEFAULT_LOCK_CURSOR = false;
	public bool lockCursor = DEFAULT_LOCK_CURSOR;

	public CursorScaler.PreferredCursorMode cursorStyle;

	#endregion

	public enum GridDisplayMode
	{
		Always,
		Never,
		/// <summary>
		/// MIN and MAX bound the values accepted by ReadEnum when loading.
		/// </summary>
		MIN = Always,
		MAX = Never,
	};

	public enum StatusEffectPanelSide
	{
		Opposite,
		Midle,
		Same,
		MIN = Opposite,
		MAX = Same,
	};

	public void Write(BinaryWriter writer)
	{
		// Input mode
		writer.Write((int)prefferedInputMode);
		// Booleans and enum ints are written in exactly the order Read consumes them.
		writer.Write(ShowButtonHints);
		writer.Write(forceMouseOnlyMode);

		// Cursor
		writer.Write(lockCursor);
		writer.Write((int)cursorStyle);

		// Sound
		writer.Write(soundVolume);
		writer.Write(musicVolume);
		writer.Write(uiSoundVolume);

		// Display
		writer.Write(displayOptions);

		writer.Write(cameraMovement);
		writer.Write((int)gridDisplayMode);
		writer.Write((int)statusEffectGroupSide);
		writer.Write(allEffectsGroup);
	}

	public void WriteWithVersion(BinaryWriter writer)
	{
		// The version comes first so ReadWithWithVersion can read it before the data.
		writer.Write(ProfileData.CURRENT_SAVE_FILE_VERSION);
		Write(writer);
	}

	public void ReadWithWithVersion(BinaryReader reader) => Read(reader, reader.ReadInt32());

	public void Read(BinaryReader reader, int version)
	{
		// Input mode
		prefferedInputMode = InputMode.KeyboardOrController;
		// Only 1 and 2 are accepted; 0 or any out-of-range value such as 7 leaves
		// KeyboardOrController. The field is set directly, so the property setter's side effects
		// do not run.
		int readInputMode = reader.ReadInt32();
		if (readInputMode >= (int)InputMode.MouseOnly && readInputMode <= (int)InputMode.AutoSwitch)
			prefferedInputMode = (InputMode)readInputMode;

		ShowButtonHints = reader.ReadBoolean();
		forceMouseOnlyMode = reader.ReadBoolean();

		// Cursor
		lockCursor = reader.ReadBoolean();
		// Saves older than version 23 have no cursor style, and the field keeps its current value.
		if (version >= 23)
		{
			int readingCursorStyle = reader.ReadInt32();
			// Only values 0 to 3 are taken; anything else keeps the current style.
			if (readingCursorStyle >= 0 && readingCursorStyle <= 3)
			{
				cursorStyle = (CursorScaler.PreferredCursorMode)readingCursorStyle;
			}
		}

		// Sound
		soundVolume = reader.ReadSingle();
		musicVolume = reader.ReadSingle();
		uiSoundVolume = reader.ReadSingle();

		// Display
		displayOptions.Read(reader, version);
		cameraMovement = reader.ReadBooleanCond(true, version >= 32);
		// The grid mode exists only from version 32; older saves keep the current value.
		if (version >= 32)
			gridDisplayMode = reader.ReadEnum(GridDisplayMode.Always, GridDisplayMode.MIN, GridDisplayMode.MAX);

		// The panel side and grouping flag were added in version 46; older saves get Opposite and
		// false.
		if (version >= 46)
		{
			statusEffectGroupSide = reader.ReadEnum(StatusEffectPanelSide.Opposite, StatusEffectPanelSide.MIN,
				StatusEffectPanelSide.MAX);
			allEffectsGroup = reader.ReadBoolean();
		}
		else
		{
			statusEffectGroupSide = StatusEffectPanelSide.Opposite;
			allEffectsGroup = false;
		}
	}

	#region Interface with Music Handler

	public float getMusicVolume()
	{
		return musicVolume;
	}

	public float getSoundVolume()
	{
		return soundVolume;
	}

	public float getUIVolume()
	{
		return uiSoundVolume;
	}

	/// <summary>
	/// A music volume of 0.005 reports music as off, which mutes it in MusicHandler.
	/// </summary>
	public bool isMusicOn() => musicVolume > 0.01f;

	public bool isSoundOn() => soundVolume > 0.01f;

	#endregion

	#region modes

	public bool UseMouseOnlyMode
	{
		// True when mouse-only is forced or when the effective mode is MouseOnly.
		get => forceMouseOnlyMode || EffectiveInputMode == InputMode.MouseOnly;
		set => forceMouseOnlyMode = value;
	}

	/// <summary>
	/// AutoSwitch counts as possibly using the mouse even though its effective mode is keyboard.
	/// </summary>
	public bool MighUseMouse => forceMouseOnlyMode || PrefferedInputMode == InputMode.AutoSwitch;

	public bool ShowButtonHints
	{
		get => showButtonHints;
		set => showButtonHints = value;
	}

	public InputMode PrefferedInputMode
	{
		get => prefferedInputMode;
		// MouseOnly hides hints and forces mouse-only, KeyboardOrController restores both, and
		// AutoSwitch leaves them unchanged.
		set
		{
			prefferedInputMode = value;
			if (prefferedInputMode == InputMode.MouseOnly)
			{
				ShowButtonHints = false;
				forceMouseOnlyMode = true;
				return;
			}

			if (prefferedInputMode == InputMode.KeyboardOrController)
			{
				ShowButtonHints = true;
				forceMouseOnlyMode = false;
			}
		}
	}

	public InputMode EffectiveInputMode
	{
		get
		{
			InputMode toRet = PrefferedInputMode;

			// AutoSwitch resolves to KeyboardOrController for input handling.
			if (PrefferedInputMode == InputMode.AutoSwitch)
				return InputMode.KeyboardOrController;

			return toRet;
		}
	}

	#endregion

	public DisplaySettings.Options displayOptions = DisplaySettings.DEFAULT_OPTIONS;

	public bool cameraMovement = true;

	/// <summary>
	/// It defaults to Always, the first member.
	/// </summary>
	private GridDisplayMode gridDisplayMode;

	public StatusEffectPanelSide statusEffectGroupSide;
	public bool allEffectsGroup;
}
