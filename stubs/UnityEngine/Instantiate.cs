// Part of the stand-in for the Unity engine: Instantiate, a deep clone of an object tree with its components' fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	static class Cloner
	{
		internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			if ((object)original == null)
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject source = original as GameObject;
			if ((object)source == null && original is Component)
				source = ((Component)original).gameObject;
			if ((object)source == null)
			{
				Object copy = original.CloneShallow();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject root = CloneTree(source, map);
			foreach (KeyValuePair<object, object> pair in map)
			{
				Component from = pair.Key as Component;
				if (from != null)
					CopyFields(from, (Component)pair.Value, map);
			}
			root.name = source.name + "(Clone)";
			Transform rt = root.transform;
			rt.localPositionValue = position ?? source.transform.position;
			rt.localRotationValue = rotation ?? source.transform.rotation;
			// Awake and OnEnable on the clones, as AddComponent would run them.
			foreach (Transform t in rt.SelfAndDescendants())
				foreach (Component c in t.gameObject.components.ToArray())
					Engine.ComponentAdded(c);
			return (Object)map[original];
		}

		// Objects and components of the tree, no message sent yet.
		static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
		{
			GameObject go = new GameObject(source.name, true);
			go.tag = source.tag;
			go.layer = source.layer;
			go.activeSelfValue = source.activeSelfValue || source.isPrefab;
			map[source] = go;
			foreach (Component c in source.LiveComponents())
			{
				Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.gameObjectValue = go;
				go.components.Add(copy);
				map[c] = copy;
				if (copy is Transform)
					go.SetTransform((Transform)copy);
			}
			foreach (Transform child in source.transform.children)
			{
				GameObject childCopy = CloneTree(child.gameObject, map);
				childCopy.transform.parentValue = go.transform;
				go.transform.children.Add(childCopy.transform);
			}
			return go;
		}

		static void CopyFields(Component from, Component to, Dictionary<object, object> map)
		{
			Transform ft = from as Transform;
			if (ft != null)
			{
				Transform tt = (Transform)to;
				tt.localPositionValue = ft.localPositionValue;
				tt.localRotationValue = ft.localRotationValue;
				tt.localScaleValue = ft.localScaleValue;
				return;
			}
			if (from is Behaviour)
				((Behaviour)to).enabledValue = ((Behaviour)from).enabledValue;
			for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					f.SetValue(to, Remap(f.GetValue(from), map));
			to.Cloned();
		}

		// References into the cloned tree point at the clone; arrays and lists are copied, the rest is shared.
		internal static object Remap(object value, Dictionary<object, object> map)
		{
			if (value == null)
				return null;
			object mapped;
			if (value is Object)
				return map.TryGetValue(value, out mapped) ? mapped : value;
			Array array = value as Array;
			if (array != null)
			{
				Array copy = (Array)array.Clone();
				if (!array.GetType().GetElementType().IsValueType && array.Rank == 1)
					for (int i = 0; i < copy.Length; i++)
						copy.SetValue(Remap(copy.GetValue(i), map), i);
				return copy;
			}
			Type type = value.GetType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					list.Add(Remap(item, map));
				return list;
			}
			return value;
		}
	}
}
