/*
 * Draws one path between two map waypoints. It stores its two ends and offers helper queries on
 * them, and Activate switches its look between the normal and activated state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
    public class MapLine : MonoBehaviour
    {
        public XmlMapPathDesc config;

        // connected ways
        public MapWaypoint from;
        public MapWaypoint to;

        public Color normalColor = Color.white;
        public Color activatedColor = Color.white;


        /// <summary>
        /// Returns the end opposite p. Any waypoint that is not `from`, including one that is not
        /// on this line, gets `from`.
        /// </summary>
        public MapWaypoint OtherEnd (MapWaypoint p)
        {
            if (from == p) {
                return to;
            }
            return from;
        }
        public bool ConnectedTo (MapWaypoint p)
        {
            return from == p || to == p;
        }

        public bool Connects(MapWaypoint a, MapWaypoint b)
        {
            return (a == from && b == to) || (b== from && a == to);
        }

        /// <summary>
        /// Turns the animation on or off and sets the colour. The sign of the x scale is flipped
        /// when `to` is the waypoint being left, so the line's art points away from `currentFrom`.
        /// Only the size of the scale is kept.
        /// </summary>
        public void Activate (bool active, MapWaypoint currentFrom = null)
        {
            GetComponent<BasicAnimation>().enabled = active;
            GetComponent<Image>().color = active ? activatedColor : normalColor;
            Vector3 s = transform.localScale;
            float sx = Mathf.Abs(s.x);
            s.x = to == currentFrom ? -sx : sx;
            transform.localScale = s;
        }



        // Start is called before the first frame update
        void Start ()
        {

        }

        // Update is called once per frame
        void Update ()
        {

        }
    }
}
