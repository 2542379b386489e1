/*
 * Tracks a character's emotions as signed counters on paired scales, positive for the base emotion
 * and negative for its opposite. AdjustEmotion finds a scale from either of its emotions, creates
 * the counter on first use, clamps the move to the scale's bounds and reports it.
 * getActiveEmotions turns the counters back into named emotions with their magnitudes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorviVan.Conversations {
  /// <summary>
  /// Result of one adjustment: both values are magnitudes, and emotion stays None when the
  /// magnitude did not change.
  /// </summary>
  public class EmotionChangeRecord {
    public Emotion emotion;
    public int oldValue;
    public int newValue;

    public EmotionChangeRecord() {
      emotion = Emotion.None;
      oldValue = 0;
      newValue = 0;
    }
  }

  public class EmotionCounter : IIxnenexSerializable {
    public int totalPoints { get; private set; }

    public void Write(BinaryWriter writer) {
      writer.Write(totalPoints);
    }

    public void Read(BinaryReader reader, int saveVer) {
      totalPoints = reader.ReadInt32();
    }

    /// <summary>
    /// Clamps only the upper end; Subtract does the same for the lower end.
    /// </summary>
    public void Add(int points, int maxValue = int.MaxValue) {
      totalPoints += points;
      if (totalPoints > maxValue) {
        totalPoints = maxValue;
      }
    }

    public void Subtract(int point, int minValue = int.MinValue) {
      totalPoints -= point;
      if (totalPoints < minValue) {
        totalPoints = minValue;
      }
    }

    public void SetPointValue(int value) {
      totalPoints = value;
    }
  }

  public class CharacterEmotionGroup : IIxnenexSerializable {
    public Dictionary<Emotion, EmotionCounter> emotionalValues = new();
    private const int STANDARD_EMOTION_MAX = 3;

    // define the max and min of each emotional scale and whether the extreme ends of the scale is linked to another emotion or not
    public static readonly OppositeEmotionRange[] emotionTrackers = {
      new(Emotion.Anger, Emotion.Fear, -STANDARD_EMOTION_MAX, STANDARD_EMOTION_MAX),
      new(Emotion.Disgust, Emotion.None, 0, STANDARD_EMOTION_MAX),
      new(Emotion.Happiness, Emotion.Sadness, -STANDARD_EMOTION_MAX, STANDARD_EMOTION_MAX),
      new(Emotion.Pride, Emotion.Shame, -STANDARD_EMOTION_MAX, STANDARD_EMOTION_MAX)
    };

    /// <summary>
    /// One scale: counters above neutralVal name baseEmotion and counters below it name
    /// oppositeEmotion; every listed scale uses 0 as both its starting and neutral value.
    /// </summary>
    public class OppositeEmotionRange {
      public Emotion baseEmotion;
      public Emotion oppositeEmotion;
      public int minVal;
      public int startingVal;
      public int neutralVal;
      public int maxVal;

      public OppositeEmotionRange(Emotion _baseEmotion, Emotion _oppositeEmotion, int _minVal,
        int _maxVal, int _startingVal = 0, int _neutralVal = 0) {
        baseEmotion = _baseEmotion;
        oppositeEmotion = _oppositeEmotion;
        minVal = _minVal;
        startingVal = _startingVal;
        neutralVal = _neutralVal;
        maxVal = _maxVal;
      }
    }

    /// <summary>
    /// Matches either end of a scale, so Fear and Anger both return the Anger scale; None and
    /// unlisted emotions return null.
    /// </summary>
    public static OppositeEmotionRange GetEmotionRange(Emotion lookupEmotion) {
      if (lookupEmotion == Emotion.None) {
        return null;
      }

      foreach (var emotionMax in emotionTrackers) {
        if (emotionMax.baseEmotion == lookupEmotion || emotionMax.oppositeEmotion == lookupEmotion) {
          return emotionMax;
        }
      }

      return null;
    }

    public void Read(BinaryReader reader, int saveVer) {
      // Saves before version 19 hold no emotion data, so nothing is read and the counters start
      // empty.
      if (saveVer < 19) {
        emotionalValues = new Dictionary<Emotion, EmotionCounter>();
        return;
      }
      
      emotionalValues = reader.ReadSerializableDict<Emotion, EmotionCounter>(saveVer, int.MaxValue);
    }

    public void Write(BinaryWriter writer) {
      writer.WriteDict(emotionalValues);
    }

    public EmotionChangeRecord AdjustEmotion(Emotion emotion, int amount = 1) {
      var emotionMax = GetEmotionRange(emotion);
      var emotionRecord = new EmotionChangeRecord();

      if (emotionMax != null) {
        EmotionCounter ec = null;

        // Counters are keyed only by the scale's base emotion, so adjustments to either end share
        // one entry.
        if (emotionalValues.ContainsKey(emotionMax.baseEmotion) == false) {
          ec = new EmotionCounter();
          ec.SetPointValue(emotionMax.startingVal);
          emotionalValues.Add(emotionMax.baseEmotion, ec);
        } else {
          ec = emotionalValues[emotionMax.baseEmotion];
        }

        // Example: an Anger counter at 2 given Fear with amount 3 drops to -1 (it would stop at
        // -3); the record holds 2 and 1 and names Fear because -1 is below neutral.
        if (emotion == emotionMax.baseEmotion) {
          emotionRecord.oldValue = Math.Abs(ec.totalPoints);
          ec.Add(amount, emotionMax.maxVal);
          emotionRecord.newValue = Math.Abs(ec.totalPoints);
        } else {
          emotionRecord.oldValue = Math.Abs(ec.totalPoints);
          ec.Subtract(amount, emotionMax.minVal);
          emotionRecord.newValue = Math.Abs(ec.totalPoints);
        }

        // Only magnitudes are compared, so a capped move such as Anger already at 3 reports no
        // emotion, and so does a swing from 1 to -1.
        if (emotionRecord.oldValue != emotionRecord.newValue) {
          if (ec.totalPoints < emotionMax.neutralVal) {
            emotionRecord.emotion = emotionMax.oppositeEmotion;
          } else {
            emotionRecord.emotion = emotionMax.baseEmotion;
          }
        }
      }

      return emotionRecord;
    }

    /// <summary>
    /// Reports each counter that is off neutral under the emotion of the side it sits on, with its
    /// magnitude; for example Happiness at -2 yields Sadness 2.
    /// </summary>
    public Dictionary<Emotion, int> getActiveEmotions() {
      var activeEmotions = new Dictionary<Emotion, int>();

      foreach (var keyValuePairEmotion in emotionalValues) {
        var emotionMax = GetEmotionRange(keyValuePairEmotion.Key);
        var em = keyValuePairEmotion.Value;
        
        if (em.totalPoints != emotionMax.neutralVal) {
          if (em.totalPoints < emotionMax.neutralVal) {
            // A value below neutral on a scale with no opposite, such as Disgust, is left out.
            if (emotionMax.oppositeEmotion != Emotion.None) {
              activeEmotions.Add(emotionMax.oppositeEmotion, Math.Abs(em.totalPoints));
            }
          } else {
            if (emotionMax.baseEmotion != Emotion.None) {
              activeEmotions.Add(emotionMax.baseEmotion, Math.Abs(em.totalPoints));
            }
          }
        }
      }

      return activeEmotions;
    }
  }
}
