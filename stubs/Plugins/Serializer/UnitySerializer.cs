// Replaces the save-game serializer's object-graph round trip (Serialization.UnitySerializer): public fields and
// properties, plus [Serialize], less [DoNotSerialize], written as JSON through System.Text.Json.Nodes, honouring
// the game's SerializerExtensionBase converters, [Specialist] fields and ICreateObject factories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Serialization
{
	/// <summary>
	/// SerializeForDeserializeInto writes an object's saved members as UTF-8 JSON through
	/// SaveWriter, and DeserializeInto parses that JSON and has SaveReader fill an existing object
	/// in place. SaveTypes picks and caches each type's members: public ones, [Serialize] ones, and
	/// non-public fields too under [SerializeAll], but none marked [DoNotSerialize], no delegates
	/// and no compiler backing fields. It also scans the loaded assemblies once for converters and
	/// ICreateObject factories. A reference object gets "$id" when first written and "$ref" after
	/// that, and the reader records each "$id" before reading that object's members, so later
	/// "$ref" entries resolve. These entry points set no unityReference callback, so members
	/// holding engine objects are left out.
	/// </summary>
	public static class UnitySerializer
	{
		/// <summary>Writes the members of item; DeserializeInto reads them back into an object of its type.</summary>
		public static byte[] SerializeForDeserializeInto(object item)
		{
			JsonNode node = new SaveWriter().Write(item, item.GetType());
			return Encoding.UTF8.GetBytes(node.ToJsonString());
		}

		/// <summary>Fills target from data; throws when data is not a save of such an object.</summary>
		public static void DeserializeInto(byte[] data, object target)
		{
			JsonNode node = JsonNode.Parse(data);
			new SaveReader().ReadInto(node, target);
		}
	}

	/// <summary>A saved member of a type: a field or a property, and the ISpecialist its value goes through.</summary>
	internal class SaveMember
	{
		public string key;
		public FieldInfo field;
		public PropertyInfo property;
		public Type type;
		public ISpecialist specialist;

		public object Get(object target)
		{
			return field != null ? field.GetValue(target) : property.GetValue(target);
		}

		public void Set(object target, object value)
		{
			if (field != null)
				field.SetValue(target, value);
			else
				property.SetValue(target, value);
		}
	}

	/// <summary>The rules: which members a type saves, its converter, and how its objects are made.</summary>
	internal static class SaveTypes
	{
		const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		static readonly Dictionary<Type, List<SaveMember>> members = new Dictionary<Type, List<SaveMember>>();
		static readonly Dictionary<Type, ISpecialist> specialists = new Dictionary<Type, ISpecialist>();
		static readonly Dictionary<string, Type> typesByName = new Dictionary<string, Type>();
		static Dictionary<Type, ISerializeObjectEx> exact;
		static List<KeyValuePair<Type, ISerializeObjectEx>> subTypes;
		static Dictionary<Type, ICreateObject> creators;

		public static bool IsEngineType(Type t)
		{
			return t.Assembly == typeof(UnityEngine.Object).Assembly;
		}

		public static List<SaveMember> Members(Type t)
		{
			List<SaveMember> list;
			if (members.TryGetValue(t, out list))
				return list;
			list = new List<SaveMember>();
			var keys = new HashSet<string>();
			var properties = new HashSet<string>();
			bool all = t.IsDefined(typeof(SerializeAllAttribute), true);
			// The engine's own types give their fields; the game's classes stop where the engine's bases begin.
			for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType) && (c == t || !IsEngineType(c)); c = c.BaseType)
			{
				foreach (FieldInfo f in c.GetFields(declared))
				{
					if (f.IsLiteral || f.Name.IndexOf('<') >= 0 || typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsDefined(typeof(DoNotSerializeAttribute), false))
						continue;
					if (f.IsPublic || all || f.IsDefined(typeof(SerializeAttribute), false))
						Add(list, keys, new SaveMember { field = f, type = f.FieldType }, f);
				}
				if (IsEngineType(c))
					continue;
				foreach (PropertyInfo p in c.GetProperties(declared))
				{
					if (!properties.Add(p.Name))
						continue;
					MethodInfo get = p.GetGetMethod(true), set = p.GetSetMethod(true);
					if (get == null || set == null || p.GetIndexParameters().Length > 0 || typeof(Delegate).IsAssignableFrom(p.PropertyType) || p.IsDefined(typeof(DoNotSerializeAttribute), false))
						continue;
					if ((get.IsPublic && set.IsPublic) || p.IsDefined(typeof(SerializeAttribute), false))
						Add(list, keys, new SaveMember { property = p, type = p.PropertyType }, p);
				}
			}
			members[t] = list;
			return list;
		}

		static void Add(List<SaveMember> list, HashSet<string> keys, SaveMember m, MemberInfo info)
		{
			m.key = keys.Add(info.Name) ? info.Name : info.DeclaringType.Name + "." + info.Name;
			keys.Add(m.key);
			var sa = info.GetCustomAttribute<SpecialistAttribute>();
			if (sa != null)
				m.specialist = Specialist(sa.Type);
			list.Add(m);
		}

		static ISpecialist Specialist(Type t)
		{
			ISpecialist s;
			if (!specialists.TryGetValue(t, out s))
				specialists[t] = s = (ISpecialist)Activator.CreateInstance(t, true);
			return s;
		}

		static IEnumerable<Type> AllTypes()
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = a.GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
				foreach (Type t in types)
					yield return t;
			}
		}

		/// <summary>Finds the converter and factory classes of the loaded assemblies, once.</summary>
		static void Scan()
		{
			if (exact != null)
				return;
			exact = new Dictionary<Type, ISerializeObjectEx>();
			subTypes = new List<KeyValuePair<Type, ISerializeObjectEx>>();
			creators = new Dictionary<Type, ICreateObject>();
			foreach (Type t in AllTypes())
			{
				if (t.IsAbstract || t.ContainsGenericParameters)
					continue;
				if (typeof(ISerializeObjectEx).IsAssignableFrom(t))
				{
					foreach (SerializerAttribute sa in t.GetCustomAttributes<SerializerAttribute>(false))
					{
						var ex = (ISerializeObjectEx)Activator.CreateInstance(t, true);
						if (sa is SubTypeSerializerAttribute)
							subTypes.Add(new KeyValuePair<Type, ISerializeObjectEx>(sa.SerializesType, ex));
						else
							exact[sa.SerializesType] = ex;
					}
				}
				if (typeof(ICreateObject).IsAssignableFrom(t))
				{
					foreach (CreatorForInterfaceAttribute ca in t.GetCustomAttributes<CreatorForInterfaceAttribute>(false))
						creators[ca.Interface] = (ICreateObject)Activator.CreateInstance(t, true);
				}
			}
		}

		public static ISerializeObjectEx Extension(Type t)
		{
			Scan();
			ISerializeObjectEx ex;
			if (exact.TryGetValue(t, out ex))
				return ex;
			foreach (var pair in subTypes)
			{
				if (pair.Key.IsAssignableFrom(t))
					return pair.Value;
			}
			return null;
		}

		/// <summary>A new object of type t: from its interface's ICreateObject when one answers, else its constructor.</summary>
		public static object Create(Type t)
		{
			Scan();
			foreach (Type i in t.GetInterfaces())
			{
				ICreateObject c;
				if (creators.TryGetValue(i, out c))
				{
					object o = c.Create(t);
					if (o != null)
						return o;
				}
			}
			if (t.IsValueType)
				return Activator.CreateInstance(t);
			ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
		}

		public static string Name(Type t)
		{
			return t.FullName + ", " + t.Assembly.GetName().Name;
		}

		public static Type Find(string name)
		{
			Type t;
			if (!typesByName.TryGetValue(name, out t))
			{
				t = Type.GetType(name);
				if (t == null)
					throw new FormatException("Unknown saved type " + name);
				typesByName[name] = t;
			}
			return t;
		}

		/// <summary>Written as a JSON value.</summary>
		public static bool IsPlain(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid);
		}

		public static bool IsCollection(Type t)
		{
			return typeof(IEnumerable).IsAssignableFrom(t) && (typeof(IList).IsAssignableFrom(t) || (t.IsGenericType && t.Namespace == "System.Collections.Generic"));
		}

		/// <summary>The element type of a collection, or the key and value types of a dictionary.</summary>
		public static Type[] ItemTypes(Type t, Type generic, int count)
		{
			foreach (Type i in t.GetInterfaces().Concat(new[] { t }))
			{
				if (i.IsGenericType && i.GetGenericTypeDefinition() == generic)
					return i.GetGenericArguments();
			}
			return Enumerable.Repeat(typeof(object), count).ToArray();
		}
	}

	/// <summary>Writes a value as JSON: objects as their saved members, with "$type" where the value's type
	/// differs from the declared one, "$id"/"$ref" for an object met again, "$ext" for a converter's values.</summary>
	internal class SaveWriter
	{
		readonly Dictionary<object, int> ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

		/// <summary>Names an engine object in the save; null leaves the member out.</summary>
		public Func<UnityEngine.Object, JsonNode> unityReference;

		public JsonNode Write(object value, Type declared)
		{
			JsonNode node;
			if (!TryWrite(value, declared, null, out node))
				throw new NotSupportedException("Cannot save a " + value.GetType());
			return node;
		}

		/// <summary>False when the value can't be saved (a delegate, a pointer, an engine object with no name).</summary>
		public bool TryWrite(object value, Type declared, ISpecialist specialist, out JsonNode node)
		{
			node = null;
			if (specialist != null)
			{
				value = specialist.Serialize(value);
				declared = typeof(object);
			}
			if (value == null)
				return true;
			Type t = value.GetType();
			if (value is Delegate || value is IntPtr || value is UIntPtr || t.IsPointer)
				return false;
			var uo = value as UnityEngine.Object;
			if (uo is object)
			{
				node = unityReference != null ? unityReference(uo) : null;
				return node != null;
			}
			int id;
			if (!t.IsValueType && !(value is string) && ids.TryGetValue(value, out id))
			{
				node = new JsonObject { ["$ref"] = id };
				return true;
			}
			ISerializeObjectEx ex = SaveTypes.Extension(t);
			if (ex != null)
			{
				var data = new JsonArray();
				foreach (object o in ex.Save(value))
					data.Add(Write(o, typeof(object)));
				node = new JsonObject { ["$ext"] = data };
			}
			else if (SaveTypes.IsPlain(t))
				node = Plain(value, t);
			else if (t.IsArray)
				node = Items((IEnumerable)value, t.GetElementType());
			else if (value is IDictionary)
			{
				Type[] kv = SaveTypes.ItemTypes(t, typeof(IDictionary<,>), 2);
				var pairs = new JsonArray();
				foreach (DictionaryEntry e in (IDictionary)value)
					pairs.Add(new JsonArray(Write(e.Key, kv[0]), Write(e.Value, kv[1])));
				node = pairs;
			}
			else if (SaveTypes.IsCollection(t))
				node = Items((IEnumerable)value, SaveTypes.ItemTypes(t, typeof(IEnumerable<>), 1)[0]);
			else
				node = Members(value, t);
			if (t != declared && Nullable.GetUnderlyingType(declared) != t)
				node = new JsonObject { ["$type"] = SaveTypes.Name(t), ["$v"] = node };
			return true;
		}

		JsonArray Items(IEnumerable items, Type element)
		{
			var a = new JsonArray();
			foreach (object o in items)
			{
				JsonNode n;
				a.Add(TryWrite(o, element, null, out n) ? n : null);
			}
			return a;
		}

		/// <summary>The object's saved members, itself never written as a reference.</summary>
		public JsonObject Members(object value, Type t)
		{
			var o = new JsonObject();
			if (!t.IsValueType)
			{
				ids[value] = ids.Count + 1;
				o["$id"] = ids.Count;
			}
			foreach (SaveMember m in SaveTypes.Members(t))
			{
				JsonNode n;
				if (TryWrite(m.Get(value), m.type, m.specialist, out n))
					o[m.key] = n;
			}
			return o;
		}

		static JsonNode Plain(object value, Type t)
		{
			if (t.IsEnum)
				return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			switch (value)
			{
				case string s: return JsonValue.Create(s);
				case bool b: return JsonValue.Create(b);
				case char c: return JsonValue.Create(c.ToString());
				// NaN and the infinities have no JSON number: they go as text
				case float f: return float.IsFinite(f) ? JsonValue.Create(f) : JsonValue.Create(f.ToString("R", CultureInfo.InvariantCulture));
				case double d: return double.IsFinite(d) ? JsonValue.Create(d) : JsonValue.Create(d.ToString("R", CultureInfo.InvariantCulture));
				case decimal m: return JsonValue.Create(m);
				case ulong u: return JsonValue.Create(u);
				case DateTime dt: return JsonValue.Create(dt.ToBinary());
				case TimeSpan ts: return JsonValue.Create(ts.Ticks);
				case Guid g: return JsonValue.Create(g.ToString());
				default: return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>Reads what SaveWriter wrote; throws on anything else.</summary>
	internal class SaveReader
	{
		readonly Dictionary<int, object> refs = new Dictionary<int, object>();

		/// <summary>Finds the engine object a "$go" entry names.</summary>
		public Func<JsonObject, Type, object> unityReference;

		public void ReadInto(JsonNode node, object target)
		{
			var o = node as JsonObject;
			if (o == null)
				throw new FormatException("Not a saved object");
			Fill(o, target, target.GetType());
		}

		public void Fill(JsonObject o, object target, Type t)
		{
			JsonNode id;
			if (o.TryGetPropertyValue("$id", out id))
				refs[(int)id] = target;
			foreach (SaveMember m in SaveTypes.Members(t))
			{
				JsonNode n;
				if (!o.TryGetPropertyValue(m.key, out n))
					continue;
				object current = m.field != null ? m.field.GetValue(target) : null;
				object value;
				if (m.specialist != null)
					value = m.specialist.Deserialize(Read(n, typeof(object), null));
				else
					value = Read(n, m.type, current);
				m.Set(target, value);
			}
		}

		public object Read(JsonNode n, Type declared, object current)
		{
			Type t = Nullable.GetUnderlyingType(declared) ?? declared;
			if (n == null)
				return declared.IsValueType ? Activator.CreateInstance(declared) : null;
			var o = n as JsonObject;
			if (o != null)
			{
				JsonNode r;
				if (o.TryGetPropertyValue("$ref", out r))
					return refs[(int)r];
				if (o.ContainsKey("$go"))
					return unityReference != null ? unityReference(o, t) : current;
				if (o.TryGetPropertyValue("$type", out r))
				{
					t = SaveTypes.Find((string)r);
					n = o["$v"];
					if (n == null)
						return null;
				}
			}
			return ReadAs(n, t, current);
		}

		object ReadAs(JsonNode n, Type t, object current)
		{
			ISerializeObjectEx ex = SaveTypes.Extension(t);
			if (ex != null)
			{
				object[] data = n["$ext"].AsArray().Select(x => Read(x, typeof(object), null)).ToArray();
				return ex.Load(data, current);
			}
			if (SaveTypes.IsPlain(t))
				return Plain(n.AsValue().GetValue<JsonElement>(), t);
			if (t.IsArray)
				return ReadArray(n.AsArray(), t.GetElementType());
			if (typeof(IDictionary).IsAssignableFrom(t))
			{
				Type[] kv = SaveTypes.ItemTypes(t, typeof(IDictionary<,>), 2);
				var d = (IDictionary)SaveTypes.Create(t);
				foreach (JsonNode p in n.AsArray())
					d[Read(p[0], kv[0], null)] = Read(p[1], kv[1], null);
				return d;
			}
			if (SaveTypes.IsCollection(t))
				return Collection(n.AsArray(), t);
			JsonObject o = n.AsObject();
			if (t.IsAbstract || t.IsInterface)
				throw new FormatException("No type saved for " + t);
			// An existing object of the same type is filled in place, as DeserializeInto does at the top.
			object target = current != null && !t.IsValueType && current.GetType() == t ? current : SaveTypes.Create(t);
			Fill(o, target, target.GetType());
			return target;
		}

		object Collection(JsonArray items, Type t)
		{
			Type et = SaveTypes.ItemTypes(t, typeof(IEnumerable<>), 1)[0];
			if (typeof(IList).IsAssignableFrom(t))
			{
				var list = (IList)SaveTypes.Create(t);
				foreach (JsonNode i in items)
					list.Add(Read(i, et, null));
				return list;
			}
			Array a = ReadArray(items, et);
			// A stack was written top first
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Stack<>))
				Array.Reverse(a);
			return Activator.CreateInstance(t, a);
		}

		Array ReadArray(JsonArray items, Type et)
		{
			Array a = Array.CreateInstance(et, items.Count);
			for (int i = 0; i < items.Count; i++)
				a.SetValue(Read(items[i], et, null), i);
			return a;
		}

		static object Plain(JsonElement e, Type t)
		{
			if (t == typeof(string))
				return e.GetString();
			if (t == typeof(bool))
				return e.GetBoolean();
			if (t == typeof(char))
				return e.GetString()[0];
			if (t.IsEnum)
				return Enum.ToObject(t, e.GetInt64());
			if (t == typeof(float))
				return e.ValueKind == JsonValueKind.String ? float.Parse(e.GetString(), CultureInfo.InvariantCulture) : e.GetSingle();
			if (t == typeof(double))
				return e.ValueKind == JsonValueKind.String ? double.Parse(e.GetString(), CultureInfo.InvariantCulture) : e.GetDouble();
			if (t == typeof(decimal))
				return e.GetDecimal();
			if (t == typeof(ulong))
				return e.GetUInt64();
			if (t == typeof(DateTime))
				return DateTime.FromBinary(e.GetInt64());
			if (t == typeof(TimeSpan))
				return new TimeSpan(e.GetInt64());
			if (t == typeof(Guid))
				return Guid.Parse(e.GetString());
			return Convert.ChangeType(e.GetInt64(), t, CultureInfo.InvariantCulture);
		}
	}
}
