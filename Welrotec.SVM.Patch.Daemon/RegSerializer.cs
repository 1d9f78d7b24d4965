/*
 * Maps properties to registry values through attributes: the class's RegRoot gives the hive and
 * key, and each property's RegValue gives the subkey and value name. Load converts stored values,
 * or defaults, into the property types. Save writes them back with a registry kind chosen from the
 * runtime type, and LogValues reports current values as text. Load and Save share one lock, and
 * conversions use the invariant culture so values read the same on any locale.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> The registry key (below a hive) that holds a class's [RegValue] properties </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class RegRootAttribute : Attribute
    {
        public RegistryHive Hive { get; }
        public string Key { get; }
        public RegRootAttribute(RegistryHive hive, string key) { Hive = hive; Key = key; }
    }

    /// <summary> A property kept in the registry value Root\SubKey\ValueName </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal class RegValueAttribute : Attribute
    {
        public string SubKey { get; }
        public string ValueName { get; }
        public RegValueAttribute(string subKey, string valueName) { SubKey = subKey; ValueName = valueName; }
    }

    /// <summary> Loads and saves the [RegValue] properties of a [RegRoot] class </summary>
    internal static class RegSerializer
    {
        /// <summary> Mono's registry emulation is not thread-safe: the poll loop saves while a service command reloads </summary>
        static readonly object Sync = new object();

        /// <summary>
        /// Only public properties that carry RegValue take part, in the order reflection returns
        /// them.
        /// </summary>
        static (PropertyInfo Property, RegValueAttribute Value)[] Values(object obj) =>
            obj.GetType().GetProperties()
                .Select(p => (p, p.GetCustomAttribute<RegValueAttribute>()))
                .Where(pv => pv.Item2 != null).ToArray();

        /// <summary>
        /// The object's class must carry RegRoot, since root is used without a null check. Reading
        /// gives null for a missing key, while writing creates it.
        /// </summary>
        static RegistryKey OpenRoot(object obj, bool write)
        {
            var root = obj.GetType().GetCustomAttribute<RegRootAttribute>();
            var hive = RegistryKey.OpenBaseKey(root.Hive, RegistryView.Default);
            return write ? hive.CreateSubKey(root.Key) : hive.OpenSubKey(root.Key);
        }

        /// <summary> Sets each property from its value; a missing value takes the [DefaultValue], a bad one too (or keeps the property's own) </summary>
        public static void Load(object obj)
        {
            // The lock and the root key are held for the whole load. A missing root leaves root
            // null, so every property falls to its default.
            lock (Sync)
            using (var root = OpenRoot(obj, false))
            {
                foreach (var (prop, reg) in Values(obj))
                {
                    object raw;
                    // A missing subkey or value also gives a null raw value, just like a missing
                    // root.
                    using (var key = root?.OpenSubKey(reg.SubKey))
                        raw = key?.GetValue(reg.ValueName);
                    var def = prop.GetCustomAttribute<DefaultValueAttribute>();
                    try
                    {
                        // The stored value is used first, then the DefaultValue; with neither, the
                        // property keeps the value it was constructed with.
                        if (raw != null)
                            prop.SetValue(obj, FromRegistry(raw, prop.PropertyType));
                        else if (def != null)
                            prop.SetValue(obj, FromRegistry(def.Value, prop.PropertyType));
                    }
                    catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
                    {
                        // Without a default, a bad value is logged as an error and the property is
                        // left as it was. With a default, a warning is logged and the default
                        // applied; for example, an int stored as "abc" with DefaultValue(5)
                        // becomes 5. A default that fails to convert throws out of Load.
                        if (def == null)
                        {
                            DaemonLogger.Log.ConfigLoadError(reg.ValueName, Show(raw), prop.PropertyType.Name);
                            continue;
                        }
                        DaemonLogger.Log.ConfigLoadWarning(reg.ValueName, Show(raw), prop.PropertyType.Name, def.Value?.ToString());
                        prop.SetValue(obj, FromRegistry(def.Value, prop.PropertyType));
                    }
                }
            }
        }

        /// <summary> Writes each property to its value; null deletes the value </summary>
        public static void Save(object obj)
        {
            // CreateSubKey opens or creates the root, so saving also works where nothing was
            // stored yet.
            lock (Sync)
            using (var root = OpenRoot(obj, true))
            {
                foreach (var (prop, reg) in Values(obj))
                {
                    // Each property opens its own subkey and creates it when missing.
                    using (var key = root.CreateSubKey(reg.SubKey))
                    {
                        var value = prop.GetValue(obj);
                        // bool is stored as DWORD 1 or 0, int and enums as DWORD through
                        // Convert.ToInt32, and string[] as a multi-string. Everything else is
                        // stored as invariant text; for example, a TimeSpan of 90 seconds is
                        // written as "00:01:30".
                        if (value == null)
                            key.DeleteValue(reg.ValueName, false);
                        else if (value is bool b)
                            key.SetValue(reg.ValueName, b ? 1 : 0, RegistryValueKind.DWord);
                        else if (value is int || value is Enum)
                            key.SetValue(reg.ValueName, Convert.ToInt32(value), RegistryValueKind.DWord);
                        else if (value is string[] multi)
                            key.SetValue(reg.ValueName, multi, RegistryValueKind.MultiString);
                        else
                            key.SetValue(reg.ValueName, ToText(value), RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary> Hands each property's name and value to log; unset ones only when includeNull; by value name or property name </summary>
        public static void LogValues(object obj, Action<string, string> log, bool includeNull, bool byValueName)
        {
            // Only reads properties, so it does not take the lock.
            foreach (var (prop, reg) in Values(obj))
            {
                var value = prop.GetValue(obj);
                // With byValueName, a property with SubKey "A" and ValueName "B" is logged as A\B;
                // otherwise it is logged under the property name.
                if (value != null || includeNull)
                    log(byValueName ? reg.SubKey + "\\" + reg.ValueName : prop.Name, value == null ? null : Show(value));
            }
        }

        /// <summary>
        /// Arrays are joined with ", " for display only; Load does not read this form back.
        /// </summary>
        static string Show(object value) => value is string[] multi ? string.Join(", ", multi) : value == null ? null : ToText(value);

        /// <summary>
        /// The "c" and "o" formats are ones that TimeSpan.Parse and DateTimeOffset.Parse in
        /// FromRegistry read back.
        /// </summary>
        static string ToText(object value) =>
            value is TimeSpan ts ? ts.ToString("c")
            : value is DateTimeOffset dto ? dto.ToString("o", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        static object FromRegistry(object raw, Type type)
        {
            // Nullable types convert as their underlying type, so an int? reads like an int.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string[]))
                return raw as string[] ?? new[] { raw.ToString() };
            // A multi-string read into a scalar is joined with no separator, so {"1","2"} becomes
            // "12".
            var text = raw is string[] lines ? string.Join("", lines) : Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return int.TryParse(text, out var n) ? n != 0 : bool.Parse(text);
            if (type == typeof(int))
                return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Uri))
                return new Uri(text, UriKind.Absolute);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            // InvalidCastException is one of the exceptions Load catches, so a property of an
            // unsupported type is handled like a bad value.
            throw new InvalidCastException("No registry conversion to " + type.Name);
        }
    }
}
