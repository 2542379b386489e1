/*
 * Deterministic IRandomGenerator driven by one shared counter. ChancePercent and Float alternate
 * their outcomes whatever the arguments, and Range returns minValue plus the counter modulo the
 * inclusive span.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
	public class TestSequentialGenerator : IRandomGenerator
	{
		long counter = 0;
		public bool ChancePercent(int percent)
		{
			counter += 1;
			return counter%2 == 0;
		}

		public float Float()
		{
			counter += 1;
			if ((counter % 2) == 0)
				return 0;

			return 1;
		}

		public int Range(int minValue, int maxValue)
		{
			if (maxValue > minValue)
			{
				counter += 1;
				// Example: Range(0, 2) with the counter at 4 gives 4 % 3 = 1, so it returns 1.
				long count = (long)maxValue - minValue + 1;
				var rand = counter % count;

				if (rand < 0)
					rand += count;

				return (int)(minValue + rand);
			}

			return minValue;
		}
	}
}
