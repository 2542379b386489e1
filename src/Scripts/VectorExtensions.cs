/*
 * Helpers return a modified copy of a Unity vector with one component replaced or offset. Vectors
 * are structs passed by value, so the caller's vector is untouched. There are also a rect builder
 * and an integer dot product.
 */
using System.Linq;
using UnityEngine;

namespace NorviVan {
	public static class VectorExtensions  
	{
		public static Vector3 ChangeX(this Vector3 pos, float v) {pos.x = v; return pos;}
		public static Vector3 ChangeY(this Vector3 pos, float v) {pos.y = v; return pos;}
		public static Vector3 ChangeZ(this Vector3 pos, float v) {pos.z = v; return pos;}

		public static Vector3 AddX(this Vector3 pos, float v) {pos.x += v; return pos;}
		public static Vector3 AddY(this Vector3 pos, float v) {pos.y += v; return pos;}
		public static Vector3 AddZ(this Vector3 pos, float v) {pos.z += v; return pos;}

		public static Vector2 ChangeX(this Vector2 pos, float v) {pos.x = v; return pos;}
		public static Vector2 ChangeY(this Vector2 pos, float v) {pos.y = v; return pos;}

		public static Vector2 AddX(this Vector2 pos, float v) {pos.x += v; return pos;}
		public static Vector2 AddY(this Vector2 pos, float v) {pos.y += v; return pos;}

		/// <summary>
		/// Create Rect from in-world corner positions, correctly ordering Rect's internal corner fields for arbitrary corner order.
		/// </summary>
		public static Rect RectFromCorners(Vector2 a, Vector2 b)
		{
			// Component-wise min and max give the lower and upper corners in any argument order.
			// For example, (3,1) and (0,4) give origin (0,1) and size (3,3).
			Vector2 tl = Vector2.Min(a,b);
			Vector2 br = Vector2.Max(a,b);
			return new Rect(tl, br-tl);
		}

		public static int Dot(this Vector2Int a, Vector2Int b)
		{
			return a.x * b.x + a.y * b.y;
		}
	}
}
