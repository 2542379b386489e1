/*
 * Two static-instance bases for MonoBehaviours. SceneSingletonCreate finds an existing T in the
 * scene, or creates a GameObject for it, on first access. SceneSingleton only exposes the instance
 * registered in Awake, which is null before then. Both clear the slot on destroy only if the
 * destroyed object is the current one, so a newer instance keeps its registration.
 */
using UnityEngine;

namespace NorviVan
{
	public class SceneSingletonCreate<T> : MonoBehaviour where T : SceneSingletonCreate<T>
	{
		static protected T currentInstance;

		public static T instance
		{
			get
			{
				if (currentInstance == null)
				{
					currentInstance = FindObjectOfType<T>();

					if (currentInstance == null)
						currentInstance = new GameObject(typeof(T).Name).AddComponent<T>();
				}

				return currentInstance;
			}
		}

		public static T instanceDontCreate	
			=> currentInstance;

		protected virtual void Awake()
		{
			currentInstance = this as T;
		}

		protected virtual void OnDestroy()
		{
			if (currentInstance == this as T)
				currentInstance = default(T);
		}
	}

	public class SceneSingleton<T> : MonoBehaviour where T : class
	{
		static T currentInstance;

		public static T instance
		{
			get
			{
				return currentInstance as T;
			}
		}

		protected virtual void Awake()
		{
			currentInstance = this as T;
		}

		protected virtual void OnDestroy()
		{
			if (this == currentInstance as SceneSingleton<T>)
				currentInstance = default(T);
		}
	}
}
