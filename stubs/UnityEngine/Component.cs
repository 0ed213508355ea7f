// Part of the stand-in for the Unity engine: the base of everything attached to a game object.
using System;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject gameObjectValue;

		public GameObject gameObject
		{
			get { return gameObjectValue; }
		}

		public Transform transform
		{
			get { return gameObjectValue != null ? gameObjectValue.transform : null; }
		}

		public override string name
		{
			get { return gameObjectValue != null ? gameObjectValue.name : base.name; }
			set
			{
				if (gameObjectValue != null)
					gameObjectValue.name = value;
				else
					base.name = value;
			}
		}

		public string tag
		{
			get { return gameObjectValue.tag; }
			set { gameObjectValue.tag = value; }
		}

		public Component GetComponent(Type type) { return gameObjectValue.GetComponent(type); }
		public T GetComponent<T>() where T : Component { return gameObjectValue.GetComponent<T>(); }
		public Component[] GetComponents(Type type) { return gameObjectValue.GetComponents(type); }
		public T[] GetComponents<T>() where T : Component { return gameObjectValue.GetComponents<T>(); }
		public T GetComponentInChildren<T>() where T : Component { return gameObjectValue.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() where T : Component { return gameObjectValue.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { return gameObjectValue.GetComponentsInChildren<T>(includeInactive); }
		public Animation animation { get { return gameObjectValue.animation; } }
		public Renderer renderer { get { return gameObjectValue.renderer; } }
		public Camera camera { get { return gameObjectValue.camera; } }
		public Collider collider { get { return gameObjectValue.collider; } }
		public Light light { get { return gameObjectValue.light; } }
		public ParticleSystem particleSystem { get { return gameObjectValue.particleSystem; } }
		public GUIText guiText { get { return gameObjectValue.guiText; } }

		public void SendMessage(string methodName) { gameObjectValue.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { gameObjectValue.SendMessage(methodName, value); }

		// Called on a copy made by Instantiate once its fields are set.
		internal virtual void Cloned()
		{
		}

		internal override void DestroyNow()
		{
			Engine.DestroyComponent(this);
		}
	}
}
