// Stand-in for the game (RimWorld's Verse assembly), written from what the mod calls: defs,
// the def database, Keyed strings, random numbers, collections, the log and UnityEngine's Mathf.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    /// <summary>
    /// A missing name throws KeyNotFoundException in this stub, whereas RimWorld's GetNamed logs an
    /// error and returns null.
    /// </summary>
    public class Def
    {
        public string defName;
        public string label;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => byName.Values;
        public static void Add(T def) => byName[def.defName] = def;
        public static T GetNamedSilentFail(string defName) => defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        public static T GetNamed(string defName) =>
            GetNamedSilentFail(defName) ?? throw new KeyNotFoundException($"No {typeof(T).Name} named {defName}");
    }

    public class BodyPartDef : Def { }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public override string ToString() => def?.defName;
    }

    public class RaceProperties
    {
        public bool IsFlesh = true;
        public bool Humanlike = true;
        public BodyDef body;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class ThingDef : Def
    {
        public Type thingClass;
        public float BaseMarketValue;
        public RaceProperties race;
        public List<StatModifier> statBases = new List<StatModifier>();
    }

    public class DamageDef : Def
    {
        public Type workerClass = typeof(DamageWorker);
        public HediffDef hediff;
        private DamageWorker worker;
        public DamageWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (DamageWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public class PawnCapacityModifier
    {
        public string capacity;
        public float offset;
        public float setMax = 999f;
    }

    public class HediffStage
    {
        public float minSeverity;
        public float painOffset;
        public List<PawnCapacityModifier> capMods = new List<PawnCapacityModifier>();
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float maxSeverity = float.MaxValue;
        public float painPerSeverity;
        public List<HediffStage> stages = new List<HediffStage>();
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(int value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(float value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(string value) => new NamedArgument(value, null);
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    /// <summary>Keyed strings of the active language, filled by the start-up from Languages/English/Keyed.</summary>
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
    }

    public static class TranslatorFormattedStringExtensions
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            if (!LanguageDatabase.keyed.TryGetValue(key, out string text))
            {
                Log.Warning($"Translation key {key} is missing");
                return key;
            }
            return Regex.Replace(text, @"\{(\w+?)(?:_(\w+))?\}", m =>
            {
                string name = m.Groups[1].Value;
                NamedArgument? found = int.TryParse(name, out int index) && index < args.Length
                    ? args[index]
                    : args.Where(a => a.label == name).Cast<NamedArgument?>().FirstOrDefault();
                if (found == null) return m.Value;
                object arg = found.Value.arg;
                if (!m.Groups[2].Success || arg == null) return arg?.ToString() ?? "";
                string member = m.Groups[2].Value;
                var type = arg.GetType();
                var prop = type.GetProperties().FirstOrDefault(p => string.Equals(p.Name, member, StringComparison.OrdinalIgnoreCase));
                if (prop != null) return prop.GetValue(arg)?.ToString() ?? "";
                var field = type.GetFields().FirstOrDefault(f => string.Equals(f.Name, member, StringComparison.OrdinalIgnoreCase));
                return field?.GetValue(arg)?.ToString() ?? m.Value;
            });
        }
    }

    public static class Log
    {
        /// <summary>
        /// This stub keeps every logged line in Lines as well as printing it, which RimWorld's Log
        /// does not do. The tests read Lines to see what the mod logged.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        private static void Write(string kind, string text)
        {
            Lines.Add(text);
            Console.WriteLine(kind + text);
        }
        public static void Message(string text) => Write("[Log] ", text);
        public static void Warning(string text) => Write("[Warning] ", text);
        public static void Error(string text) => Write("[Error] ", text);
    }

    public static class Rand
    {
        private static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + Value * (max - min);
        public static int RangeInclusive(int min, int max) => Range(min, max + 1);
        public static bool Chance(float chance) => Value < chance;
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }

        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source) => source.OrderBy(_ => Rand.Value).ToList();
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Max();
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
