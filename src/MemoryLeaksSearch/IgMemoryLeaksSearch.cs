/*
 * Diagnostic helpers for hunting memory leaks that write loaded objects and object references to
 * the log or to files in the persistent data folder. CheckNewObjects compares the textures loaded
 * now against the snapshot from the previous call and logs additions and removals. LogAllObjects
 * writes every loaded object to objects.log, with textures last and sorted by size. LogAllTypes
 * collects static fields of types in the executing assembly and the assemblies it references,
 * follows public instance fields outward breadth first, and writes to types.log the reference
 * chain that first reached each object of interest. The two file writers share the static writer
 * opened by OpenFile and close it when they finish.
 */
#define ENABLE_LOG


using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.IO;

using UnityEngine;




namespace MemoryLeaksSearch
{
    public class IgMemoryLeaksSearch
    {
        /// <summary>
        /// Copies the name and type string when the snapshot is taken, so a removal can still be
        /// reported from the stored values after the object itself is gone.
        /// </summary>
        private struct ObjectInformation
        {
            public string name;
            public string type;
            public ObjectInformation(Object obj)
            {
                name = obj.name;
                type = obj.GetType().ToString();
            }
        }
        /// <summary>
        /// Snapshot from the previous CheckNewObjects call, keyed by object. It is null until the
        /// first call, which only records a baseline and logs nothing.
        /// </summary>
        static Dictionary<Object, ObjectInformation> lastObjects = null;

        public static void CheckNewObjects()
        {
            Object[] allObjects = Resources.FindObjectsOfTypeAll(typeof(Object));
            Dictionary<Object, ObjectInformation> curDictionary = new Dictionary<Object, ObjectInformation>();
            foreach (Object obj in allObjects)
            {
                // Although every object is queried, only textures are tracked.
                if (!(obj is Texture))
                    continue;

                curDictionary.Add(obj, new ObjectInformation(obj));

                if (lastObjects == null)
                    continue;

                // Objects found in both snapshots are removed from the old one, so whatever
                // remains in lastObjects afterwards is exactly what disappeared.
                if (lastObjects.ContainsKey(obj))
                {
                    lastObjects.Remove(obj);
                }
                else
                {
                    Debug.Log("Added " + obj.GetType() + " '" + obj.name + "'");
                }
            }

            if (lastObjects != null)
            {
                foreach (KeyValuePair<Object, ObjectInformation> obj in lastObjects)
                {
                    Debug.Log("Removed " + obj.Value.type + " '" + obj.Value.name + "'");
                }
            }

            // The current snapshot replaces the old one for the next comparison.
            lastObjects = curDictionary;
        }



        /// <summary>
        /// Shared writer set by OpenFile and closed and cleared by the method that opened it;
        /// because it is a single static field, only one log file can be open at a time.
        /// </summary>
        private static StreamWriter file;

        /// <summary>
        /// Non-texture entries keep a size of 0.
        /// </summary>
        private struct ObjectSizeEntry
        {
            public Object obj;
            public int size;
            public ObjectSizeEntry(Object obj)
            {
                this.obj = obj;
                size = 0;
                if (obj is Texture)
                    size = IgUtils.CalculateTextureSizeBytes(obj as Texture);
            }
        }
        public static void LogAllObjects()
        {
            // Stops without writing if the file could not be created.
            if (!OpenFile("objects.log"))
                return;

            // make sure all possible assets are garbage collected
            Resources.UnloadUnusedAssets();

            List<ObjectSizeEntry> sized = new List<ObjectSizeEntry>();

            Object[] allObjects = Resources.FindObjectsOfTypeAll(typeof(Object));
            foreach (Object obj in allObjects)
            {
                // Text assets are left out of the log entirely.
                if (obj is TextAsset)
                    continue;

                if (obj is Texture)
                {
                    sized.Add(new ObjectSizeEntry(obj));
                    continue;
                }

                file.WriteLine("Loaded " + obj.GetType() + " '" + obj.name + "'");
            }

            // Sorts largest first; entries of equal size compare as 0.
            sized.Sort((ObjectSizeEntry a, ObjectSizeEntry b) =>
            {
                if (a.size< b.size)
                    return 1;
                if (a.size> b.size)
                    return -1;
                return 0;
            });

            foreach (ObjectSizeEntry entry in sized)
            {
                file.WriteLine("Loaded " + entry.obj.GetType() + " '" + entry.obj.name + "', memory " + entry.size);
            }

            file.Close();
            file = null;
        }

        /// <summary>
        /// Adds the assembly and, recursively, every assembly it references. The set check skips
        /// repeats and stops reference cycles, and references that fail to load are skipped without
        /// error.
        /// </summary>
        private static void AddAssembly(Assembly assembly, HashSet<Assembly> assemblies)
        {
            if (assemblies.Contains(assembly))
                return;

            assemblies.Add(assembly);

            // recursively referenced assemblies
            AssemblyName[] referencedAssemblies = assembly.GetReferencedAssemblies();
            foreach (AssemblyName name in referencedAssemblies)
            {
                try
                {
                    Assembly referencedAssembly = Assembly.Load(name);
                    if (referencedAssembly != null)
                        AddAssembly(referencedAssembly, assemblies);
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// One node in the reference graph: the field that held the value (null for array
        /// elements), the value itself, and backRefId, the list index of the reference whose object
        /// owned it, or -1 for a static root. The hash code is taken once and stays 0 if the value
        /// is null or GetHashCode throws.
        /// </summary>
        private struct ObjectReference
        {
            public FieldInfo field;
            public object objRef;
            public int backRefId;
            public int hashCode;

            public ObjectReference(FieldInfo field, object obj, int id)
            {
                this.field = field;
                this.objRef = obj;
                this.backRefId = id;
                this.hashCode = 0;
                if (obj != null)
                {
                    try
                    {
                        this.hashCode = obj.GetHashCode();
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Two references are equal when they point to the same object, because == on object-typed
        /// fields tests identity, not value. An object reached along several paths is therefore
        /// recorded once, under the first path found.
        /// </summary>
        private class ObjectReferenceEqualityComparer : IEqualityComparer<ObjectReference>
        {
            public bool Equals(ObjectReference obj1, ObjectReference obj2)
            {
                return obj1.objRef == obj2.objRef;
            }

            public int GetHashCode(ObjectReference obj)
            {
                return obj.hashCode;
            }
        }



        /// <summary>
        /// Deletes any earlier file with the same name, then creates a new text file under
        /// Application.persistentDataPath and stores it in the shared writer.
        /// </summary>
        private static bool OpenFile(string fileName)
        {
            string filePath = Application.persistentDataPath + "/" + fileName;

            // Delete the file if it exists before writing.
            if (File.Exists(filePath))
                File.Delete(filePath);

            file = File.CreateText(filePath);
            if (file == null)
                return false;

            return true;
        }

        /// <summary>
        /// Screens out primitives and string, whose values hold no further references to follow;
        /// structs and enums are not excluded.
        /// </summary>
        private static bool IsReferenceType(System.Type typeInfo)
        {
            if (!typeof(object).IsAssignableFrom(typeInfo))
                return false;
            if (typeInfo.IsPrimitive)
                return false;
            if (typeInfo == typeof(string))
                return false;
            if (typeInfo == typeof(char))
                return false;
            if (typeInfo == typeof(short))
                return false;
            if (typeInfo == typeof(int))
                return false;
            if (typeInfo == typeof(long))
                return false;
            if (typeInfo == typeof(ushort))
                return false;
            if (typeInfo == typeof(uint))
                return false;
            if (typeInfo == typeof(ulong))
                return false;
            if (typeInfo == typeof(sbyte))
                return false;
            if (typeInfo == typeof(byte))
                return false;
            if (typeInfo == typeof(decimal))
                return false;
            if (typeInfo == typeof(double))
                return false;
            if (typeInfo == typeof(float))
                return false;
            return true;
        }

        /// <summary>
        /// Screens out string arrays and arrays of numeric primitives. Any other array passes,
        /// including bool[], and its elements are then checked one by one.
        /// </summary>
        private static bool IsReferenceArrayType(System.Type typeInfo)
        {
            if (typeInfo == typeof(string[]))
                return false;
            if (typeInfo == typeof(char[]))
                return false;
            if (typeInfo == typeof(short[]))
                return false;
            if (typeInfo == typeof(int[]))
                return false;
            if (typeInfo == typeof(long[]))
                return false;
            if (typeInfo == typeof(ushort[]))
                return false;
            if (typeInfo == typeof(uint[]))
                return false;
            if (typeInfo == typeof(ulong[]))
                return false;
            if (typeInfo == typeof(sbyte[]))
                return false;
            if (typeInfo == typeof(byte[]))
                return false;
            if (typeInfo == typeof(decimal[]))
                return false;
            if (typeInfo == typeof(double[]))
                return false;
            if (typeInfo == typeof(float[]))
                return false;
            return true;
        }

        private static void AddArrayObjectsReference(List<ObjectReference> objectReferences, HashSet<ObjectReference> objectHash, System.Array array, int id)
        {
            if (!IsReferenceArrayType(array.GetType()))
                return;

            // For one-dimensional arrays, each non-null element whose runtime type passes
            // IsReferenceType is recorded once, with the array's owner as its back reference.
            if (array.Rank == 1)
            {
                for (int i = 0; i < array.Length; ++i)
                {
                    object pureObj = array.GetValue(i);
                    if (pureObj == null)
                        continue;

                    if (!IsReferenceType(pureObj.GetType()))
                        continue;

                    ObjectReference objRef = new ObjectReference(null, pureObj, id);

                    if (!objectHash.Contains(objRef))
                    {
                        objectHash.Add(objRef);
                        objectReferences.Add(objRef);
                    }
                }
            }
            else
            {
                // A zero-length dimension means there are no elements, so the method returns
                // before indexing.
                int[] indices = new int[array.Rank];
                for (int i = 0; i < array.Rank; ++i)
                {
                    indices[i] = 0;
                    if (array.GetLength(i) == 0)
                        return;
                }

                // Walks every index tuple like an odometer: the first dimension is incremented,
                // and when it reaches its length it resets and carries into the next. For a 2x3
                // array the order is (0,0),(1,0),(0,1),(1,1),(0,2),(1,2), and the loop ends when
                // the carry runs past the last dimension.
                while (true)
                {
                    object pureObj = array.GetValue(indices);
                    if (pureObj != null)
                    {
                        ObjectReference objRef = new ObjectReference(null, pureObj, id);
                        if (!objectHash.Contains(objRef))
                        {
                            objectHash.Add(objRef);
                            objectReferences.Add(objRef);
                        }
                    }

                    int ii = 0;
                    for (; ii < indices.Length; ++ii)
                    {
                        indices[ii]++;
                        if (indices[ii] < array.GetLength(ii))
                            break;
                        indices[ii] = 0;
                    }

                    if (ii >= indices.Length)
                        break;
                }
            }
        }
        
        /// <summary>
        /// Records the value of every field of typeInfo selected by bindingFlags on data, as
        /// children of reference id. When data is null, reading an instance field throws; the
        /// exception is swallowed and the field skipped, so roots come only from static fields.
        /// </summary>
        private static void AddObjectReference(List<ObjectReference> objectReferences, HashSet<ObjectReference> objectHash, System.Type typeInfo, object data, BindingFlags bindingFlags, int id)
        {
            FieldInfo[] fieldInfo = typeInfo.GetFields(bindingFlags);
            foreach (FieldInfo fInfo in fieldInfo)
            {
                System.Type nextType = fInfo.FieldType;
                if (!IsReferenceType(nextType))
                    continue;
                
                object pureObj = null;
                try
                {
                    pureObj = fInfo.GetValue(data);
                }
                catch (System.Exception)
                {
                }
                if (pureObj == null)
                    continue;

                ObjectReference objRef = new ObjectReference(fInfo, pureObj, id);
                if (!objectHash.Contains(objRef))
                {
                    objectHash.Add(objRef);
                    objectReferences.Add(objRef);
                }
            }

            // For an array object, its elements are added as well as its fields.
            if (typeInfo.IsArray && data != null)
            {
                AddArrayObjectsReference(objectReferences, objectHash, data as System.Array, id);
            }

            // Private fields declared on a base class are not returned by GetFields on the derived
            // type, so the base chain is walked up to object; fields seen twice collapse in
            // objectHash.
            if (typeInfo.BaseType != null && typeInfo.BaseType != typeof(object))
            {
                AddObjectReference(objectReferences, objectHash, typeInfo.BaseType, data, bindingFlags, id);
            }
        }
        
        /// <summary>
        /// Decides which types are not walked: types in this namespace, so the search does not
        /// follow its own static state, plus System.Globalization, Mono namespaces, primitives and
        /// two named System types. Types with no namespace are never ignored.
        /// </summary>
        private static bool IgnoredType(System.Type typeInfo)
        {
            if (string.IsNullOrEmpty(typeInfo.Namespace))
                return false;

            if (typeInfo.Namespace == "MemoryLeaksSearch")
                return true;

            if (typeInfo.Namespace == "System")
            {
                // unreachable from objects
                if (typeInfo.FullName == "System.NumberFormatter")
                    return true;
                if (typeInfo.FullName == "System.TermInfoDriver")
                    return true;
            }

            if (typeInfo.Namespace == "System.Globalization")
                return true;

            if (typeInfo.IsPrimitive)
                return true;

            if (typeInfo.Namespace == "Mono")
                return true;
            if (typeInfo.Namespace.StartsWith("Mono."))
                return true;

            return false;
        }

        public static void LogAllTypes()
        {
            if (!OpenFile("types.log"))
                return;

            HashSet<Assembly> assemblies = new HashSet<Assembly>();
            // The walk starts from the assembly containing this code and every assembly it
            // references.
            AddAssembly(Assembly.GetExecutingAssembly(), assemblies);

            HashSet<ObjectReference> objectHash = new HashSet<ObjectReference>(new ObjectReferenceEqualityComparer());
            List<ObjectReference> objectReferences = new List<ObjectReference>();

            foreach (Assembly assembly in assemblies)
            {
                System.Type[] types = assembly.GetTypes();
                foreach (System.Type type in types)
                {
                    if (IgnoredType(type))
                        continue;
                    
                    // Root pass: static fields of each type that is not ignored become roots with
                    // back reference -1.
                    AddObjectReference(objectReferences, objectHash, type, null, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, -1);
                }
            }

            // Breadth-first pass: objectReferences grows while it is iterated, so children
            // appended here are visited later in the same loop, and each child stores i, its
            // parent's index. From here on only public instance fields are followed.
            for (int i = 0; i < objectReferences.Count; ++i)
            {
                ObjectReference objRef = objectReferences[i];
                if (objRef.objRef == null)
                    continue;

                System.Type typeInfo = objRef.objRef.GetType();

                if (IgnoredType(typeInfo))
                    continue;

                AddObjectReference(objectReferences, objectHash, typeInfo, objRef.objRef, BindingFlags.Instance | BindingFlags.Public, i);
            }

            for (int i = 0; i < objectReferences.Count; ++i)
            {
                ObjectReference objRef = objectReferences[i];
                if (objRef.objRef == null)
                    continue;

                System.Type typeInfo = objRef.objRef.GetType();
                // Reports only the two named game types, any type whose name starts with "Ig", and
                // textures, meshes and materials.
                if (typeInfo == typeof(BrideRia) ||
                    typeInfo == typeof(IgCombatUI) ||
                    typeInfo.Name.StartsWith("Ig") ||
                    typeof(Texture).IsAssignableFrom(typeInfo) ||
                    typeof(Mesh).IsAssignableFrom(typeInfo) ||
                    typeof(Material).IsAssignableFrom(typeInfo))
                {
                    file.WriteLine("Reference to " + typeInfo.FullName);
                    try
                    {
                        // The Unity name is read inside a try so a failing name lookup does not
                        // stop the report.
                        if (typeof(Object).IsAssignableFrom(typeInfo))
                            file.WriteLine(" Unity name : " + (objRef.objRef as Object).name);
                    }
                    catch (System.Exception)
                    {
                    }
                    ObjectReference curRef = objRef;
                    // Follows backRefId up to the root, writing each field on the path. The loop
                    // ends because a parent is always added before its children, so each step
                    // moves to a smaller index until it reaches -1.
                    while (true)
                    {
                        if (curRef.field != null)
                            file.WriteLine("  from " + curRef.field.ReflectedType.FullName + " -> " + curRef.field.Name);
                        if (curRef.backRefId < 0)
                            break;
                        curRef = objectReferences[curRef.backRefId]; 
                    }
                }
            }

            file.Close();
            file = null;
        }

        private class MemorySize
        {
            public int size;
            public int typeSize;
            public System.Type type;

            /// <summary>
            /// Orders by size descending: for sizes 10 and 30 the result is 20, so the 30 entry
            /// sorts first.
            /// </summary>
            public static int Compare(MemorySize x, MemorySize y)
            {
                return y.size - x.size;
            }
        }
    }
}
