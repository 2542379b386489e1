/*
 * Wraps UnityEngine.Random; Range adds one to maxValue because Unity's integer Range excludes its
 * maximum, which makes both bounds inclusive here.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
	public class UnityRandomGenerator : IRandomGenerator
	{
		public bool ChancePercent(int percent) => Range(0, 99) < percent;

		public float Float()
		{
			return UnityEngine.Random.value;
		}

		public int Range(int minValue, int maxValue)
		{
			return UnityEngine.Random.Range(minValue, maxValue+1);
		}
	}
}
