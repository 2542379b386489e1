/*
 * Finds the icon name for a Rewired controller element. A hardware GUID selects a
 * ControllerImageMapping, either directly or through ControllerMapping redirects that can renumber
 * the key. The element id is then looked up through that mapping's parents and id swaps. For
 * hardware without its own table, the element goes through Rewired's gamepad template, first via
 * the controller's own template targets and then via each map category's template map. It is then
 * looked up in a PlayStation- or Xbox-style fallback chosen from the controller name. GetActionMap
 * picks the element bound to an action, and GetControllerImageName turns it into an image name.
 */
using System;
using System.Collections.Generic;
using NorviVan;
using DG.Tweening.Plugins.Core.PathCore;
using Rewired;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace NorviVan {
public static class ControllerMappings {

    /// <summary>
    /// Icon names for one element. imagePos and imageNegative are optional per-direction overrides
    /// read by GetImage, and stick is set true on entries 0 to 3 of the base tables.
    /// </summary>
    public class KeyDescription {
        public string imageName;
        public string imagePos;
        public string imageNegative;

        public bool stick;

        public KeyDescription(string image, bool stick = false) {
            imageName = image;
            this.stick = stick;
        }

        public KeyDescription(string image, string imagePos, string imageNegative, bool stick = false) {
            imageName = image;
            this.imagePos = imagePos;
            this.imageNegative = imageNegative;
            this.stick = stick;
        }


        /// <summary>
        /// Falls back to imageName when the direction has no override or when range is neither
        /// Positive nor Negative. Every table entry here uses the single-image constructor, so
        /// these entries always yield imageName.
        /// </summary>
        public string GetImage(AxisRange range) {
            if (range == AxisRange.Positive && !String.IsNullOrEmpty(imagePos)) {
                return imagePos;
            }

            if (range == AxisRange.Negative && !String.IsNullOrEmpty(imageNegative)) {
                return imageNegative;
            }

            return imageName;
        }
    }

    private const string JOYCON_L_GUID = "3eb01142-da0e-4a86-8ae8-a15c2b1f2a04";
    private const string JOYCON_R_GUID = "605dc720-1b38-473d-a459-67d5857aa6ea";
    private const string JOYCON_BOTH_GUID = "521b808c-0248-4526-bc10-f1d16ee76bf1";
    private const string JOYCON_HANDHELD_GUID = "1fbdd13b-0795-4173-8a95-a2a75de9d204";
    private const string JOYCON_PRO_GUID = "7bf3154b-9db8-4d52-950f-cd0eed8a5819";
    private const string XBOX_360_GUID = "d74a350e-fe8b-4e9e-bbcd-efff16d34115";
    private const string XBOX_ONE_GUID = "19002688-7406-4f4a-8340-8d25335406c8";

    private static readonly Guid JOYCON_L_GUID_STRUCT = new Guid(JOYCON_BOTH_GUID);
    private static readonly Guid JOYCON_R_GUID_STRUCT = new Guid(JOYCON_R_GUID);
    private static readonly Guid JOYCON_BOTH_GUID_STRUCT = new Guid(JOYCON_BOTH_GUID);
    private static readonly Guid JOYCON_HANDHELD_GUID_STRUCT = new Guid(JOYCON_HANDHELD_GUID);
    private static readonly Guid JOYCON_PRO_GUID_STRUCT = new Guid(JOYCON_PRO_GUID);
    private static readonly Guid XBOX_360_GUID_STRUCT = new Guid(XBOX_360_GUID);
    private static readonly Guid XBOX_ONE_GUID_STRUCT = new Guid(XBOX_ONE_GUID);
    /// <summary>
    /// Passed to GetControllerTemplateMapInstance in the last fallback step of the element-based
    /// GetControllerImages.
    /// </summary>
    private static readonly Guid GAMEPAD_TEMPLATE_GUID_STRUCT = new Guid("83b427e4-086f-47f3-bb06-be266abd1ca5");

    /// <summary>
    /// Static readonly fields are initialised in textual order, so each parent table must be
    /// declared above any table built on it. A parent declared below would still be null when the
    /// child is constructed, and lookups would stop at the child.
    /// </summary>
    private static readonly ControllerImageMapping XBOX_360_IMAGE = new ControllerImageMapping(new() {
        {0, new KeyDescription("mixed_l3", true)},
        {1, new KeyDescription("mixed_l3", true)},
        {2, new KeyDescription("mixed_r3", true)},
        {3, new KeyDescription("mixed_r3", true)},
        {4, new KeyDescription("mixed_lt",false)},
        {5, new KeyDescription("mixed_rt",false)},
        {6, new KeyDescription("mixed_xbox_a", false)},
        {7, new KeyDescription("mixed_xbox_b", false)},
        {8, new KeyDescription("mixed_xbox_x", false)},
        {9, new KeyDescription("mixed_xbox_y", false)},
        {10, new KeyDescription("mixed_lb", false)},
        {11, new KeyDescription("mixed_rb", false)},
        {12, new KeyDescription("mixed_back", false)},
        {13, new KeyDescription("mixed_start", false)},
        {22, new KeyDescription("mixed_x", false)},
        {14, new KeyDescription("mixed_l3", false)},
        {15, new KeyDescription("mixed_r3", false)},
        {16, new KeyDescription("mixed_dpad_up", false)},
        {17, new KeyDescription("mixed_dpad_right", false)},
        {18, new KeyDescription("mixed_dpad_down", false)},
        {19, new KeyDescription("mixed_dpad_left", false)},
        {20, new KeyDescription("mixed_l3", false)},
        {21, new KeyDescription("mixed_r3", false)},
    });

    /// <summary>
    /// Overrides only ids 12 and 13; with no idSwaps, every other id reaches XBOX_360_IMAGE
    /// unchanged. Both the 360 and One GUIDs use this table.
    /// </summary>
    private static readonly ControllerImageMapping XBOX_ONE_IMAGE = new ControllerImageMapping(XBOX_360_IMAGE, new() {
        {12, new KeyDescription("mixed_xbox_view", false)},
        {13, new KeyDescription("mixed_menu", false)},
    }, null);
    /// <summary>
    /// Renumbers template element ids into the Xbox table's ids. Example: id 4 swaps to 6,
    /// XBOX_ONE_IMAGE has no 6, and XBOX_360_IMAGE returns "mixed_xbox_a". Ids 6 and 9 swap to -1,
    /// which no table holds, so their lookup fails.
    /// </summary>
    private static readonly ControllerImageMapping FALLBACK_IMAGE_XBOX = new ControllerImageMapping(XBOX_ONE_IMAGE, null,
        new Dictionary<int, int> {
            {0, 0},
            {1, 1},
            {2, 2},
            {3, 3},
            {4, 6},
            {5, 7},
            {6, -1},
            {7, 8},
            {8, 9},
            {9, -1},
            {10, 10},
            {11, 4},
            {12, 11},
            {13, 5},
            {14, 12},
            {15, 13},
            {16, 22},
            {17, 14},
            {18, 15},
            {19, 16},
            {20, 17},
            {21, 18},
            {22, 19},
            {23, 20},
            {24, 21},
            {25, 16},
        });

    /// <summary>
    /// Entry 14 has an empty image name, so looking it up succeeds but still yields "" as the name.
    /// </summary>
    private static readonly ControllerImageMapping PS4_IMAGE = new ControllerImageMapping(new() {
        {0, new KeyDescription("mixed_l3",true)},
        {1, new KeyDescription("mixed_l3", true)},
        {2, new KeyDescription("mixed_r3", true)},
        {3, new KeyDescription("mixed_r3", true)},
        {6, new KeyDescription("mixed_ps_x", false)},
        {7, new KeyDescription("mixed_ps_o", false)},
        {8, new KeyDescription("mixed_ps_square", false)},
        {9, new KeyDescription("mixed_ps_triangle", false)},
        {10, new KeyDescription("mixed_ps_l1", false)},
        {4, new KeyDescription("mixed_ps_l2", false)},
        {11, new KeyDescription("mixed_ps_r1", false)},
        {5, new KeyDescription("mixed_ps_r2", false)},
        {12, new KeyDescription("mixed_ps_share", false)},
        {13, new KeyDescription("mixed_menu", false)},
        {14, new KeyDescription("", false)},
        {15, new KeyDescription("mixed_keyboard", false)},
        {16, new KeyDescription("mixed_l3",false)},
        {17, new KeyDescription("mixed_r3",false)},
        {18, new KeyDescription("mixed_dpad_up", false)},
        {19, new KeyDescription("mixed_dpad_right", false)},
        {20, new KeyDescription("mixed_dpad_down", false)},
        {21, new KeyDescription("mixed_dpad_left", false)},
        {22, new KeyDescription("mixed_l3",false)},
        {23, new KeyDescription("mixed_r3",false)},
    });

    /// <summary>
    /// Adds only id 24, with an empty image name; everything else is answered by PS4_IMAGE.
    /// </summary>
    private static readonly ControllerImageMapping PS5_IMAGE = new ControllerImageMapping(PS4_IMAGE, new() {
        {24, new KeyDescription("", false)},
    }, null);

    /// <summary>
    /// Plays the same role as the Xbox fallback but over the PS5 chain. Example: id 17 swaps to 16,
    /// PS5_IMAGE has no 16, and PS4_IMAGE returns "mixed_l3".
    /// </summary>
    private static readonly ControllerImageMapping FALLBACK_IMAGE_PSX = new ControllerImageMapping(PS5_IMAGE, null,
        new Dictionary<int, int> {
            {0, 0},
            {1, 1},
            {2, 2},
            {3, 3},
            {4, 6},
            {5, 7},
            {6, -1},
            {7, 8},
            {8, 9},
            {9, -1},
            {10, 10},
            {11, 4},
            {12, 11},
            {13, 5},
            {14, 12},
            {15, 13},
            {16, 14},
            {17, 16},
            {18, 17},
            {19, 18},
            {20, 19},
            {21, 20},
            {22, 21},
            {23, 22},
            {24, 23},
            {25, 18},
        });

    /// <summary>
    /// Its own keys are matched against the caller's id before the swap, so 12 and 13 resolve here.
    /// Other ids are renumbered and retried in PS4_IMAGE; for example, id 4 becomes 6 and yields
    /// "mixed_ps_x".
    /// </summary>
    private static readonly ControllerImageMapping PS3_IMAGE = new ControllerImageMapping(PS4_IMAGE, new() {
        {12, new KeyDescription("mixed_back", false)},
        {13, new KeyDescription("mixed_start", false)}
    }, new() {
        {4, 6},
        {5, 7},
        {6, 8},
        {7, 9},
        {8, 10},
        {9, 4},
        {10,11},
        {11, 5},
        {15,16},
        {16,17},
        {17,18},
        {18,19},
        {19,20},
        {20,21},
        {21,22},
        {22,23},
    });

    /// <summary>
    /// Its keys are empty, so every id passes on, and swaps chain across levels. Example: 14
    /// becomes 15 here, PS3_IMAGE turns 15 into 16, and PS4_IMAGE returns "mixed_l3".
    /// </summary>
    private static readonly ControllerImageMapping PS2_IMAGE = new ControllerImageMapping(PS3_IMAGE, new() {
    }, new() {
        {14, 15},
        {15,16},
        {16,17},
        {17,18},
        {18,19},
        {19,20},
        {20,21},
        {21,22},
    });

    /// <summary>
    /// Reached directly by its own GUID and, through controllerMappings, by the handheld GUID.
    /// </summary>
    private static readonly ControllerImageMapping SWITCH_BOTHJOYCON_IMAGE = new ControllerImageMapping(new() {
        {0, new KeyDescription("mixed_l3",true)},
        {1, new KeyDescription("mixed_l3", true)},
        {2, new KeyDescription("mixed_r3", true)},
        {3, new KeyDescription("mixed_r3", true)},
        {4, new KeyDescription("NSW_B_B", false)},
        {5, new KeyDescription("NSW_B_A", false)},
        {6, new KeyDescription("NSW_B_Y", false)},
        {7, new KeyDescription("NSW_B_X", false)},
        {8, new KeyDescription("NSW_B_L", false)},
        {9, new KeyDescription("NSW_B_R", false)},
        {10, new KeyDescription("NSW_B_ZL", false)},
        {11, new KeyDescription("NSW_B_ZR", false)},
        {12, new KeyDescription("NSW_B_MINUS", false)},
        {13, new KeyDescription("NSW_B_PLUS", false)},
        {14, new KeyDescription("NSW_B_CAPTURE", false)},
        {15, new KeyDescription("NSW_B_HOME", false)},

        {16, new KeyDescription("mixed_l3",false)},
        {17, new KeyDescription("mixed_r3",false)},
        {18, new KeyDescription("NSW_B_UP",false)},
        {19, new KeyDescription("NSW_B_RIGHT",false)},
        {20, new KeyDescription("NSW_B_DOWN",false)},
        {21, new KeyDescription("NSW_B_LEFT",false)},
        {22, new KeyDescription("mixed_l3",false)},
        {23, new KeyDescription("mixed_r3",false)},
        {24, new KeyDescription("NSW_B_SL",false)},
        {25, new KeyDescription("NSW_B_SR", false)},
        {26, new KeyDescription("NSW_B_SL",false)},
        {27, new KeyDescription("NSW_B_SR", false)},
    });

    /// <summary>
    /// Replaces only ids 12, 13 and 18 to 21; all other ids come from SWITCH_BOTHJOYCON_IMAGE.
    /// </summary>
    private static readonly ControllerImageMapping SWITCH_PRO_IMAGE = new ControllerImageMapping(
        SWITCH_BOTHJOYCON_IMAGE, new() {
            {12, new KeyDescription("NSW_B_MINUSPRO", false)},
            {13, new KeyDescription("NSW_B_PLUSPRO", false)},
            {18, new KeyDescription("NSW_B_DPAD_UP",false)},
            {19, new KeyDescription("NSW_B_DPAD_RIGHT",false)},
            {20, new KeyDescription("NSW_B_DPAD_DOWN",false)},
            {21, new KeyDescription("NSW_B_DPAD_LEFT",false)},
    }, null);

    /// <summary>
    /// Follows redirects in controllerMappings until the GUID has an image table, remapping key at
    /// each hop. It fails with both outputs null if a GUID is in neither dictionary or a remap
    /// gives a negative key. Once a table is found, resultImageMapping is set even if the key is
    /// absent, which the element overload uses to tell known hardware from unknown. Example: the
    /// handheld GUID redirects to the both-Joy-Con GUID with identity keys, so key 13 gives
    /// "NSW_B_PLUS".
    /// </summary>
    public static bool GetControllerImages(Guid hardwareGuid, int key, out ControllerImageMapping resultImageMapping, out KeyDescription resultKey) {
        ControllerImageMapping imageMapping = null;
        while (!controllerImageMappings.TryGetValue(hardwareGuid, out imageMapping)) {
            ControllerMapping mapping;
            if (!controllerMappings.TryGetValue(hardwareGuid, out mapping)) {
                resultImageMapping = null;
                resultKey = null;
                return false;
            }

            key = mapping.MapKey(key);
            if (key < 0) {
                resultImageMapping = null;
                resultKey = null;
                return false;
            }
            hardwareGuid = mapping.mappedGui;
        }
        resultImageMapping = imageMapping;
        return imageMapping.KeyDescription(key,out resultKey);
    }

    /// <summary>
    /// Returns null if action, player or the resolved controller is null. Among the element maps
    /// bound to the action, a button whose axisContribution equals range replaces any earlier pick.
    /// The first positive-pole map is taken only while nothing is picked. Example: with range
    /// Negative and maps [positive axis, negative button], the axis is picked first and then
    /// replaced by the button.
    /// </summary>
    public static ActionElementMap GetActionMap(Player player, InputAction action, Pole range = Pole.Positive) {
        if (action == null || player == null) return null;
        var controller = SingletonTemplate<ControllerEngine>.instance.GetController(player, player.id, false);
        ActionElementMap resultMap = null;
        if (controller != null) {
            foreach (var map in player.controllers.maps.ElementMapsWithAction(controller, action.id, false)) {
                if ((map.axisContribution == range && map.elementType == ControllerElementType.Button) ||
                    (resultMap == null && map.axisContribution == Pole.Positive)) {
                    resultMap = map;
                }
            }
        }

        return resultMap;
    }

    /// <summary>
    /// Takes the first template element map with the same action id and looks its element
    /// identifier up in the fallback table for that controller. resultImageMapping is set even when
    /// the key isn't found.
    /// </summary>
    private static bool TemplateImageMapping(ControllerTemplateMap map, ActionElementMap actionMap, out ControllerImageMapping resultImageMapping, out KeyDescription resultKey) {
        if (map.ElementMaps != null) {
            foreach (var templateElementMap in map.ElementMaps) {
                if (templateElementMap.actionId == actionMap.actionId) {
                    resultImageMapping = FallbackImageMapping(actionMap.controllerMap.controller);
                    return resultImageMapping.KeyDescription(templateElementMap.elementIdentifierId, out resultKey);
                }
            }
        }
        resultImageMapping = null;
        resultKey = null;
        return false;
    }

    /// <summary>
    /// The name is lower-cased, so the match ignores case; a null controller or an unmatched name
    /// gets the Xbox fallback.
    /// </summary>
    private static ControllerImageMapping FallbackImageMapping(Controller controller) {
        if (controller != null) {
            var name = controller.name.ToLower();
            if (name.Contains("dualshock") || name.Contains("sony") || name.Contains("dualsense")) return FALLBACK_IMAGE_PSX;
        }
        return FALLBACK_IMAGE_XBOX;
    }

    /// <summary>
    /// Tries, in order: the hardware GUID tables, then the controller's gamepad template targets,
    /// then each category's gamepad template map. It returns on the first success. A null element
    /// fails at once.
    /// </summary>
    public static bool GetControllerImages(ActionElementMap elementMap, out ControllerImageMapping resultImageMapping, out KeyDescription resultKey) {
        if (elementMap == null) {
            resultImageMapping = null;
            resultKey = null;
            return false;
        }

        resultImageMapping = null;
        if (GetControllerImages(elementMap.controllerMap.controller.hardwareTypeGuid, elementMap.elementIdentifierId, out resultImageMapping, out resultKey)) {
            return true;
        }

        // A non-null mapping here means the hardware has its own table but lacks this element, so
        // the template steps are skipped. The touch controller's empty table always ends here.
        if (resultImageMapping != null) {
            resultKey = null;
            return false;
        }

        var player = elementMap.controllerMap.player;
        var template = elementMap.controllerMap.controller.GetTemplate<IGamepadTemplate>();
        // Only the first element target is tried; if it has no target, the category template maps
        // are used instead.
        if (template != null) {
            var target = new ControllerElementTarget(elementMap);
            var targets = new List<ControllerTemplateElementTarget>();
            template.GetElementTargets(target, targets);
            if (targets.Count > 0) {
                if (targets[0].hasTarget) {
                    resultImageMapping = FallbackImageMapping(elementMap.controllerMap.controller);
                    return resultImageMapping.KeyDescription(targets[0].element.id, out resultKey);
                }
            }
        }

        // Visits categories in the order ReInput.mapping lists them and stops at the first
        // template map with an element bound to the same action.
        foreach (var category in ReInput.mapping.MapCategories) {
            var map = ReInput.mapping.GetControllerTemplateMapInstance(GAMEPAD_TEMPLATE_GUID_STRUCT, category.id, 0);
            if (map != null) {
                if (TemplateImageMapping(map, elementMap, out resultImageMapping, out resultKey)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hardware with its own table; finding a GUID here ends the redirect loop in the GUID-based
    /// GetControllerImages.
    /// </summary>
    private static readonly Dictionary<Guid, ControllerImageMapping> controllerImageMappings = new Dictionary<Guid, ControllerImageMapping> {
        {ControllerEngine.CUSTOM_TOUCH_CONTROLLER_GUID, new ControllerImageMapping(new Dictionary<int, KeyDescription>())},
        {JOYCON_PRO_GUID_STRUCT , SWITCH_PRO_IMAGE},
        {JOYCON_BOTH_GUID_STRUCT , SWITCH_BOTHJOYCON_IMAGE},
        {XBOX_360_GUID_STRUCT , XBOX_ONE_IMAGE},
        {XBOX_ONE_GUID_STRUCT , XBOX_ONE_IMAGE},
        {new Guid("5286706d-19b4-4a45-b635-207ce78d8394") , PS5_IMAGE},
        {new Guid("cd9718bf-a87a-44bc-8716-60a0def28a9f") , PS4_IMAGE},
        {new Guid("71dfe6c8-9e81-428f-a58e-c7e664b7fbed") , PS3_IMAGE},
        {new Guid("c3ad3cad-c7cf-4ca8-8c2e-e3df8d9960bb") , PS2_IMAGE},
    };

    /// <summary>
    /// Redirects for hardware without its own table. Each entry names the GUID to look up next and,
    /// optionally, a key renumbering.
    /// </summary>
    private static readonly Dictionary<Guid, ControllerMapping> controllerMappings = new Dictionary<Guid, ControllerMapping> {
        {JOYCON_HANDHELD_GUID_STRUCT, new ControllerMapping(JOYCON_BOTH_GUID_STRUCT)},
    };

    /// <summary>
    /// A lookup table that may derive from a parent: ids missing from keys can be renumbered by
    /// idSwaps and are then retried in the parent.
    /// </summary>
    public class ControllerImageMapping {
        public string stickBase;
        public string stickImage;
        
        private Dictionary<int, KeyDescription> keys;
        private Dictionary<int, int> idSwaps;

        private ControllerImageMapping parentMapping;

        public ControllerImageMapping(Dictionary<int, KeyDescription> keys) {
            this.keys = keys;
        }

        public ControllerImageMapping(ControllerImageMapping parentMapping, Dictionary<int, KeyDescription> keys,
            Dictionary<int, int> idSwaps) {
            this.parentMapping = parentMapping;
            this.keys = keys;
            this.idSwaps = idSwaps;
        }

        /// <summary>
        /// At each level, keys is checked before idSwaps, so a level's own keys answer the incoming
        /// id while its swap only affects parent levels. An id with no swap passes up unchanged,
        /// and the walk fails after the root.
        /// </summary>
        public bool KeyDescription(int id, out KeyDescription result) {
            for (ControllerImageMapping current = this; current != null; current = current.parentMapping) {
                if (current.keys != null) {
                    if (current.keys.TryGetValue(id,out result)) 
                        return true;
                }

                if (current.idSwaps != null) {
                    int newId;
                    if (current.idSwaps.TryGetValue(id,out newId)) {
                        id = newId;
                    }
                }
            }

            result = null;
            return false;
        }
    }

    public class ControllerMapping {
        public Guid mappedGui;
        public int[] mappedKeys;

        public ControllerMapping(Guid mappedGui) {
            this.mappedGui = mappedGui;
        }
        
        /// <summary>
        /// No key table, whether null or empty, means keys pass through unchanged.
        /// </summary>
        public bool IsIdentity() => mappedKeys == null || mappedKeys.Length == 0;

        /// <summary>
        /// Uses key as an index into mappedKeys. For example, {5, 7} maps 1 to 7, while 2 or any
        /// negative key gives -1, which GetControllerImages treats as no image.
        /// </summary>
        public int MapKey(int key) {
            if (IsIdentity()) return key;
            if (key >= 0 && key < mappedKeys.Length) return mappedKeys[key];
            return -1;
        }
    }

    /// <summary>
    /// Returns imageName whatever the axis direction. It returns "" for a null element, a failed
    /// lookup, or an entry whose image name is itself empty.
    /// </summary>
    public static string GetControllerImageName(ActionElementMap element) {
        if (element == null) return "";
        if (GetControllerImages(element, out var image, out var key)) {
            return key.imageName;
        }

        return "";
    }
}

}
