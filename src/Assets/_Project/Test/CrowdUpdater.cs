/*
 * Fills a horizontal strip with instantiated people prefabs, placed left to right with random gaps
 * until a requested width is reached. Prefabs are drawn from a shuffled bag, so every prefab is
 * used once before any repeats. The filled width is kept between calls, so each later call extends
 * the same strip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
    public class CrowdGroup : MonoBehaviour
    {
        public Transform[] heads;
    }

    public class CrowdUpdater : MonoBehaviour
    {
        public int startSpacing = 100;
        public GameObject[] people;

        public int minSpacing = 0;
        public int maxSpacing;
        
        /// <summary>
        /// Right edge in local x of everything placed so far; each placement moves it past the new
        /// sprite.
        /// </summary>
        int currentlyFilled;
        int used;

        private List<GameObject> bag;
        /// <summary>
        /// Fill the background. Check texture size and sum.
        /// </summary>
        public void SetWidthAtLeast(int w)
        {
            if (people.Length == 0)
                return;
            // The first placement gets an extra offset from 0 to startSpacing - 1, and every
            // placement gets a gap from minSpacing to maxSpacing inclusive, because the integer
            // Random.Range excludes its upper bound. Example: offset 40, gap 10 and a sprite 120
            // wide place a person at x 50 and leave the width at 170.
            while (currentlyFilled < w)
            {
                if (currentlyFilled == 0)
                    currentlyFilled += Random.Range(0, startSpacing);
                
                currentlyFilled += Random.Range(minSpacing, maxSpacing+1);
                bag ??= new List<GameObject>();
                // An empty bag is refilled with all prefabs and shuffled; taking from the end
                // removes each pick cheaply.
                if (bag.Count <= 0)
                {
                    bag.AddRange(people);
                    Util.ShuffleList(ref bag);
                }

                var selected = bag[^1];
                bag.RemoveAt(bag.Count-1);
                var person = Instantiate(selected, transform);
                person.transform.localPosition = new Vector3(currentlyFilled, 0,0);

                // Requires a SpriteRenderer with a sprite on the prefab's root, whose rect width
                // is rounded to whole units.
                var w2 = Mathf.RoundToInt(person.GetComponent<SpriteRenderer>().sprite.rect.width);
                currentlyFilled += w2;
            }
        }

        [ContextMenu("TestFill 1000")]
        void Test1000()
        {
            SetWidthAtLeast(1000);
        }

        [ContextMenu("Test clear")]
        void TestClear()
        {
            // Resets only the fill counter, so the next fill starts again from x 0.
            currentlyFilled = 0;
        }
    }
}
