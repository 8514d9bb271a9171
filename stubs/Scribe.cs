// Stand-in for the game (RimWorld's Verse assembly): an in-memory Scribe that saves a game's
// quests, letters and world components to XML and loads them back in the game's three passes (values,
// cross-references by load id, post-load init).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    /// <summary>
    /// SaveGame and LoadGame carry the game's quest manager, letter stack and world components
    /// through an XML string instead of a save file, and references resolve only to objects this
    /// load creates or to the pawns, factions and world objects the game already holds.
    /// </summary>
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement curParent;
        private static Dictionary<string, ILoadReferenceable> loadedObjects;

        /// <summary>Saves the game's quest manager, letter stack and world components; returns the saved XML.</summary>
        public static string SaveGame()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("savegame"));
            mode = LoadSaveMode.Saving;
            ExposeGame(doc.DocumentElement);
            mode = LoadSaveMode.Inactive;
            return doc.OuterXml;
        }

        /// <summary>
        /// Loads what SaveGame wrote into the current game, replacing its quests, letters and world components.
        /// References resolve to the loaded objects and to the pawns, factions and world objects the game holds.
        /// </summary>
        public static void LoadGame(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var game = Current.Game;
            loadedObjects = game.pawns.Cast<ILoadReferenceable>().Concat(game.factionManager.AllFactions)
                .Concat(game.World.worldObjects.AllWorldObjects).ToDictionary(o => o.GetUniqueLoadID());
            foreach (var pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
            {
                mode = pass;
                ExposeGame(doc.DocumentElement);
            }
            mode = LoadSaveMode.Inactive;
            loadedObjects = null;
        }

        private static void ExposeGame(XmlElement root)
        {
            curParent = root;
            var game = Current.Game;
            Scribe_Deep.Look(ref game.questManager, "questManager");
            Scribe_Deep.Look(ref game.letterStack, "letterStack");
            Scribe_Collections.Look(ref game.World.components, "worldComponents", LookMode.Deep);
        }

        internal static void Enter(XmlElement node, IExposable obj)
        {
            var parent = curParent;
            curParent = node;
            obj.ExposeData();
            curParent = parent;
        }

        internal static XmlElement Child(string label) => curParent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == label);

        internal static XmlElement AddChild(XmlElement parent, string label, string text = null)
        {
            var node = parent.OwnerDocument.CreateElement(label);
            if (text != null) node.InnerText = text;
            parent.AppendChild(node);
            return node;
        }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static ILoadReferenceable Resolve(string id) =>
            id != null && loadedObjects.TryGetValue(id, out var found) ? found : null;

        internal static object MakeDeep(XmlElement node, Type declared)
        {
            if (node.GetAttribute("IsNull") == "True") return null;
            Type type = node.HasAttribute("Class") ? GameStart.TypeByName(node.GetAttribute("Class")) : declared;
            object obj = typeof(WorldComponent).IsAssignableFrom(type)
                ? Activator.CreateInstance(type, Current.Game.World)
                : Activator.CreateInstance(type, true);
            Enter(node, (IExposable)obj);
            if (obj is ILoadReferenceable referenceable) loadedObjects[referenceable.GetUniqueLoadID()] = referenceable;
            return obj;
        }

        internal static void SaveDeep(XmlElement node, IExposable obj)
        {
            if (obj == null) { node.SetAttribute("IsNull", "True"); return; }
            // The Class attribute is written for every object, even one of the declared type,
            // whereas the game writes it only when the type differs from the declared one.
            node.SetAttribute("Class", obj.GetType().FullName);
            Enter(node, obj);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // defaultValue only fills in a missing node on load; saving writes any non-null value,
            // even one equal to the default, where the game skips default values unless forced.
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.AddChild(Scribe.curParent, label, Scribe.ToText(value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(typeof(T), node.InnerText);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.AddChild(Scribe.curParent, label, value.defName);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = DefDatabase<T>.GetNamedSilentFail(Scribe.Child(label)?.InnerText);
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.AddChild(Scribe.curParent, label, refee.GetUniqueLoadID());
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = (T)Scribe.Resolve(Scribe.Child(label)?.InnerText);
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.SaveDeep(Scribe.AddChild(Scribe.curParent, label), target);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = Scribe.Child(label) is XmlElement node ? (T)Scribe.MakeDeep(node, typeof(T)) : default;
            else if (Scribe.mode != LoadSaveMode.Inactive && target != null)
                Scribe.Enter(Scribe.Child(label), target);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var node = Scribe.AddChild(Scribe.curParent, label);
                foreach (T item in list)
                {
                    var li = Scribe.AddChild(node, "li");
                    if (lookMode == LookMode.Deep) Scribe.SaveDeep(li, (IExposable)item);
                    else if (lookMode == LookMode.Reference) li.InnerText = ((ILoadReferenceable)item)?.GetUniqueLoadID();
                    else li.InnerText = Scribe.ToText(item);
                }
                return;
            }
            var listNode = Scribe.Child(label);
            var items = listNode?.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = items?.Select(li => lookMode == LookMode.Deep ? (T)Scribe.MakeDeep(li, typeof(T))
                    : lookMode == LookMode.Reference ? default : (T)Scribe.FromText(typeof(T), li.InnerText)).ToList();
            }
            else if (list != null && items != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (lookMode == LookMode.Deep && list[i] != null) Scribe.Enter(items[i], (IExposable)list[i]);
                    else if (lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                        list[i] = (T)Scribe.Resolve(items[i].InnerText);
                }
            }
        }
    }
}
