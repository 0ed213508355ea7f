/*
 * Component that writes localized text into another component on the same object. Awake picks the
 * target: an assigned component, else GUIText, TextMesh or SpriteText. It then looks by reflection
 * for a "text" field or a "Text"/"text" property on that target. Without either, the component
 * destroys itself. Localize looks up the tag through IgLocalization and writes the result, at
 * Awake, at Start or only when asked.
 */
using System;
using System.Reflection;
using UnityEngine;


[AddComponentMenu("IG/Localized")]
public class IgLocalized : MonoBehaviour, IgLocalize
{
	static BindingFlags BINDINGFLAGS = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    
    [LocalizationTag]
    public string tag;

    public enum When{ Awake, Start, Manual}
	[HideInInspector]
	public When whenToInitialize = When.Start;
	
	[HideInInspector]
    public Component component;
	[HideInInspector]
    protected Type objType;
    protected FieldInfo fieldInfo;
    protected PropertyInfo propertyInfo;
	
	
	/// <summary>
	/// These flags make Awake and Start run once each, even when Localize calls them before Unity
	/// does.
	/// </summary>
	protected bool wasAwake = false;
	protected bool wasStarted = false;

    void Awake()
    {
		if (wasAwake)
			return;
		wasAwake = true;
		
		//Use GUIText by default
		if (component == null)
		{
			component = guiText;
		}
		
		if (component == null)
		{
			component = (TextMesh)gameObject.GetComponent(typeof(TextMesh));
		}
		
		if (component == null)
		{
			component = gameObject.GetComponent(typeof(SpriteText)) as SpriteText;
		}
		
		if (component != null)
		{
		    objType = component.GetType();
		    fieldInfo  = objType.GetField("text", BINDINGFLAGS);
		    propertyInfo = objType.GetProperty("Text", BINDINGFLAGS);
			if (propertyInfo == null)
			    propertyInfo = objType.GetProperty("text", BINDINGFLAGS);
		    if (fieldInfo == null && propertyInfo == null)
		    {
		        component = null;
		        Debug.LogWarning("Localized component references a component that does not have the required field: text");
		    }
		}
		
		if (component == null)
		{
		    Debug.LogWarning("Localized component unable to locate a localizable component");
		    Destroy(this);
		}
		else if (whenToInitialize == When.Awake)
		{
		    Localize();
		}
    }

    void Start()
    {
		if (!wasAwake)
			Awake();

		if(wasStarted)
			return;

		wasStarted = true;
				
		if(whenToInitialize == When.Start)
		    Localize();
    }
		
	//It is better to use strongly typed tag via Localize(IgLocalizationTag _tag)
	public void 	Localize(IgLocalizationTag _tag)
	{
		// Switching to Manual before the early Start keeps Start from localizing with the old tag
		// just before the new one is set.
		if (!wasStarted)
		{
			whenToInitialize = When.Manual;
			Start(); //Call implicit Start to prepare component
		}

		tag = _tag.tag;
		Localize();		
	}

    public void Localize()
    {
		if (!wasStarted)
		    Start(); //Call implicit Start to prepare component
		
		// The space tag clears the text instead of looking anything up.
		if (tag == IgLocalizationTag.space.tag)
		{
			Set(string.Empty);
		} 
		else
	    	Set(IgLocalization.instance.GetString(new IgLocalizationTag(this.tag)));
    }

	public void LocalizeSpace()
	{
		Localize(IgLocalizationTag.space);
	}
	
	public void SetText(string val)
	{
		Set(val);
	}

    /// <summary>
    /// Writes through both the field and the property when both were found.
    /// </summary>
    private void Set(object value)
    {
        if (fieldInfo != null)
            fieldInfo.SetValue(component, value);
        if (propertyInfo != null)
            propertyInfo.SetValue(component, value, null);
    }
}
