using UnityEngine;
using UnityEngine.Serialization;
using Blackjack;

namespace NorviVan
{
    /// <summary>
    /// Specifies the type and mode of animation to play when a position on a character is played.
    /// </summary>
    [Documentable("Glitch System")] public enum CombatAnimationPosition
    {
        /// <summary>
        /// Defines an animation on the source as the user
        /// </summary>
        [LabeledEnum("User")] Source = 0,
        /// <summary>
        /// Defines an animation on the target as the recipient
        /// </summary>
        [LabeledEnum("Target")] Target = 1,
        /// <summary>
        /// The default context for the type of the animation
        /// </summary>
        [LabeledEnum("Default")] Default = 2
    }
}
