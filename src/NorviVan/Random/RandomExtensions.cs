using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;

namespace NorviVan
{
	public static class RandomExtensions
	{
		/// <summary>
		/// This is a partial Fisher-Yates shuffle. The first count slots end up as a random pick in
		/// random order, and the rest is removed. If count is at least items.Count, the list is
		/// left untouched. Range is inclusive of both ends.
		/// </summary>
		static public void RandomChoice<T>(this IRandomGenerator random, List<T> items, int count)
		{
			if (items.Count > count)
			{
				//Note: no need to shuffle all items because they will be removed anyway
				for (int i = 0; i < count; i++)
				{
					var temp = items[i];
					var rand = random.Range(i, items.Count-1);
					items[i] = items[rand];
					items[rand] = temp;
				}
				items.RemoveRange(count, items.Count - count);			
			}			
		}

		/// <summary>
		/// Picks an index at random, each with a chance proportional to its weight
		/// </summary>
		/// <param name="weights"></param>
		/// <returns>The chosen index, or -1 if none was chosen</returns>
		static public int WeightedRandom(this IRandomGenerator random, List<int> weights)
		{
			int totalWeight = 0;

			foreach (var w in weights)
			{
				totalWeight += w;
			}

			// rand falls in 0..total-1. With weights {2,3}, rand 0-1 picks index 0 and rand 2-4
			// picks index 1. If every weight is zero, no running sum exceeds rand, so -1 is
			// returned.
			var rand = random.Range(0, totalWeight - 1);

			totalWeight = 0;
			int result = 0;
			foreach (var w in weights)
			{
				totalWeight += w;

				if (totalWeight > rand)
					return result;

				result += 1;
			}

			return -1;
		}
		
		static public T RandomElement<T>(this IRandomGenerator random, IReadOnlyList<T> list, T defaultValue = default)
		{
			if (list.Count == 0)
				return defaultValue;	

			// The upper bound is inclusive, so Count-1 is the last index.
			return list[random.Range(0, list.Count-1)];
		}

		static public float NormalFloat(this IRandomGenerator random)
		{
			//Base BoxMullerTransform() on https://stackoverflow.com/questions/9800192/random-number-generator-that-produces-a-power-law-distribution           
			//and https://en.wikipedia.org/wiki/Box%E2%80%93Muller_transform
			float u1 = random.Float(); //these are uniform(0,1) random floats
			float u2 = random.Float();
			// Box-Muller: this turns two uniform samples into one standard normal sample. The sine
			// partner is not used.
			return Mathf.Sqrt(Mathf.Max(0,-2.0f * Mathf.Log(u1))) * Mathf.Cos(2.0f * Mathf.PI * u2); //random normal(0,1)                        
		}

		static public float NormalFloat(this IRandomGenerator random, float average, float stdDev)
		{
			return random.NormalFloat() * stdDev + average;
		}

		static public float FloatRange(this IRandomGenerator random, float min, float max)
		{
			var uniform = random.Float();
			// This maps Float() linearly onto the range. Unity's value includes 1, so max itself
			// can come back.
			return min + (uniform * (max - min));
		}
	}
}
