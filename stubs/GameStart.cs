// Stand-in for the game's start-up: what the game does for a mod folder. It loads the folder's
// assemblies, the game's own defs (GameDefs.xml, copied beside the program) and the folder's Defs,
// fills every [DefOf] class, loads the Keyed strings and runs every [StaticConstructorOnStartup]
// class, which applies the mod's Harmony patches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static class GameStart
    {
        private static readonly List<Action> crossRefs = new List<Action>();
        public static List<Assembly> ModAssemblies;

        public static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static Type TypeByName(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).FirstOrDefault(t => t.FullName == name)
            ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf).FirstOrDefault(t => t.Name == name)
            ?? throw new TypeLoadException("No type named " + name);

        /// <summary>Loads the mod folder once; later calls return the assemblies loaded the first time.</summary>
        public static List<Assembly> LoadMod(string modFolder)
        {
            if (ModAssemblies != null) return ModAssemblies;
            ModAssemblies = Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll").Select(file =>
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
            }).ToList();

            LoadDefs(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameDefs.xml"));
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml", SearchOption.AllDirectories))
                LoadDefs(file);
            crossRefs.ForEach(resolve => resolve());

            foreach (var defOf in new[] { typeof(GameStart).Assembly }.Concat(ModAssemblies).SelectMany(TypesOf)
                .Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (var field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, GetDef(field.FieldType, field.Name) ?? throw new KeyNotFoundException($"{defOf.Name}.{field.Name} has no def"));
            }

            // Only the English Keyed folder is read. The game loads the active language's folders,
            // DefInjected translations included.
            string keyed = Path.Combine(modFolder, "Languages", "English", "Keyed");
            foreach (string file in Directory.Exists(keyed) ? Directory.GetFiles(keyed, "*.xml") : new string[0])
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement entry in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    LanguageDatabase.keyed[entry.Name] = entry.InnerText.Replace("\\n", "\n");
            }

            foreach (var type in ModAssemblies.SelectMany(TypesOf).Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return ModAssemblies;
        }

        private static Def GetDef(Type type, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        private static void LoadDefs(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                // Every top-level element becomes a registered def, even one marked Abstract or
                // carrying a ParentName. An unknown field throws in Fill. The game's loader
                // resolves that inheritance, never registers abstract defs and logs unknown fields
                // as errors.
                var def = (Def)Activator.CreateInstance(TypeByName(node.HasAttribute("Class") ? node.GetAttribute("Class") : node.Name));
                Fill(def, node);
                for (Type t = def.GetType(); t != typeof(Def); t = t.BaseType)
                    typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
            }
        }

        /// <summary>Sets each field named by a child element: values, types, defs by defName, lists of li and nested objects.</summary>
        private static void Fill(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                var field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new MissingFieldException(obj.GetType().Name, child.Name);
                Parse(field.FieldType, child, value => field.SetValue(obj, value));
            }
        }

        private static void Parse(Type type, XmlElement node, Action<object> set)
        {
            if (typeof(Def).IsAssignableFrom(type))
                crossRefs.Add(() => set(GetDef(type, node.InnerText) ?? throw new KeyNotFoundException($"No {type.Name} named {node.InnerText}")));
            else if (type == typeof(Type))
                set(TypeByName(node.InnerText));
            else if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
                set(Scribe.FromText(type, node.InnerText));
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                var itemType = type.GetGenericArguments()[0];
                var items = node.ChildNodes.OfType<XmlElement>().ToList();
                foreach (var li in items) list.Add(null);
                for (int i = 0; i < items.Count; i++)
                {
                    int index = i;
                    Parse(itemType, items[i], value => list[index] = value);
                }
                set(list);
            }
            else
            {
                object value = Activator.CreateInstance(node.HasAttribute("Class") ? TypeByName(node.GetAttribute("Class")) : type);
                Fill(value, node);
                set(value);
            }
        }
    }
}
