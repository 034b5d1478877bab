/*
 * Stand-in of the game's start: filling defs from a mod's Defs/ XML (element names are field names,
 * lists as <li>, enums by name, mod extensions by their Class attribute), reporting each def's
 * ConfigErrors, and running the [StaticConstructorOnStartup] classes once defs are loaded. Not the
 * game.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartup : Attribute
    {
    }

    public static class ModHost
    {
        public static void LoadDefs(string defsFolder)
        {
            foreach (string file in Directory.GetFiles(defsFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Def def = (Def)ParseObject(FindType(element.Name), element);
                    typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
                    foreach (string error in def.ConfigErrors())
                    {
                        Log.Error($"Config error in {def.defName}: {error}");
                    }
                }
            }
        }

        public static void RunStaticConstructors()
        {
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes))
            {
                if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }

        internal static Type[] SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        private static Type FindType(string name)
        {
            // Only full type names match here, so the XML must name types with their namespace;
            // the game also finds a type by its short name in its own namespaces.
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes).FirstOrDefault(t => t.FullName == name)
                ?? throw new XmlException("unknown type " + name);
        }

        private static object ParseObject(Type type, XmlElement element)
        {
            object value = Activator.CreateInstance(type);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                // An unknown field throws and stops loading here; the game logs an XML error for
                // it and goes on.
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new XmlException($"{type.Name} has no field {child.Name}");
                field.SetValue(value, ParseValue(field.FieldType, child));
            }

            return value;
        }

        private static object ParseValue(Type type, XmlElement element)
        {
            string classAttribute = element.GetAttribute("Class");
            if (classAttribute.Length > 0)
            {
                return ParseObject(FindType(classAttribute), element);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement item in element.ChildNodes.OfType<XmlElement>())
                {
                    list.Add(ParseValue(type.GetGenericArguments()[0], item));
                }

                return list;
            }

            string text = element.InnerText.Trim();
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            return type.IsPrimitive ? Convert.ChangeType(text, type, CultureInfo.InvariantCulture) : ParseObject(type, element);
        }
    }
}
