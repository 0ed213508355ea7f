/*
 * Binds fields of a subclass to objects found under a parent GameObject, matching each field's
 * name to a GameObject name. Initialization reads every public and non-public instance field by
 * reflection and searches the parent and all its descendants, inactive ones included. GameObject
 * fields are filled only when marked GameObjectToGet. Component fields are filled when the class
 * has ComponentsAllToGet, or when ComponentToGet is on the field or the class, unless
 * ComponentNotToGet is on the field. A missing object or component is logged and makes the result
 * false, but the remaining fields are still bound.
 */
using UnityEngine;
using System;
using System.Reflection;

[AttributeUsage (AttributeTargets.Field | AttributeTargets.Class)]
public class ComponentToGet : Attribute {}

[AttributeUsage (AttributeTargets.Field | AttributeTargets.Class)]
public class ComponentNotToGet : Attribute {}

[AttributeUsage (AttributeTargets.Field)]
public class GameObjectToGet : Attribute {}

[AttributeUsage (AttributeTargets.Class)]
public class ComponentsAllToGet : Attribute {}

public class IgPrefabClassConstructor
{
    public static string gameObjectTypeName =  typeof(GameObject).Name;

    public virtual bool Initialization(GameObject parent)
    {
        try
        {
            if (parent == null) return false;

            Type par = GetType ();
            FieldInfo[] fis = par.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if(fis == null || fis.Length == 0) 
                return false;

            Transform[] gos = parent.GetComponentsInChildren<Transform>(true);

            if(gos == null || gos.Length == 0) 
                return false;

            bool find_all_1 = true;
            bool all =  GetType().IsDefined(typeof(ComponentsAllToGet), true);

            for(int i = 0; i < fis.Length; i++)
            {
                Type ft = fis[i].FieldType;
                if(ft == null) continue;



                // Matches the field type by its type name rather than by Type identity.
                if(ft.Name == gameObjectTypeName && fis[i].IsDefined(typeof(GameObjectToGet), false))
                {
                    GameObject finded = FindGo(gos, fis[i].Name);
                    if(finded == null)
                    {
                        Debug.LogError("Not find GameObject by name: " + fis[i].Name);
                        find_all_1 = false;
                    }
                    else
                    {
                        fis[i].SetValue(this, finded);
                    }

                    continue;
                }

                if(!ft.IsSubclassOf(typeof(Component))) continue;
                // Attributes are checked with inheritance, so a marker on a base class applies to
                // subclasses.
                if(!all && !fis[i].IsDefined(typeof(ComponentToGet), true) && !par.IsDefined(typeof(ComponentToGet), true)) continue;
                if(fis[i].IsDefined(typeof(ComponentNotToGet), true)) continue;

                GameObject go = FindGo(gos, fis[i].Name);
                if(go == null)
                {
                    Debug.LogError("Not find GameObject by name: " + fis[i].Name);
                    find_all_1 = false;
                }
                else
                {
                    // Takes the first component of the field's exact declared type on the named
                    // object.
                    Component find = go.GetComponent(ft);
                    if(find == null)
                    {
                        Debug.LogError("Not find Component in gameObject by name: " + fis[i].Name);
                        find_all_1 = false;
                    }
                    else
                    {
                        fis[i].SetValue(this, find);
                    }
                }
            }
            return find_all_1;
        }
        catch (Exception e)
        {
            // Any reflection or lookup exception aborts the binding, is logged, and yields false;
            // fields already set keep their values.
            Debug.LogError("error constructor game object: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the first name match in GetComponentsInChildren order, which includes the parent
    /// itself; later objects with the same name are never returned.
    /// </summary>
    GameObject FindGo(Transform[] gos, string _name)
    {
        if(gos == null || gos.Length == 0) return null;

        for(int i = 0; i < gos.Length; i++)
        {
            if(gos[i].gameObject != null && gos[i].gameObject.name == _name)
            {
                return gos[i].gameObject;
            }
        }

        return null;
    }
}
