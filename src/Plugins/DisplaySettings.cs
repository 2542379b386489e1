/*
 * Builds the list of screen resolutions offered to the player, labels them by aspect ratio, and
 * pushes an Options set into Unity's Screen, QualitySettings, Application and Cursor state.
 * GetCurrentState reads the live state back into the same Options shape. A width and height of 0
 * stand for the automatic choice, which GetResolutions places at index 0 and ApplyGraphicSettings
 * resolves to the display's own size or leaves alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NorviVan {
    public static class DisplaySettings {
        /// <summary>
        /// The binary layout is fixed by field order, bool, int, int, bool, int, so Read and Write
        /// must change together.
        /// </summary>
        public struct Options : IIxnenexSerializable {
            public bool fullScreen;
            public int width;
            public int height;
            public bool vsync;
            public int fpsLimit;

            public void Read(BinaryReader reader, int saveVer) {
                fullScreen = reader.ReadBoolean();
                width = reader.ReadInt32();
                height = reader.ReadInt32();
                vsync = reader.ReadBoolean();
                fpsLimit = reader.ReadInt32();
            }

            public void Write(BinaryWriter writer) {
                writer.Write(fullScreen);
                writer.Write(width);
                writer.Write(height);
                writer.Write(vsync);
                writer.Write(fpsLimit);
            }
        }

        /// <summary>
        /// Width and height of 0 select the automatic resolution entry rather than a real size.
        /// </summary>
        public static readonly Options DEFAULT_OPTIONS = new Options 
        { 
            fullScreen= true, 
            width = 0, 
            height = 0, 
            vsync = true, 
            fpsLimit = 60 
        };

        /// <summary>
        /// Compacts the list in place, merging only consecutive entries with the same width and
        /// height and keeping the last of each run; refresh rate is not compared. Example: [0x0,
        /// 800x600@60, 800x600@75, 1024x768] becomes [0x0, 800x600@75, 1024x768], while equal sizes
        /// separated by another entry both survive.
        /// </summary>
        public static void MakeResolutionsUnique(List<Resolution> resolutions)
        {
            if (resolutions.Count < 2)
                return;
            // Iterate over the list, copying unique element to the list base.
            int current_length = 1;
            for (int index = 1; index < resolutions.Count; index++)
            {
                if (resolutions[index].width != resolutions[current_length - 1].width || resolutions[index].height != resolutions[current_length - 1].height)
                    resolutions[current_length++] = resolutions[index];  // Copy distinct element
                else
                    resolutions[current_length - 1] = resolutions[index];    // Keep only the last version of resolution for given width/height combo.
            }
            if (current_length != resolutions.Count) // Ensure we are reducing the list size.
                resolutions.RemoveRange(current_length, resolutions.Count - current_length);   // Remove unused items at the end to reduce list size
        }

        public static List<Resolution> GetResolutions(bool uniqueResolutionsOnly = true){
            var resolutions = new List<Resolution>();
            // Add auto choice first
            resolutions.Add(new Resolution{width = 0, height = 0});
            foreach (var resolution in Screen.resolutions){
                resolutions.Add(resolution);
            }
            // The current window size and each display's native size are added if absent, so they
            // can be selected even when Screen.resolutions omits them.
            AddMissingResolution(resolutions, Screen.width, Screen.height);
            foreach (var display in Display.displays){
                AddMissingResolution(resolutions, display.systemWidth, display.systemHeight);
            }
            
            if (uniqueResolutionsOnly){
                MakeResolutionsUnique(resolutions);
            }
            return resolutions;
        }

        private static void AddMissingResolution(List<Resolution> resolutions, int width, int height){
            foreach (var resolution in resolutions){
                if (resolution.width == width && resolution.height == height){
                    return;
                }
            }
            // Inserting at 1 keeps the automatic 0x0 entry first and places the new size ahead of
            // the Screen.resolutions entries.
            resolutions.Insert(1, new Resolution() {width = width, height = height});
        }

        /// <summary>
        /// True only when both sides are exact multiples with the same factor. Example: 1920x1080
        /// gives 1920/16 = 120 and 1080/9 = 120, so it has 16:9; 1366x768 fails because 1366 is not
        /// divisible by 16.
        /// </summary>
        public static bool HasRatio(int rw, int rh, Resolution r){
            return r.height % rh == 0 && r.width % rw == 0 && (r.height / rh) == (r.width / rw);
        }

        public static string AspectRatio(Resolution resolution){
            // 16:10 is tested first; 0x0 passes every test with quotient 0, so it is labelled
            // 16:10.
            if (HasRatio(16, 10, resolution)){
                return "16:10";
            }
            if (HasRatio(16, 9, resolution)){
                return "16:9";
            }
            if (HasRatio(4, 3, resolution)){
                return "4:3";
            }
            return "";
        }

        /// <summary>
        /// On the initial call a size of 0 only sets the fullscreen flag; on later calls a size of
        /// 0 expands fullscreen to the main display's native size, or just leaves fullscreen when
        /// windowed.
        /// </summary>
        public static void ApplyGraphicSettings(Options settings, bool initial = false){
            if (initial) {// If we are loading settings for first time, set resolution to window resolution
                if (settings.width > 0)
                    Screen.SetResolution(settings.width, settings.height, settings.fullScreen);
                else Screen.fullScreen = settings.fullScreen; //otherwise ensure that fullscreen is set.
            } else if (settings.width > 0) {// Normal option
                Screen.SetResolution(settings.width, settings.height, settings.fullScreen);
            } else if (settings.fullScreen) {// If set to full screen push to biggest resolution possible
                if (Screen.width > Display.main.systemWidth)// If Screen is already set to a larger width, don't change the resoluton
                    Screen.SetResolution(Screen.width, Screen.height, settings.fullScreen);
                else
                    Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, settings.fullScreen);
            } else {
                Screen.fullScreen = false;
            }

            // vsync: 0 disabled, 1 = every v-blank
            QualitySettings.vSyncCount = (settings.vsync ? 1 : 0);
            // A limit of 0 or below becomes -1, Unity's value for the platform default frame rate.
            Application.targetFrameRate = settings.fpsLimit > 0? settings.fpsLimit : -1;
        }

        /// <summary>
        /// Reports the actual window size, so the automatic 0x0 choice is not kept, and fpsLimit
        /// reads -1 after an unlimited setting.
        /// </summary>
        public static Options GetCurrentState() {
            return new Options {
                width = Screen.width,
                height = Screen.height,
                fullScreen = Screen.fullScreen,
                fpsLimit = Application.targetFrameRate,
                vsync = (QualitySettings.vSyncCount > 0)
            };
        }

        /// <summary>
        /// The cursor is confined only when locking is wanted and the game is fullscreen; every
        /// other combination frees it.
        /// </summary>
        public static void ApplyCursorLock(bool cursorLock, bool fullScreen)
        {
            if (cursorLock)
                Cursor.lockState = fullScreen ? CursorLockMode.Confined : CursorLockMode.None;
            else
                Cursor.lockState = CursorLockMode.None;
        }

        public static void ApplyCursorOptions(bool cursorLock){
            ApplyCursorLock(cursorLock, Screen.fullScreen);
        }
    }
}
