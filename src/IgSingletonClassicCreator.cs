/*
 * Serialization creator for ISingletonClassic types: rather than building a new object, it returns
 * the shared instance from the static i getter.
 */
using System;
using System.Reflection;
using Serialization;

[CreatorForInterface(typeof(ISingletonClassic))]
public class IgSingletonClassicCreator : ICreateObject
{
	public object Create (Type itemType)
	{
        Type singletonDef = typeof(IgSingletonClassic<>).GetGenericTypeDefinition();
        Type type = itemType;

        // Climbs base types to the closed IgSingletonClassic<T>; if none is found, null is
        // returned.
        while (type != null && (type.IsGenericType == false || type.GetGenericTypeDefinition() != singletonDef))
            type = type.BaseType;
        if (type == null)
            return null;

        PropertyInfo instanceProperty = type.GetProperty("i", BindingFlags.Public | BindingFlags.Static);
        MethodInfo getInstanceMethod = instanceProperty.GetGetMethod();
        return getInstanceMethod.Invoke(null, null);
    }
}
