/*
 * Identifier constants for the Rewired input system: player, action, category and layout IDs. Each
 * action carries an attribute giving the category and display name it has in Rewired's editor. The
 * numbers must match the Rewired Input Manager data, because code passes them to Rewired to read
 * input. Changing a value here does not change the configured action; it only points code at a
 * different ID.
 */
using Rewired.Dev;

namespace NorviVan.RewiredConsts {
    /// <summary>
    /// Player0 is the gameplay player id. System holds the large id Rewired reserves for its System
    /// player, which is not an ordinary player index.
    /// </summary>
    public static class Player {
        [PlayerIdFieldInfo(friendlyName = "System")]
        public const int System = 9999999;

        [PlayerIdFieldInfo(friendlyName = "Player0")]
        public const int Player0 = 0;
    }

    /// <summary>
    /// Action IDs are neither contiguous nor grouped by number. Values run from 1 to 48, with 6,
    /// 16, 18, 25 and 41 unused here, and categories interleave, so no numeric range enumerates the
    /// actions.
    /// </summary>
    public static class Action {
        /// <summary>
        /// ShowArrows and CopyText are in the Default category, which Category.Default gives as 0.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Show attack arrows")]
        public const int ShowArrows = 5;
        [ActionIdFieldInfo(categoryName = "Default", friendlyName = "Copy text")]
        public const int CopyText = 37;

        /// <summary>
        /// These are UI navigation actions. UICancelPause (36) and UICancel (4) are separate IDs,
        /// so code reading one does not see input bound only to the other.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "UI Horizontal")]
        public const int UIHorizontal = 1;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "UI Vertical")]
        public const int UIVertical = 2;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Select Confirm")]
        public const int UISubmit = 3;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Back")]
        public const int UICancel = 4;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Pause")]
        public const int Pause = 17;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Back Pause")]
        public const int UICancelPause = 36;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Horizontal scroll")]
        public const int ScrollHorizontal = 20;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Vertical scroll")]
        public const int ScrollVertical = 21;

        [ActionIdFieldInfo(categoryName = "UI otheraction", friendlyName = "Next page")]
        public const int NextPage = 14;
        [ActionIdFieldInfo(categoryName = "UI otheraction", friendlyName = "Previous page")]
        public const int PrevPage = 15;

        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "Zoom")]
        public const int Zoom = 7;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "Reset view")]
        public const int ResetView = 8;
        
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "AddNode")]
        public const int AddNode = 9;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "AddWire")]
        public const int AddWire = 10;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "MoveMode")]
        public const int MoveMode = 11;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "SelectMode")]
        public const int SelectMode = 12;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "Delete selection")]
        public const int DeleteObj = 13;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "Reverse edge")]
        public const int ReverseEdge = 24;
        [ActionIdFieldInfo(categoryName = "MapEditor", friendlyName = "SelectExtra")]
        public const int SelectExtra = 32;

        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Journal")]
        public const int Journal = 19;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Show player (on map)")]
        public const int FocusPlayer = 22;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Party window")]
        public const int PartyWindow = 23;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Inspect map")]
        public const int InspectMap = 33;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Inspect UI")]
        public const int InspectUI = 34;

        /// <summary>
        /// The ability slots are not consecutive. Ability1 to Ability4 are 26 to 29, but Ability5
        /// is 31 because 30 is OtherActions. Computing a slot as Ability1 plus an index gives 30
        /// for the fifth slot, which is the wrong action.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Ability 1")]
        public const int Ability1 = 26;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Ability 2")]
        public const int Ability2 = 27;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Ability 3")]
        public const int Ability3 = 28;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Ability 4")]
        public const int Ability4 = 29;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Ability 5")]
        public const int Ability5 = 31;

        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Other actions")]
        public const int OtherActions = 30;

        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Inspect enemies")]
        public const int InspectUnits = 35;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Inspect trinkets")]
        public const int InspectTrinkets = 38;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Inspect timeline")]
        public const int InspectTimeline = 39;
        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "Inspect ability")]
        public const int InspectAbility = 40;

        [ActionIdFieldInfo(categoryName = "Combat", friendlyName = "View status effects")]
        public const int ViewStatusEffects = 42;

        /// <summary>
        /// These Map actions have IDs 43 to 45, apart from the other Map actions at 19 to 34. The
        /// category, not the number, is what groups them.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Force path")]
        public const int MapForcePath = 43;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Map stick X")]
        public const int MapStickX = 44;
        [ActionIdFieldInfo(categoryName = "Map", friendlyName = "Map stick Y")]
        public const int MapStickY = 45;

        /// <summary>
        /// These focus actions sit in the UI category, not in Combat.
        /// </summary>
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Focus combat action")]
        public const int FocusCombatAction = 46;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Focus move horizontal")]
        public const int FocusMoveHorizontal = 47;
        [ActionIdFieldInfo(categoryName = "UI", friendlyName = "Focus move vertical")]
        public const int FocusMoveVertical = 48;
    }

    /// <summary>
    /// Category IDs. UIOther is 5 although it is listed third, so declaration order does not follow
    /// numeric order.
    /// </summary>
    public static class Category {
        public const int Default                                = 0;
        public const int UI                                     = 1;
        public const int UIOther= 5;
        public const int MapEditor                      = 2;
        public const int Map                      = 3;
        public const int Combat                      = 4;
    }

    /// <summary>
    /// Every controller type uses layout 0 as its default layout.
    /// </summary>
    public static class Layout {
        public static class CustomController {
            public const int Default = 0;
        }
        public static class Joystick {
            public const int Default = 0;
        }
        public static class Keyboard {
            public const int Default = 0;
        }
        public static class Mouse {
            public const int Default = 0;
        }
    }
}
