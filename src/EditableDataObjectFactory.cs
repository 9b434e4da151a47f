using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

/// <summary>
/// Builds objects from decoded JSON: "type" names the class and every other key a public field. An
/// object whose data has an "id" can be pointed at by a DataEditor.Ptr field, which the data gives as
/// that id and FixupPointers resolves.
/// </summary>
public static class EditableDataObjectFactory
{
    // The asset of the project being built; its EditableDataObjectAssets are loaded from it.
    public static CLoadedAsset m_currentLoadedAsset;

    private static Dictionary<string, object> s_objectsById = new Dictionary<string, object>();
    private static Dictionary<DataEditor.ProjectObject, List<string>> s_idsByProject = new Dictionary<DataEditor.ProjectObject, List<string>>();
    private static List<KeyValuePair<object, string>> s_pointersToFix = new List<KeyValuePair<object, string>>();

    /// <summary>
    /// The other parameters say where the factory builds a nested object: its project (null for the
    /// root object, which becomes the project when it is one), the object and field that hold it, its
    /// index in that field's list (-1 outside a list) and its depth (-1 for the root).
    /// </summary>
    public static object CreateObject(Hashtable data, DataEditor.ProjectObject project, object parent, string fieldName, int listIndex, int depth)
    {
        string typeName = data["type"] as string;
        Type type = null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = type ?? (typeName == null ? null : assembly.GetType(typeName));
        }
        if (type == null)
        {
            DebugConsole.LogError("No class " + typeName + " for " + (parent == null ? "the root" : parent.GetType().Name + "." + fieldName + (listIndex >= 0 ? "[" + listIndex + "]" : string.Empty)));
            return null;
        }
        return CreateObject(type, data, project, parent, fieldName, listIndex, depth);
    }

    public static object CreateObject(Type type, Hashtable data, DataEditor.ProjectObject project, object parent, string fieldName, int listIndex, int depth)
    {
        if (data == null)
        {
            return null;
        }
        object obj = Activator.CreateInstance(type, true);
        if (depth < 0)
        {
            project = obj as DataEditor.ProjectObject;
        }
        if (data["id"] != null)
        {
            string id = Convert.ToString(data["id"], CultureInfo.InvariantCulture);
            s_objectsById[id] = obj;
            if (project != null)
            {
                if (!s_idsByProject.ContainsKey(project))
                {
                    s_idsByProject[project] = new List<string>();
                }
                s_idsByProject[project].Add(id);
            }
        }
        Fill(obj, data, project, depth + 1);

        DataEditor.EditableDataObjectAsset asset = obj as DataEditor.EditableDataObjectAsset;
        if (asset != null && m_currentLoadedAsset != null)
        {
            CAssetManager.Singleton.LoadAsset(asset, m_currentLoadedAsset);
        }
        return obj;
    }

    public static void FillObject(object obj, Hashtable data)
    {
        if (data != null)
        {
            Fill(obj, data, obj as DataEditor.ProjectObject, 0);
        }
    }

    /// <summary>
    /// Points each Ptr read since the last fixup at the object of its id.
    /// </summary>
    public static void FixupPointers()
    {
        foreach (KeyValuePair<object, string> pointer in s_pointersToFix)
        {
            object target;
            if (s_objectsById.TryGetValue(pointer.Value, out target))
            {
                pointer.Key.GetType().GetField("m_ptr").SetValue(pointer.Key, target);
            }
            else
            {
                DebugConsole.LogWarning("No object with id " + pointer.Value);
            }
        }
        s_pointersToFix.Clear();
    }

    /// <summary>
    /// Forgets the objects built for po, so that their ids point nowhere any more.
    /// </summary>
    public static void DestroyObjects(DataEditor.ProjectObject po)
    {
        List<string> ids;
        if (s_idsByProject.TryGetValue(po, out ids))
        {
            foreach (string id in ids)
            {
                s_objectsById.Remove(id);
            }
            s_idsByProject.Remove(po);
        }
    }

    /// <summary>
    /// The reverse of FillObject for the plain fields: numbers, bools, strings and enums.
    /// </summary>
    public static void HashObject(object obj, Hashtable data)
    {
        foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (field.FieldType.IsEnum)
            {
                data[field.Name] = field.GetValue(obj).ToString();
            }
            else if (field.FieldType.IsPrimitive || field.FieldType == typeof(string))
            {
                data[field.Name] = field.GetValue(obj);
            }
        }
    }

    private static void Fill(object obj, Hashtable data, DataEditor.ProjectObject project, int depth)
    {
        foreach (DictionaryEntry entry in data)
        {
            FieldInfo field = obj.GetType().GetField((string)entry.Key, BindingFlags.Instance | BindingFlags.Public);
            if (field != null)
            {
                field.SetValue(obj, ToFieldType(field.FieldType, entry.Value, project, obj, field.Name, -1, depth));
            }
        }
    }

    private static object ToFieldType(Type type, object value, DataEditor.ProjectObject project, object parent, string fieldName, int listIndex, int depth)
    {
        if (value == null)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DataEditor.Ptr<>))
        {
            object pointer = Activator.CreateInstance(type);
            s_pointersToFix.Add(new KeyValuePair<object, string>(pointer, Convert.ToString(value, CultureInfo.InvariantCulture)));
            return pointer;
        }
        Hashtable table = value as Hashtable;
        if (table != null)
        {
            return table.ContainsKey("type") ? CreateObject(table, project, parent, fieldName, listIndex, depth) : CreateObject(type, table, project, parent, fieldName, listIndex, depth);
        }
        ArrayList items = value as ArrayList;
        if (items != null)
        {
            IList list = (IList)Activator.CreateInstance(type);
            Type itemType = type.GetGenericArguments()[0];
            for (int i = 0; i < items.Count; ++i)
            {
                list.Add(ToFieldType(itemType, items[i], project, parent, fieldName, i, depth));
            }
            return list;
        }
        if (type.IsEnum)
        {
            return value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, Convert.ToInt64(value));
        }
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
