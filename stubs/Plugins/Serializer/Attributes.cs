// Replaces the save-game serializer's attribute classes (written from the game's uses): which members and types
// the serializer writes, and the converters and factories it looks up.
using System;

/// <summary>Saves a non-public field or property too.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public class SerializeAttribute : Attribute
{
}

/// <summary>Leaves a member out of the save, even a public one.</summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
public class DoNotSerializeAttribute : Attribute
{
}

/// <summary>Saves every field of the class, private ones included.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
public class SerializeAllAttribute : Attribute
{
}

/// <summary>Marks a type that the saver may write.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
public class SaveGameSerializeAttribute : Attribute
{
}

/// <summary>Marks a script whose running routines belong to the save.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class SaveGameCoroutineSerializeAttribute : Attribute
{
}

/// <summary>Marks an interface whose implementations the saver may write.</summary>
[AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
public class SaveGameSerializeInterfaceAttribute : Attribute
{
}

namespace Serialization
{
	/// <summary>On a SerializerExtensionBase class: it writes values of exactly this type.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class SerializerAttribute : Attribute
	{
		public Type SerializesType;

		public SerializerAttribute(Type serializesType)
		{
			SerializesType = serializesType;
		}
	}

	/// <summary>On a SerializerExtensionBase class: it writes values of this type and of its subtypes.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class SubTypeSerializerAttribute : SerializerAttribute
	{
		public SubTypeSerializerAttribute(Type serializesType) : base(serializesType)
		{
		}
	}

	/// <summary>On a field: its value goes through the given ISpecialist.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public class SpecialistAttribute : Attribute
	{
		public Type Type;

		public SpecialistAttribute(Type type)
		{
			Type = type;
		}
	}

	/// <summary>Marks a class that provides an ISpecialist.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class SpecialistProviderAttribute : Attribute
	{
	}

	/// <summary>On an ICreateObject class: it makes the objects of types that implement the interface.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class CreatorForInterfaceAttribute : Attribute
	{
		public Type Interface;

		public CreatorForInterfaceAttribute(Type interfaceType)
		{
			Interface = interfaceType;
		}
	}

	/// <summary>Makes the object that a saved value is read into.</summary>
	public interface ICreateObject
	{
		object Create(Type itemType);
	}

	/// <summary>Turns a value into what is saved, and back.</summary>
	public interface ISpecialist
	{
		object Serialize(object value);
		object Deserialize(object value);
	}
}
