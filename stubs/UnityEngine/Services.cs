// Stand-in for Unity's PlayerPrefs, Resources, TextAsset, SystemInfo, SystemLanguage, AsyncOperation and the script attributes the game uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    // Preferences kept as "key<TAB>type<TAB>value" lines in playerprefs.txt under Application.persistentDataPath.
    public static class PlayerPrefs
    {
        private const string FileName = "playerprefs.txt";
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private static string _loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        // Loaded on first use, and again if the data folder was pointed elsewhere since.
        private static void EnsureLoaded()
        {
            string path = FilePath;
            if (_loadedFrom == path)
            {
                return;
            }
            _loadedFrom = path;
            _values.Clear();
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3)
                {
                    continue;
                }
                string key = Unescape(parts[0]), raw = Unescape(parts[2]);
                switch (parts[1])
                {
                    case "i" when int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i):
                        _values[key] = i;
                        break;
                    case "f" when float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f):
                        _values[key] = f;
                        break;
                    case "s":
                        _values[key] = raw;
                        break;
                }
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            EnsureLoaded();
            return _values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            EnsureLoaded();
            return _values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            EnsureLoaded();
            return _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            EnsureLoaded();
            _values[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            EnsureLoaded();
            _values[key] = value;
        }

        public static void SetString(string key, string value)
        {
            EnsureLoaded();
            _values[key] = value ?? "";
        }

        public static bool HasKey(string key)
        {
            EnsureLoaded();
            return _values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            EnsureLoaded();
            _values.Remove(key);
        }

        internal static void SaveIfLoaded()
        {
            if (_loadedFrom is not null)
            {
                Save();
            }
        }

        public static void Save()
        {
            EnsureLoaded();
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in _values)
            {
                string type = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string raw = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(Escape(kv.Key)).Append('\t').Append(type).Append('\t').Append(Escape(raw)).Append('\n');
            }
            try
            {
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (IOException e)
            {
                Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message);
            }
        }
    }

    // Assets under Assets/Resources: a file whose name matches the path gives a blank object of the asked type.
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();
        private static string _folder;

        // The start may point this elsewhere; by default it is found by walking up to the folder holding Assets/Resources.
        public static string folder
        {
            get => _folder ??= FindFolder();
            set => _folder = value;
        }

        private static string FindFolder()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo d = new DirectoryInfo(start); d is not null; d = d.Parent)
                {
                    if (Directory.Exists(Path.Combine(d.FullName, "Assets", "Resources")))
                    {
                        return Path.Combine(d.FullName, "Assets", "Resources");
                    }
                }
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "Assets", "Resources");
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        internal static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (_loaded.TryGetValue((path, systemTypeInstance), out Object cached) && cached)
            {
                return cached;
            }
            string file = FindFile(path);
            if (file is null)
            {
                return null;
            }
            string name = path.Substring(path.LastIndexOf('/') + 1);
            Object asset = CreateBlank(systemTypeInstance, name, file);
            if (asset is not null)
            {
                _loaded[(path, systemTypeInstance)] = asset;
            }
            return asset;
        }

        private static string FindFile(string path)
        {
            string dir = folder;
            int slash = path.LastIndexOf('/');
            if (slash >= 0)
            {
                dir = Path.Combine(dir, path.Substring(0, slash).Replace('/', Path.DirectorySeparatorChar));
            }
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string name = path.Substring(slash + 1);
            return Directory.EnumerateFiles(dir)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f) == name)
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private static Object CreateBlank(Type type, string name, string file)
        {
            if (type == typeof(GameObject))
            {
                // A loaded prefab is an asset, not a scene object.
                var go = new GameObject(name);
                EngineLoop.MakeTemplate(go);
                return go;
            }
            // Asking for Object gives a TextAsset of the file's text whatever the file holds,
            // unlike Unity, which gives the asset as its real type, such as a GameObject for a
            // prefab.
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                return new TextAsset(File.ReadAllText(file)) { name = name };
            }
            // Asking for a component type gives null in this stub, unlike Unity, which gives that
            // component from the root of the prefab at the path.
            if (!typeof(Object).IsAssignableFrom(type) || type.IsAbstract || typeof(Component).IsAssignableFrom(type))
            {
                return null;
            }
            if (type == typeof(UIElements.StyleSheet))
            {
                // Of a style sheet only the class rules that set display: none are read.
                var sheet = new UIElements.StyleSheet { name = name };
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"\.([\w-]+)\s*\{[^}]*display\s*:\s*none"))
                {
                    sheet._noDisplay.Add(m.Groups[1].Value);
                }
                return sheet;
            }
            if (type == typeof(Texture2D))
            {
                // A texture has at least one pixel: the blank one is a single clear pixel.
                return new Texture2D(1, 1) { name = name };
            }
            if (type == typeof(Material))
            {
                // A material needs a shader; the project renders with URP, so the blank one is URP Lit.
                return new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            }
            var o = (Object)NewBlank(type);
            o.name = name;
            return o;
        }

        // Parameterless constructor if there is one (public or not), else the shortest one with default arguments.
        private static object NewBlank(Type type)
        {
            ConstructorInfo[] ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ConstructorInfo best = ctors.OrderBy(c => c.GetParameters().Length).FirstOrDefault();
            if (best is null)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
            object[] args = best.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            return best.Invoke(args);
        }
    }

    public class TextAsset : Object
    {
        private readonly string _text;

        public TextAsset(string text)
        {
            _text = text ?? "";
        }

        public string text => _text;
        public override string ToString() => _text;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;

        // No graphics device in this host, the name Unity reports in batch mode.
        public static string graphicsDeviceName => "Null Device";

        /// <summary>
        /// Taken from the memory the .NET garbage collector may use, which a container or
        /// configured GC limit can make smaller than the physical memory that Unity reports here.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public enum SystemLanguage
    {
        Afrikaans,
        Arabic,
        Basque,
        Belarusian,
        Bulgarian,
        Catalan,
        Chinese,
        Czech,
        Danish,
        Dutch,
        English,
        Estonian,
        Faroese,
        Finnish,
        French,
        German,
        Greek,
        Hebrew,
        Hungarian,
        Icelandic,
        Indonesian,
        Italian,
        Japanese,
        Korean,
        Latvian,
        Lithuanian,
        Norwegian,
        Polish,
        Portuguese,
        Romanian,
        Russian,
        SerboCroatian,
        Slovak,
        Slovenian,
        Spanish,
        Swedish,
        Thai,
        Turkish,
        Ukrainian,
        Vietnamese,
        ChineseSimplified,
        ChineseTraditional,
        Hindi,
        Unknown,
    }

    // Finished by the operation's owner (e.g. a web request) through SetDone; completed is raised on the frame loop's thread.
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;
        private volatile bool _isDone;

        public bool isDone => _isDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (_isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    _completed += value;
                }
            }
            remove => _completed -= value;
        }

        // Safe to call from any thread; the event fires at the next frame.
        internal void SetDone()
        {
            EngineLoop.Post(() =>
            {
                if (_isDone)
                {
                    return;
                }
                _isDone = true;
                Action<AsyncOperation> handler = _completed;
                _completed = null;
                handler?.Invoke(this);
            });
        }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute()
        {
            loadType = RuntimeInitializeLoadType.AfterSceneLoad;
        }

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }

        public string tooltip { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
            this.header = header;
        }

        public string header { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        public float min { get; }
        public float max { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(int minLines, int maxLines)
        {
            this.minLines = minLines;
            this.maxLines = maxLines;
        }

        public int minLines { get; }
        public int maxLines { get; }
    }

    // AddComponent adds the required components first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] _types;

        public RequireComponent(Type requiredComponent)
        {
            _types = new[] { requiredComponent };
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            _types = new[] { requiredComponent, requiredComponent2 };
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    // The frame loop runs lower orders first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }
}
