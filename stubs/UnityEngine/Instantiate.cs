// Part of the stand-in for the Unity engine: Instantiate, a deep clone of an object tree with what the engine keeps of its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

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
			// A script keeps only what the engine serializes; the engine's own components keep their whole state.
			bool script = from is MonoBehaviour;
			for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!script)
						f.SetValue(to, Remap(f.GetValue(from), map));
					else if (Serialized(f))
						f.SetValue(to, Copy(f.GetValue(from), f.FieldType, map));
			to.Cloned();
		}

		// Public and [SerializeField] fields, less [NonSerialized], readonly and const ones, of a kind the engine serializes.
		static bool Serialized(FieldInfo f)
		{
			return (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false)
				&& !f.IsInitOnly && !f.IsLiteral && Serializable(f.FieldType, true);
		}

		// Values, strings, enums, the engine's structs and objects, [Serializable] classes and structs, and arrays and lists of those.
		static bool Serializable(Type t, bool outer)
		{
			if (t.IsArray)
				return outer && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return outer && Serializable(t.GetGenericArguments()[0], false);
			if (Plain(t) || typeof(Object).IsAssignableFrom(t))
				return true;
			return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType
				&& !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;
		}

		// Kinds copied as they are: values, strings, enums and the engine's structs.
		static bool Plain(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType && t.Assembly == typeof(Object).Assembly;
		}

		// A serialized value in the clone: engine objects remapped; arrays, lists and [Serializable] classes and structs copied by value.
		static object Copy(object value, Type type, Dictionary<object, object> map)
		{
			if (value == null || Plain(type))
				return value;
			object mapped;
			if (value is Object)
				return map.TryGetValue(value, out mapped) ? mapped : value;
			if (type.IsArray)
			{
				Array array = (Array)value;
				Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
				for (int i = 0; i < copy.Length; i++)
					copy.SetValue(Copy(array.GetValue(i), type.GetElementType(), map), i);
				return copy;
			}
			if (type.IsGenericType)
			{
				IList list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					list.Add(Copy(item, type.GetGenericArguments()[0], map));
				return list;
			}
			// As the field's own class, not the value's: the engine keeps no subclass; a class without a constructor to call is made bare.
			object obj = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
			for (Type t = type; t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (Serialized(f))
						f.SetValue(obj, Copy(f.GetValue(value), f.FieldType, map));
			return obj;
		}

		// The engine's own components: references into the cloned tree point at the clone; arrays and lists are copied, the rest is shared.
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
