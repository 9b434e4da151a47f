// Stand-in for Unity's UnityEngine: Resources and TextAsset. Resources are the files of a folder, the
// host's setting UNITY_RESOURCES_PATH, by default "Resources" beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }
    }

    public static class Resources
    {
        static Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();

        /// <summary>The file whose path without its extension is path; the same object until it is unloaded.</summary>
        public static Object Load(string path)
        {
            string fullPath = Path.Combine(Application.Setting("UNITY_RESOURCES_PATH", "Resources"), path);
            string folder = Path.GetDirectoryName(fullPath);
            string file = Directory.Exists(folder) ? Array.Find(Directory.GetFiles(folder), f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(fullPath)) : null;
            if (file == null)
            {
                return null;
            }
            Object asset;
            if (!s_loaded.TryGetValue(file, out asset) || asset == null)
            {
                asset = s_loaded[file] = Asset(file, () => File.ReadAllBytes(file));
            }
            return asset;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            assetToUnload.m_destroyed = true;
        }

        // A file named *.prefab is a GameObject of its name; any other file a TextAsset of its bytes.
        internal static Object Asset(string fileName, Func<byte[]> read)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            if (fileName.EndsWith(".prefab"))
            {
                return new GameObject(name);
            }
            return new TextAsset(read()) { name = name };
        }
    }
}
