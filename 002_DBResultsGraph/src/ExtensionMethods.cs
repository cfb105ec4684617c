/*
 * Uses reflection to snapshot, restore and deep-copy objects. BackupClass saves an object's public
 * read/write properties into a dictionary, nesting a dictionary for each reference-type
 * sub-object, and RestoreClass walks that dictionary back into the live object, setting only
 * changed values and optionally writing a text record of each change. DeepClone copies every field
 * of an object graph, keeping a map from originals to copies so shared and cyclic references stay
 * shared in the copy. Members whose names start with "Owner" are skipped by all three to stop them
 * recursing back up to a parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace DBResultsGraph
{
    public static class ExtensionMethods
    {
        public static Dictionary<string, object> BackupClass<T>(this T original, params object[] args)
        {
            var type = original.GetType();
            var savedProperties = new Dictionary<string, object>();

            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var property in properties)
            {
                // Only properties with both a getter and a setter are saved, since RestoreClass
                // must be able to write each one back.
                if (!property.CanRead || !property.CanWrite)
                {
                    continue;
                }

                if (property.Name.StartsWith("Owner"))
                {
                    // Assume never changed (and causes infinite recursion)
                    continue;
                }

                var t = property.PropertyType;

                // Arrays and generic types such as lists are not saved at all, so RestoreClass
                // leaves them as they are.
                if (t.IsArray || t.IsGenericType)
                {
                    continue;
                }

                var val = property.GetValue(original, null);

                // Strings, value types, nulls and types whose names start with "OneDimensional" or
                // "TwoDimensional" are stored as they are; other objects become a nested
                // dictionary.
                if (val != null && !t.IsValueType && t != typeof(string) && !t.Name.StartsWith("OneDimensional") && !t.Name.StartsWith("TwoDimensional"))
                {
                    // Recursively backup sub-objects
                    val = BackupClass(val, new Dictionary<string, object>());
                }

                savedProperties[property.Name] = val;
            }

            return savedProperties;
        }

        /// <summary>
        /// A null writer restores without building any change record; otherwise the record starts
        /// with an "@@" line naming the object.
        /// </summary>
        public static void RestoreClass<T>(this T original, Dictionary<string, object> properties, StreamWriter writer, string objName)
        {
            if (writer != null)
            {
                var diffs = new StringBuilder();
                diffs.AppendLine().Append("@@ " + objName).AppendLine();

                RestoreClass(original, properties, diffs);
                
                writer.Write(diffs.ToString());
            }
            else
            {
                RestoreClass(original, properties, null); 
            }
        }

        /// <summary>
        /// Nested dictionaries are restored into the sub-object the property holds now, under an
        /// "@" line with the property name, rather than replacing it. Other values are compared
        /// with Equals, and only changed ones are set and logged, for example "Width: was '10',
        /// restored to '12'".
        /// </summary>
        public static void RestoreClass<T>(this T original, Dictionary<string, object> properties, StringBuilder diffs)
        {
            var type = original.GetType();
            var diffRequired = diffs != null;
            // The exact type name is matched, so table annotation items keep their current
            // location.
            var skipLocationAnnotations = type.Name == "SGraphTableAnnotationItems";

            foreach (var kvp in properties)
            {
                // The location of table annotations is not restored
                if (skipLocationAnnotations && kvp.Key == "Location")
                {
                    continue;
                }

                // The saved name is looked up on the object's runtime type, so a snapshot must be
                // restored onto an object of the same type it was taken from.
                var property = type.GetProperty(kvp.Key);
                var oldVal = property.GetValue(original, null);

                if (kvp.Value is Dictionary<string, object> val)
                {
                    if (diffRequired)
                    {
                        diffs.Append("@ ").Append(kvp.Key).AppendLine();
                    }
                    RestoreClass(oldVal, val, diffs);
                    continue;
                }

                var hasChanged = false;
                if (oldVal == null)
                {
                    if (kvp.Value != null)
                    {
                        hasChanged = true;
                    }
                }
                else if (!oldVal.Equals(kvp.Value))
                {
                    hasChanged = true;
                }

                if (hasChanged)
                {
                    property.SetValue(original, kvp.Value, null);

                    if (diffRequired)
                    {
                        diffs.Append(kvp.Key)
                             .Append(": was '").Append(oldVal).Append("'")
                             .Append(", restored to '").Append(kvp.Value).Append("'")
                             .AppendLine();
                    }
                }
            }
        }

        /// <summary>
        /// Each call starts a fresh map from originals to copies, so separate clones share nothing.
        /// </summary>
        public static T DeepClone<T>(this T original, params object[] args)
        {
            var copies = new Dictionary<object, object>();
            return DeepClone(original, copies, args);
        }

        /// <param name="args">Constructor arguments, if required</param>
        private static T DeepClone<T>(this T original, Dictionary<object, object> copies, params object[] args)
        {
            // The runtime type is used, so a derived object is cloned as its own type; a null
            // original cannot be cloned.
            var type = original.GetType();

            // De-dup objects set multiple times
            if (copies.TryGetValue(original, out var currentCopy))
            {
                return (T)currentCopy;
            }

            T result;
            
            if (!type.IsArray)
            {
                // Create a new instance of the object
                result = (T)Activator.CreateInstance(type, args);
                // Registered before the fields are copied, so a field pointing back to this object
                // resolves to this copy.
                copies.Add(original, result);

                // Deep copy each field that can be assigned an object (recursively), base classes'
                // private fields too.
                var fields = new List<FieldInfo>();
                // DeclaredOnly on each level of the base chain collects each private field once,
                // under the type that declares it.
                for (var declaringType = type; declaringType != null; declaringType = declaringType.BaseType)
                    fields.AddRange(declaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fields
                    .Where(fieldInfo => !fieldInfo.Name.StartsWith("Owner")) // Prevent infinite recursion
                    .ToList()
                    .ForEach(fieldInfo =>
                    {
                        var value = fieldInfo.GetValue(original);
                        var fieldInfoFieldType = fieldInfo.FieldType;
                        
                        // Value types and strings are copied as they are; every other non-null
                        // reference is cloned through the shared map.
                        if (value != null && !fieldInfoFieldType.IsValueType && fieldInfoFieldType != typeof(string))
                        {
                            value = DeepClone(value, copies);
                        }

                        fieldInfo.SetValue(result, value);
                    });
            }
            else
            {
                //Clone the array
                var array         = (Array)(object)original;
                // Array.Clone is shallow; reference elements other than strings are replaced one by
                // one below.
                var copied        = (Array)array.Clone();

                copies.Add(original, copied);

                var elementType = type.GetElementType();

                // Arrays of value types are complete after Array.Clone.
                if (elementType != null && !elementType.IsValueType)
                {
                    var lengths = new int[type.GetArrayRank()];
                    var indices = new int[lengths.Length];

                    for (var i = 0; i < lengths.Length; ++i)
                        lengths[i] = copied.GetLength(i);

                    // The last dimension turns fastest, so indices run through the array like an
                    // odometer.
                    var j = lengths.Length - 1;
                    
                    do
                    {
                        // An empty array has no element at index zero, so the single pass of the
                        // loop reads nothing.
                        if (copied.Length != 0)
                        {
                            // Inner array items
                            var oldVal = copied.GetValue(indices);
                            
                            if (oldVal != null && !(oldVal is string))
                            {
                                copied.SetValue(DeepClone(oldVal, copies), indices);
                            }
                        }
                        
                    } while (Increment(indices, lengths, j));
                }
                result = (T)(object)copied;
            }
            
            return result;
        }

        /// <summary>
        /// Advances the index in dimension p and carries into p - 1 when it overflows, returning
        /// false once the first dimension overflows. Example with lengths 2 and 3: {0,2} becomes
        /// {1,0}, and {1,2} returns false.
        /// </summary>
        private static bool Increment(int[] indices, int[] lengths, int p)
        {
            if (p > -1)
            {
                ++indices[p];

                if (indices[p] < lengths[p])
                    return true;

                if (Increment(indices, lengths, p - 1))
                {
                    indices[p] = 0;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

    }
}
