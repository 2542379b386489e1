// Stand-in for Cinemachine: virtual cameras, target groups and their components as plain holders of their values.
using System;
using UnityEngine;

namespace Cinemachine
{
	public static class CinemachineCore { public enum Stage { Body, Aim, Noise, Finalize } }
	public abstract class CinemachineComponentBase : MonoBehaviour { }
	public class CinemachineFramingTransposer : CinemachineComponentBase
	{
		public float m_CameraDistance, m_DeadZoneWidth, m_DeadZoneHeight, m_SoftZoneWidth, m_SoftZoneHeight, m_XDamping, m_YDamping, m_ScreenX = 0.5f, m_ScreenY = 0.5f;
		public Vector3 m_TrackedObjectOffset;
	}
	public abstract class CinemachineVirtualCameraBase : MonoBehaviour
	{
		public Transform Follow { get; set; }
	}
	[Serializable] public struct LensSettings { public float OrthographicSize; public float FieldOfView; }
	public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
	{
		public LensSettings m_Lens = new LensSettings { OrthographicSize = 5, FieldOfView = 60 };
		public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage) => stage == CinemachineCore.Stage.Body ? GetComponent<CinemachineComponentBase>() : null;
	}
	public class CinemachineTargetGroup : MonoBehaviour
	{
		[Serializable] public struct Target { public Transform target; public float weight; public float radius; }
		public Target[] m_Targets = new Target[0];
		public void AddMember(Transform t, float weight, float radius)
		{
			Array.Resize(ref m_Targets, m_Targets.Length + 1);
			m_Targets[m_Targets.Length - 1] = new Target { target = t, weight = weight, radius = radius };
		}
	}
	public class CinemachineConfiner2D : MonoBehaviour
	{
		public Collider2D m_BoundingShape2D;
		/// <summary>
		/// This stub's body is empty; Cinemachine's confiner clears its cached bounding-shape data
		/// here.
		/// </summary>
		public void InvalidateCache() { }
	}
	public class CinemachineImpulseSource : MonoBehaviour
	{
		public int impulseCount { get; private set; }
		/// <summary>
		/// This stub only counts calls; Cinemachine broadcasts an impulse signal that turns into
		/// camera shake.
		/// </summary>
		public void GenerateImpulse() => impulseCount++;
		public void GenerateImpulse(float force) => impulseCount++;
	}
}
