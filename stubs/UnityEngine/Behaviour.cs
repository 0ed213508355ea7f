// Part of the stand-in for the Unity engine: a component that can be enabled and disabled.

namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool enabledValue = true;

		public bool enabled
		{
			get { return enabledValue; }
			set
			{
				if (enabledValue == value)
					return;
				enabledValue = value;
				if (this is MonoBehaviour && gameObjectValue != null)
					Engine.RefreshBehaviour((MonoBehaviour)this);
			}
		}

		internal bool isActiveAndEnabled
		{
			get { return enabledValue && gameObjectValue != null && gameObjectValue.activeInHierarchy; }
		}
	}
}
