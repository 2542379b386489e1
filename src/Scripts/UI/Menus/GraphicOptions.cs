using NorviVan.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class GraphicOptions : MonoBehaviour, IMenuEventHandler
    {
        private bool updating;
        private bool dirty;
        private bool modified = false;

        private bool Dirty
        {
            get => dirty;
            set
            {
                dirty = value;
                applyButton.gameObject.SetActive(dirty);
                resetButton.gameObject.SetActive(dirty);
            }
        }

        public TMP_Dropdown resolutionDropdown;
        public Toggle fullScreen;
        public Slider fpsLimit;
        public TextMeshProUGUI fpsLabel;
        public Button applyButton;
        public Button resetButton;
        public Toggle vsyncToggle;
        public ConfirmWindow confirmationWindow;

        private List<Resolution> availableResolutions;
        private const int CONFIRMATION_TIMEOUT = 15;
        private DisplaySettings.Options oldSettings;
        private int[] FPS_LIMITS = new int[] { 0, 25, 30, 60, 90, 120, 144, 240, 360, 0 };

        public LocalizedString fpsLimitVsync;
        public LocalizedString fpsLimitNormalMessage;
        public LocalizedString confirmMessage;
        public LocalizedString autoResolutionMessage;

        private Coroutine timeoutCoroutine;

        private void HookupEvents()
        {
            fpsLimit.onValueChanged.AddListener((float _) => OnFpsSliderChanged());
            vsyncToggle.onValueChanged.AddListener(OnVsyncChanged);

            fullScreen.onValueChanged.AddListener((bool _) => ModifySetting());
            resolutionDropdown.onValueChanged.AddListener((int _) => ModifySetting());
            applyButton.onClick.AddListener(TryApplySettings);

            resetButton.onClick.AddListener(LoadOptionsFromSettings);
        }


        void Awake()
        {
            InitData();
            HookupEvents();
        }

        private void Start()
        {
        }


        private DisplaySettings.Options SelectedSettings()
        {
            DisplaySettings.Options res = new DisplaySettings.Options();
            res.vsync = vsyncToggle.isOn;
            res.fpsLimit = GetFpsLimit();
            res.fullScreen = fullScreen.isOn;
            if (availableResolutions.Count > 0 && resolutionDropdown.value < availableResolutions.Count)
            {
                Resolution u = availableResolutions[resolutionDropdown.value];
                res.width = u.width;
                res.height = u.height;
            }
            else
            {
                res.width = 0;
                res.height = 0;
            }

            return res;
        }


        public void LoadOptionsFromSettings()
        {
            Settings settings = Profile.GetSettings();

            SetUiToOptions(settings.displayOptions);
            Dirty = false;
        }

        private void SetUiToOptions(DisplaySettings.Options options)
        {
            updating = true;

            fullScreen.isOn = options.fullScreen;

            int selectedIndex = 0;
            if (options.width > 0)
            {
                // Index 0 is defined as the "native" resolution
                for (int i = 1; i < availableResolutions.Count; i++)
                {
                    Resolution resolution = availableResolutions[i];
                    if (resolution.height == options.height && resolution.width == options.width)
                    {
                        selectedIndex = i;
                    }
                }
            }
            resolutionDropdown.value = selectedIndex;

            vsyncToggle.isOn = options.vsync;
            fpsLimit.gameObject.SetActive(!options.vsync);
            if (options.fpsLimit <= 0)
            {
                fpsLimit.value = 0;
            }
            else
            {
                int selected = 1;
                for (int i = 1; i < FPS_LIMITS.Length; i++)
                {
                    if (Mathf.Abs(FPS_LIMITS[i] - options.fpsLimit) < Mathf.Abs(FPS_LIMITS[selected] - options.fpsLimit))
                    {
                        selected = i;
                    }
                }
                fpsLimit.value = selected;
            }
            UpdateFpsLabel();
            updating = false;
        }

        private string GetConfimrationMessage(float remainingTime)
        {
            return confirmMessage.GetLocalizedString((int)remainingTime);

        }


        public void TryApplySettings()
        {
            oldSettings = Profile.GetSettings().displayOptions;

            DisplaySettings.Options newSettings = SelectedSettings();
            if (newSettings.width > 0 && oldSettings.width == 0)
            {
                oldSettings.width = Screen.width;
                oldSettings.height = Screen.height;
            }

            DisplaySettings.ApplyGraphicSettings(newSettings);
            DisplaySettings.ApplyCursorLock(Profile.GetSettings().lockCursor, newSettings.fullScreen);

            confirmationWindow.cancelWithBack = true;   // to get user one more chance
            confirmationWindow.confirmWithOk = false;   // no hotkeys. user has to step up to plate

            confirmationWindow.Question(GetConfimrationMessage(CONFIRMATION_TIMEOUT), (bool confirmed) =>
            {
                if (confirmed)
                {
                    Profile.GetSettings().displayOptions = newSettings;
                    Dirty = false;
                    modified = true;

                }
                else
                {
                    DisplaySettings.ApplyGraphicSettings(oldSettings);
                    DisplaySettings.ApplyCursorLock(Profile.GetSettings().lockCursor, oldSettings.fullScreen);
                    LoadOptionsFromSettings();
                }

                if (timeoutCoroutine != null) StopCoroutine(timeoutCoroutine);
                timeoutCoroutine = null;
            });

            timeoutCoroutine = StartCoroutine(timeoutRefresh());
        }

        IEnumerator timeoutRefresh()
        {
            for (int i = CONFIRMATION_TIMEOUT; i > 0; i--)
            {
                confirmationWindow.SetLabel(GetConfimrationMessage(i));
                yield return new WaitForSecondsRealtime(1);
            }

            confirmationWindow.Cancel();
        }

        private void Retranslate()
        {

        }

        public void ModifySetting()
        {
            Beep();
            Dirty = true;
        }


        private void Beep()
        {
        }

        public void OnFpsSliderChanged()
        {
            UpdateFpsLabel();
            if (!updating) ModifySetting();
        }

        private int GetFpsLimit()
        {
            int value = (int)fpsLimit.value;
            return FPS_LIMITS[value];
        }

        public void UpdateFpsLabel()
        {

            if (vsyncToggle.isOn)
            {
                fpsLabel.text = fpsLimitVsync.GetLocalizedString();
            }
            else
            {
                int fps = GetFpsLimit();
                fpsLabel.text = fpsLimitNormalMessage.GetLocalizedString(fps);
            }
        }

        public void OnVsyncChanged(bool on)
        {
            fpsLimit.gameObject.SetActive(!on);
            UpdateFpsLabel();
            ModifySetting();
        }

        bool MousePressed()
        {
            Rewired.Mouse mouse = Rewired.ReInput.controllers.Mouse;
            return mouse != null && mouse.GetButton(0);
        }

        public void DebugPrintStats()
        {
            Debug.LogError(string.Format("res {0} {1} {2}", Screen.width, Screen.height, Screen.fullScreenMode));
#if!UNITY_WEBGL
            foreach (var display in Display.displays)
            {
                Debug.LogError(string.Format("display {0} {1}x{2} {3}x{4}", display.active, display.systemWidth, display.systemHeight, display.renderingWidth, display.renderingHeight));
            }
#endif
        }

        void Update()
        {
        }

        private void InitData()
        {
            availableResolutions = DisplaySettings.GetResolutions(true);
            resolutionDropdown.ClearOptions();

            List<string> options = new List<string>();

            foreach (Resolution res in availableResolutions)
            {
                if (res.width > 0)
                {
                    string ratio = DisplaySettings.AspectRatio(res);
                    if (ratio != "")
                    {
                        options.Add(String.Format("{0,4}x{1,-4} {2}", res.width, res.height, ratio));
                    }
                    else
                    {
                        options.Add(String.Format("{0,4}x{1,-4}", res.width, res.height));
                    }
                }
                else
                {
                    options.Add(autoResolutionMessage.GetLocalizedString());
                }
            }

            resolutionDropdown.AddOptions(options);
            fpsLimit.maxValue = FPS_LIMITS.Length - 1;
            modified = false;
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.Opened)
            {
                InitData();
                Retranslate();
                LoadOptionsFromSettings();
            }

            if (ev.type == MenuEvent.Type.Closed && modified)
            {
                GetComponentInParent<OptionsMenu>().MarkDirty();
            }
        }

        public void MaybeClose()
        {
            GetComponent<IMenu>().Close();
        }
    }
}
