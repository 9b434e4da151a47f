// Stand-in for Unity's UnityEngine: Application, Time, Screen, Debug, Random and the script attributes.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The host's setting UNITY_PERSISTENT_DATA_PATH, by default "persistent" beside the program.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Setting("UNITY_PERSISTENT_DATA_PATH", "persistent")));
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static string Setting(string variable, string folderBesideProgram)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? Path.Combine(AppContext.BaseDirectory, folderBesideProgram) : value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// This stub starts the clock when the Time class is first initialized, so
        /// realtimeSinceStartup can read less than in Unity, which counts from the start of the
        /// game.
        /// </summary>
        static Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub gives a fixed 1280 by 720, while Unity reports the current screen or window
        /// size.
        /// </summary>
        public static int width
        {
            get { return 1280; }
        }

        public static int height
        {
            get { return 720; }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();

        /// <summary>From min up to but not including max.</summary>
        public static int Range(int min, int max)
        {
            return s_random.Next(min, max);
        }
    }

    public enum SendMessageOptions
    {
        DontRequireReceiver
    }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    public class ExecuteInEditMode : Attribute
    {
    }

    public class HideInInspector : Attribute
    {
    }
}
