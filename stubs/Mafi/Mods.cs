// Stand-in for the game's API, not the game's code: what a mod is and how its config.json is read.
namespace Mafi.Core.Mods
{
    using System.IO;
    using Mafi.Collections;
    using Mafi.Core.Prototypes;
    using Newtonsoft.Json.Linq;

    public interface IMod
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig);
    }

    public sealed class ModManifest
    {
        public string Id { get; }
        public string RootDirectoryPath { get; }

        public ModManifest(string id, string rootDirectoryPath)
        {
            this.Id = id;
            this.RootDirectoryPath = rootDirectoryPath;
        }
    }

    public sealed class ModJsonConfigParam
    {
        public string Name { get; }
        public object CurrentValue { get; set; }

        public ModJsonConfigParam(string name, object currentValue)
        {
            this.Name = name;
            this.CurrentValue = currentValue;
        }
    }

    /// <summary>
    /// Reads config.json in the mod's root folder: each top-level key whose value is an object with
    /// "default" is a parameter of that name, and its current value starts as that default.
    /// </summary>
    public sealed class ModJsonConfig
    {
        public Dict<string, ModJsonConfigParam> Parameters { get; } = new Dict<string, ModJsonConfigParam>();

        public ModJsonConfig(IMod mod)
        {
            string path = Path.Combine(mod.Manifest.RootDirectoryPath, "config.json");
            if (!File.Exists(path))
            {
                return;
            }
            foreach (JProperty property in JObject.Parse(File.ReadAllText(path)).Properties())
            {
                if (property.Value is JObject param && param["default"] is JValue defaultValue)
                {
                    this.Parameters[property.Name] = new ModJsonConfigParam(property.Name, defaultValue.Value);
                }
            }
        }
    }
}
