/*
 * Achievement identifiers, plus a ChangeType enum with the values Add and Max.
 */
namespace NorviVan.Achievements {
    public enum AchieveType {

        // Begin: normal achievements
        Houndwalker,
        Mutantmother,
        Legion,
        Silhouette,
        StoriesFromTheOutbreak,
        HalfCountryHere,
        LeaveNoOneBehind,
        PutVejini,
        TheFullStory,

        /// <summary>
        /// Members take implicit ordinals from 0 in declaration order, so Challenge1 is 9.
        /// Inserting a member above any entry shifts the value of every entry after it.
        /// </summary>
        Challenge1,
        Challenge2,
        Challenge3,
        Challenge4,
        Challenge5,

        DecisivePumeling,
        HeRemainedUnbroken,
        GunFightsAndExplosions,
        NoPlan,
        LifeOfHelpingOthers,
        DontLoseYourHead,
        LookUponMyArt,
        FeelingAlive,
        Nyoom,
        MothersSmile,
        DeepRoar,
        TheNewLandUnderGod,
        Heartbreak,
        NeverGiveUp,
        Eternity,
        Grindset,
        FinalForm,
        UnityForPiece,
        Gallows,
        BrilliantLeader,
        ForbiddenCorners,
        Entertainer,
        Abomination
        // End: normal achievements
    }

    public enum ChangeType {
        Add,
        Max
    }
}
