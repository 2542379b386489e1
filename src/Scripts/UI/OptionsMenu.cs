/*
 * Binds the options screen's toggles, dropdowns and sliders to the profile settings object. On
 * opening, the dropdown labels are rebuilt from localized strings, every control is set from the
 * settings without firing its change callback, and the dirty flag is cleared. Each change handler
 * writes straight into Profile.GetSettings() and marks the menu dirty. On closing, a save runs
 * only when something changed. Volume sliders refresh audio at once and schedule a single
 * debounced confirmation sound, and input enable and disable events show or hide the page
 * selection.
 */
using System.Collections.Generic;
using NorviVan.UI;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.Localization.Settings;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Tables;

namespace NorviVan.UI
{
    public class OptionsMenu : MonoBehaviour, IMenuEventHandler
    {
        public Toggle showHints;
        public Toggle cursorLock;
        public TMP_Dropdown cursorStyleDropdown;

        /// <summary>
        /// Pairs a localized dropdown label with the cursor mode it selects; the position in
        /// cursorStyles is the dropdown index, both when building the list and when reading a
        /// choice.
        /// </summary>
        [System.Serializable]
        public class CursorStyleOption
        {
            public LocalizedString label;
            public CursorScaler.PreferredCursorMode mode;
        }

        public enum OptionsChanged
        {
            All = 0,
            UIScale = 1,
        }

        public List<CursorStyleOption> cursorStyles;

        public Slider soundSlider;
        public Slider musicSlider;
        public Slider uiSoundSlider;

        public Button eraseProgressButton;

        public Toggle cameraMovement;

        public Toggle allEffectsGroup;
        public TMP_Dropdown allEffectsSideDropdown;

        /// <summary>
        /// Same index mapping as cursorStyles: dropdown entry i is built from and resolves to
        /// element i.
        /// </summary>
        public List<LocalizedDropdownValue<Settings.StatusEffectPanelSide>> allEffectsSideOptions;

        private bool updating;
        /// <summary>
        /// Set by every change handler, cleared when the menu opens, and checked when it closes to
        /// decide whether to save.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// When true, OnEnable hides the erase progress button.
        /// </summary>
        public bool inGameSettings;

        public GameObject pageSelection;

        public ConfirmWindow confirmWindow;

        void Awake()
        {
        }

        void Start()
        {
        }

        /// <summary>
        /// Uses the WithoutNotify setters so loading does not run the change handlers, which would
        /// write the same values back, mark the menu dirty and play confirmation sounds.
        /// </summary>
        void LoadOptionsFromSettings()
        {
            updating = true;
            var settings = Profile.GetSettings();

            showHints.SetIsOnWithoutNotify(settings.ShowButtonHints);
            cursorLock.SetIsOnWithoutNotify(settings.lockCursor);

            // FindIndex gives -1 when no entry matches the stored mode, and that value is passed
            // to the dropdown unchanged.
            cursorStyleDropdown.SetValueWithoutNotify(cursorStyles.FindIndex((v) => v.mode == settings.cursorStyle));

            soundSlider.SetValueWithoutNotify(settings.soundVolume);
            musicSlider.SetValueWithoutNotify(settings.musicVolume);
            uiSoundSlider.SetValueWithoutNotify(settings.uiSoundVolume);

            cameraMovement.SetIsOnWithoutNotify(settings.cameraMovement);

            allEffectsGroup.SetIsOnWithoutNotify(settings.allEffectsGroup);
            allEffectsSideDropdown.SetValueWithoutNotify(allEffectsSideOptions.FindIndex((v) => v.value == settings.statusEffectGroupSide));
            updating = false;
        }

        /// <summary>
        /// OnMenuEvent calls this before LoadOptionsFromSettings, so the selected indices are
        /// applied to the freshly assigned option lists.
        /// </summary>
        void Retranslate()
        {
            var cursorStyleList = new List<TMP_Dropdown.OptionData>();
            foreach (var cursorStyle in cursorStyles)
            {
                cursorStyleList.Add(new TMP_Dropdown.OptionData(cursorStyle.label.GetLocalizedString()));
            }
            cursorStyleDropdown.options = cursorStyleList;

            var statusPanelStyleList = new List<TMP_Dropdown.OptionData>();
            foreach (var statusPanelStyle in allEffectsSideOptions)
            {
                statusPanelStyleList.Add(new TMP_Dropdown.OptionData(statusPanelStyle.label.GetLocalizedString()));
            }
            allEffectsSideDropdown.options = statusPanelStyleList;
        }

        /// <summary>
        /// Public so other controls can request a save on close without changing a setting here.
        /// </summary>
        public void MarkDirty()
        {
            dirty = true;
        }

        public void CursorLockChanged(bool value)
        {
            Profile.GetSettings().lockCursor = value;
            // The cursor lock takes effect immediately, not only after the save.
            DisplaySettings.ApplyCursorOptions(value);
            SimpleSettingChanged();
        }

        public void CursorStyleChanged(int value)
        {
            // value is a dropdown index into cursorStyles; unlike the toggles, no confirmation
            // sound is played.
            Profile.GetSettings().cursorStyle = cursorStyles[value].mode;
            dirty = true;
        }

        public void ButtonHintsInputChanged(bool value)
        {
            Profile.GetSettings().ShowButtonHints = value;
            SimpleSettingChanged();
        }

        void ButtonBeep()
        {
            MusicHolder.instance.PlayButtonConfirm();
        }

        /// <summary>
        /// Shared by the toggle handlers: it marks the menu dirty and plays the confirm sound at
        /// once.
        /// </summary>
        void SimpleSettingChanged()
        {
            dirty = true;
            ButtonBeep();
        }

        /// <summary>
        /// Non-null while a blip is pending, so ScheduleBlip never starts a second coroutine during
        /// a slider drag.
        /// </summary>
        Coroutine delayedBlipCoroutine = null;
        const float BLIP_INTERVAL = 0.2f;
        double lastVolumeChangeTime = 0;

        /// <summary>
        /// Waits in real-time steps until 0.2 s pass with no volume change, then plays once.
        /// Example: a coroutine started at t=0 with changes at 0, 0.1 and 0.25 checks at 0 (wait),
        /// 0.2 (0.1 elapsed, wait), 0.4 (0.15 elapsed, wait) and 0.6 (0.35 elapsed, play). Unscaled
        /// time keeps this working while the time scale is zero.
        /// </summary>
        System.Collections.IEnumerator delayedVolumeBlip(bool uiSound = false)
        {
            var time = new WaitForSecondsRealtime(BLIP_INTERVAL);

            while (Time.unscaledTimeAsDouble - lastVolumeChangeTime < BLIP_INTERVAL)
            {
                yield return time;
            }

            // The flag comes from the call that started the coroutine; later calls made while it
            // is pending do not change it.
            if (uiSound)
            {
                MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.confirmSound);
            }
            else
            {
                MusicHandler.currentHandler.PlayAudio(MusicHolder.instance.confirmSound);
            }
            // Clearing the handle lets the next slider change schedule a new blip.
            delayedBlipCoroutine = null;
        }

        void ScheduleBlip(bool uiSound = false)
        {
            // Each change pushes the quiet period forward, even when a coroutine is already
            // running.
            lastVolumeChangeTime = Time.unscaledTimeAsDouble;

            delayedBlipCoroutine ??= StartCoroutine(delayedVolumeBlip(uiSound));
        }

        public void ChangeSoundVolume()
        {
            Profile.GetSettings().soundVolume = soundSlider.value;
            MusicHandler.RefreshMusicSounds();
            ScheduleBlip();

            dirty = true;
        }

        /// <summary>
        /// Unlike the sound and UI sliders, this schedules no confirmation sound.
        /// </summary>
        public void ChangeMusicVolume()
        {
            Profile.GetSettings().musicVolume = musicSlider.value;
            MusicHandler.RefreshMusicSounds();

            dirty = true;
        }

        public void ChangeUISounds()
        {
            Profile.GetSettings().uiSoundVolume = uiSoundSlider.value;
            MusicHandler.RefreshMusicSounds();
            ScheduleBlip(true);

            dirty = true;
        }

        public void CameraShakeChanged(bool value)
        {
            Profile.GetSettings().cameraMovement = value;
            SimpleSettingChanged();
        }

        public void AllEffectsGroupChanged(bool value)
        {
            Profile.GetSettings().allEffectsGroup = value;
            SimpleSettingChanged();
        }

        public void AllEffectsSideChanged(int value)
        {
            Profile.GetSettings().statusEffectGroupSide = allEffectsSideOptions[value].value;
            dirty = true;
        }


        /// <summary>
        /// Erasing progress is offered only outside in-game settings.
        /// </summary>
        void OnEnable()
        {
            eraseProgressButton.gameObject.SetActive(!inGameSettings);
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            switch (ev.type)
            {
                case MenuEvent.Type.Opened:
                    Retranslate();
                    LoadOptionsFromSettings();
                    // Closed does not reset the flag, so this discards state left from the
                    // previous opening.
                    dirty = false;
                    break;
                case MenuEvent.Type.Closed:
                    if (dirty)
                    {
                        SingletonTemplate<SaveProcessor>.instance.RunSave();
                    }
                    break;
                case MenuEvent.Type.InputDisabled:
                    OnInputDisable();
                    break;
                case MenuEvent.Type.InputEnabled:
                    OnInputEnable();
                    break;
            }
        }

        void OnInputDisable()
        {
            pageSelection.SetActive(false);
        }

        void OnInputEnable()
        {
            pageSelection.SetActive(true);
        }

        /// <summary>
        /// Sets the confirm window flags, then asks; only a confirmed answer clears the profile
        /// slot of the last active session, and cancelling changes nothing.
        /// </summary>
        public void EraseProgressAsk() {
            confirmWindow.cancelWithBack = true;
            confirmWindow.confirmWithOk = false;
            confirmWindow.Question(LocalizedMessage.GetMessage("Option/eraseDataWarning"), (bool confirmed) => {
                if (confirmed) {
                    var slot = new SaveSlot();
                    var profile = Profile.getInstance();
                    profile.ClearSlot(profile.data.lastActiveSession);
                }
            });
        }
    }
}
