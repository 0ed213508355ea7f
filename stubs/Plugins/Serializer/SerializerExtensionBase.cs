// Replaces the save-game serializer's converter base: a class marked [Serialization.Serializer(typeof(T))] or
// [Serialization.SubTypeSerializer(typeof(T))] saves a T as the values Save yields and rebuilds it in Load.
using System.Collections.Generic;

public class SerializerExtensionBase<T> : Serialization.ISerializeObjectEx
{
	public virtual IEnumerable<object> Save(T target)
	{
		return new object[0];
	}

	public virtual object Load(object[] data, object instance)
	{
		return instance;
	}

	IEnumerable<object> Serialization.ISerializeObjectEx.Save(object target)
	{
		return Save((T)target);
	}

	object Serialization.ISerializeObjectEx.Load(object[] data, object instance)
	{
		return Load(data, instance);
	}
}

namespace Serialization
{
	/// <summary>The untyped face of a SerializerExtensionBase, as the serializer calls it.</summary>
	public interface ISerializeObjectEx
	{
		IEnumerable<object> Save(object target);
		object Load(object[] data, object instance);
	}
}
