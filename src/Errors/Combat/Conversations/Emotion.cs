/*
 * Emotions used in conversations. None is 0, which is also the default of an unset field.
 */
namespace NorviVan.Conversations {
    public enum Emotion {
        None, // default
        Anger,
        Fear,
        Pride,
        Shame,
        Sadness,
        Happiness,
        Disgust
    }
}
