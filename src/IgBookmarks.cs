/*
 * Attributes that mark assemblies, methods, fields or parameters with an optional localization
 * name, and two plain records that pair a tag or a field name with Unity components and a mode.
 * IgLocalizationTagInfo carries an IgLocalizationTag, the components it applies to, a Normal or
 * Conditional kind and a TagMode taken from IgLocalizationFieldInfo. The code here only holds this
 * data; other code fills and reads it.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Parameter)]
public class LocalizationTag: Attribute
{
    public string       name { get; private set; }
    /// <summary>
    /// The parameterless form leaves name null, so readers must treat null as carrying no explicit
    /// name.
    /// </summary>
    public LocalizationTag()
    {
        this.name = null;
    }
    public LocalizationTag(string name)
    {
        this.name = name;
    }
    /// <summary>
    /// Static, so one array is shared by every tag. It starts null and nothing here assigns it.
    /// </summary>
    public static string[]       usedUnits = null;
}

[AttributeUsage(AttributeTargets.Field)]
public class LocalizationField: Attribute
{
    public string       name { get; private set; }
    public LocalizationField(string name)
    {
        this.name = name;
    }
}

public class IgLocalizationTagInfo
{
    public IgLocalizationTag    tag;
    public Component[]          components;
    public Type                 type;
    public IgLocalizationFieldInfo.TagMode      mode;

    public enum Type
    {
        Normal,
        Conditional
    }

    /// <summary>
    /// Leaves components null and mode at TagMode.Normal, its default value 0.
    /// </summary>
    public IgLocalizationTagInfo(IgLocalizationTag tag, Type type)
    {
        this.tag = tag;
        this.type = type;
    }
    public IgLocalizationTagInfo(IgLocalizationTag tag, Type type, params Component[] components)
    {
        this.tag = tag;
        this.type = type;
        this.components = components;
    }
    /// <summary>
    /// The kind is fixed to Normal, and mode stays at its default, Normal.
    /// </summary>
    public IgLocalizationTagInfo(IgLocalizationTag tag, params Component[] components)
    {
        this.tag = tag;
        this.type = Type.Normal;
        this.components = components;
    }
    public IgLocalizationTagInfo(IgLocalizationTag tag, IgLocalizationFieldInfo.TagMode mode, params Component[] components)
    {
        this.tag = tag;
        this.type = Type.Normal;
        this.components = components;
        this.mode = mode;
    }
}

public class IgLocalizationFieldInfo
{
    public string       name;
    public Component    component;
    public TagMode      mode;

    public enum TagMode
    {
        Normal = 0,
        Dialog = 1,
        DialogOne = 2
    }

    /// <summary>
    /// mode is left at its default, TagMode.Normal.
    /// </summary>
    public IgLocalizationFieldInfo(string name, Component component)
    {
        this.name = name;
        this.component = component;
    }
    public IgLocalizationFieldInfo(string name, Component component, TagMode mode)
    {
        this.name = name;
        this.component = component;
        this.mode = mode;
    }
}
