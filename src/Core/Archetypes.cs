using Blackjack;

namespace NorviVan {
    /// <summary>
    /// Values are explicit. Bit 1 picks the character node and bit 0 the flipped variant, e.g.
    /// CharacterFlipped = 2 + 1 = 3. A "-" label prefix marks the flipped variants.
    /// </summary>
    public enum AnimationDirection
    {
        /// <summary>
        /// The global node is flipped if enemy.
        /// The character node plays the animation regardless of direction.
        /// </summary>
        [LabeledEnum("global")] Global = 0,
        /// <summary>
        /// The global node is not flipped.
        /// The character node plays the animation regardless of direction.
        /// </summary>
        [LabeledEnum("-global")] GlobalFlipped = 1,
        /// <summary>
        /// The global node is always right-facing.
        /// The character node is flipped if enemy.
        /// </summary>
        [LabeledEnum("character")] Character = 2,
        /// <summary>
        /// The global node is always right-facing.
        /// The character node is not flipped.
        /// </summary>
        [LabeledEnum("-character")] CharacterFlipped = 3
    }
}
