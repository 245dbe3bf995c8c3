// Stand-in for the game's API, not the game's code: the base types that the mod names.
namespace Mafi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class Log
    {
        public static void Info(string message) => Console.WriteLine("[Info] " + message);
        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public static void Error(string message) => Console.WriteLine("[Error] " + message);
    }

    /// <summary>Holds the objects that the host gives it.</summary>
    public sealed class DependencyResolver
    {
        private readonly object[] m_objects;

        public DependencyResolver(params object[] objects)
        {
            this.m_objects = objects;
        }

        public T Resolve<T>() => this.m_objects.OfType<T>().First();
    }

    public sealed class DependencyResolverBuilder { }

    public sealed class AllImplementationsOf<T>
    {
        public IEnumerable<T> Implementations { get; }

        public AllImplementationsOf(IEnumerable<T> implementations)
        {
            this.Implementations = implementations;
        }
    }

    public interface IConfig { }

    public sealed class Option
    {
        public static readonly Option None = new Option();
    }

    public struct Option<T>
    {
        public static implicit operator Option<T>(Option none) => default;
    }

    public sealed class CopyrightAttribute : Attribute
    {
        public CopyrightAttribute(string text) { }
    }

    public struct VersionSlim { }
}

namespace Mafi.Collections
{
    using System.Collections.Generic;

    public class Dict<K, V> : Dictionary<K, V> { }
}

namespace Mafi.Core
{
    public static class Tr
    {
        public static readonly string ModSettings__Tooltip = "Mod settings";
    }
}

namespace Mafi.Core.Console
{
    using System;

    /// <summary>The host's console finds these methods by this attribute; the method's name is the command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
        public ConsoleCommandAttribute(bool firstFlag, bool secondFlag, string description) { }
    }
}

namespace Mafi.Core.Game
{
    // The mod names this namespace and uses none of its types; this one keeps it in the assembly.
    internal static class NamespaceHolder { }
}

namespace Mafi.Core.Prototypes
{
    public sealed class ProtoRegistrator { }

    public sealed class ProtosDb { }
}

namespace Mafi.Localization
{
    public static class Loc
    {
        /// <summary>Only the English text is kept: the stand-in has no other language.</summary>
        public static string Str(string id, string enText, string comment) => enText;
    }
}
