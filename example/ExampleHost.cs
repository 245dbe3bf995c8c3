// The example host: it does the game's part for ModConfigEditor and no more. It loads each subfolder of
// MODS_FOLDER as a mod, with ModConfigEditor beside them, and then runs the lines of standard input.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Mafi;
    using Mafi.Collections;
    using Mafi.Core.Console;
    using Mafi.Core.Mods;
    using Mafi.Core.Prototypes;
    using Mafi.Unity.Ui.Mods;
    using Mafi.Unity.UiToolkit.Component;
    using Mafi.Unity.UiToolkit.Library;

    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument must be the mods folder. The using declaration disposes the host
            // once input ends, which calls Dispose on each mod that implements IDisposable.
            using var host = new ExampleHost(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Each line of standard input is one host command, run in order.
                host.Execute(line);
            }
        }
    }

    /// <summary>A plain mod: one subfolder of the mods folder.</summary>
    public sealed class ExampleMod : IMod
    {
        public string Name => this.Manifest.Id;
        public int Version => 1;
        public bool IsUiOnly => true;
        public Option<IConfig> ModConfig => Option.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }

        public ExampleMod(ModManifest manifest)
        {
            this.Manifest = manifest;
            // ModJsonConfig reads config.json under this.Manifest.RootDirectoryPath, so Manifest
            // must be assigned first. A folder without config.json yields an empty Parameters
            // dictionary.
            this.JsonConfig = new ModJsonConfig(this);
        }

        /// <summary>
        /// These lifecycle calls do nothing, though the host still calls EarlyInit and Initialize
        /// on every mod.
        /// </summary>
        public void RegisterPrototypes(ProtoRegistrator registrator) { }
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }
        public void EarlyInit(DependencyResolver resolver) { }
        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }
        public void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig) { }
    }

    /// <summary>Loads the mods, runs their console commands and clicks the mods window.</summary>
    public sealed class ExampleHost : IModUiContext, IDisposable
    {
        /// <summary>
        /// Holds the sorted subfolder mods first and ModConfigEditor last. AvailableMods follows
        /// this order, so Execute can take Mods[i] to be the i-th tile of the mods window.
        /// </summary>
        public List<IMod> Mods { get; } = new List<IMod>();
        public ModsAndDLCsWindow ModsWindow { get; private set; }
        /// <summary>
        /// Built anew on each read, so every enumeration and every TryGetMod call yields new
        /// AvailableModData objects.
        /// </summary>
        public IEnumerable<AvailableModData> AvailableMods => this.Mods.Select(mod => new AvailableModData(mod.Manifest));
        /// <summary>The loaded mods' own configs, so a typed value is the mod's current value.</summary>
        public Dict<string, ModJsonConfig> ModConfigOverrides { get; } = new Dict<string, ModJsonConfig>();

        public ExampleHost(string modsFolder)
        {
            // Sorting fixes the mod order, and so the tile order, whatever order the file system
            // lists folders in. Folders a-broken, b-empty and c-partial become Mods[0], [1] and
            // [2], and ModConfigEditor becomes Mods[3].
            foreach (string folder in Directory.GetDirectories(modsFolder).Order())
            {
                this.Mods.Add(new ExampleMod(new ModManifest(Path.GetFileName(folder), folder)));
            }
            this.Mods.Add(new ModConfigEditor.ModConfigEditor(new ModManifest("ModConfigEditor", AppContext.BaseDirectory)));
            // Only mods with at least one parameter get an entry, keyed by manifest id. The entry
            // is the mod's own JsonConfig, so edits made through the window change that mod's
            // current values.
            foreach (IMod mod in this.Mods.Where(mod => mod.JsonConfig.Parameters.Count > 0))
            {
                this.ModConfigOverrides[mod.Manifest.Id] = mod.JsonConfig;
            }
            // The resolver holds one object, which wraps the Mods list itself. A mod resolving
            // AllImplementationsOf<IMod> therefore sees every loaded mod, ModConfigEditor
            // included.
            var resolver = new DependencyResolver(new AllImplementationsOf<IMod>(this.Mods));
            // Every mod's EarlyInit runs before any mod's Initialize.
            this.Mods.ForEach(mod => mod.EarlyInit(resolver));
            this.Mods.ForEach(mod => mod.Initialize(resolver, true));
        }

        public bool TryGetMod(string modId, out AvailableModData modData)
        {
            // Searches by manifest id in list order; with no match, modData is null and the result
            // is false.
            modData = this.AvailableMods.FirstOrDefault(mod => mod.Manifest.Id == modId);
            return modData != null;
        }

        public void Execute(string line)
        {
            // The line is split into at most three parts, so the last part keeps its spaces. For
            // example, "click alpha 1" gives click, alpha and 1.
            string[] words = line.Split(' ', 3);
            switch (words[0])
            {
                case "mods":
                    // Each "mods" command builds a new window and drops any earlier tiles and
                    // opened window. The "click", "set" and "press" commands need it to have run
                    // first.
                    this.ModsWindow = new ModsAndDLCsWindow(this);
                    this.ModsWindow.Open();
                    for (int i = 0; i < this.Mods.Count; i++)
                    {
                        // Icon buttons are numbered depth-first within the tile, and that number
                        // is the index "click" takes.
                        var icons = Find<ButtonIcon>(this.ModsWindow.Body[i]).Select((icon, n) =>
                            $"{n} {(icon.IsEnabled ? "enabled" : "disabled")}{(icon.TooltipText == null ? "" : $" \"{icon.TooltipText}\"")}");
                        Console.WriteLine($"{this.Mods[i].Manifest.Id}: {string.Join("; ", icons)}");
                    }
                    return;
                case "click":
                    // The tile index is the mod's position in Mods. An unknown id gives -1, and
                    // the Body indexer then throws.
                    int tile = this.Mods.FindIndex(mod => mod.Manifest.Id == words[1]);
                    Find<ButtonIcon>(this.ModsWindow.Body[tile]).ElementAt(int.Parse(words[2])).Click();
                    break;
                case "set":
                    // Types into the first field of the open window with a matching label; the
                    // field's callback runs before its shown value changes.
                    Find<TextField>(this.ModsWindow.OpenWindow).First(field => field.Label == words[1]).Type(words[2]);
                    break;
                case "press":
                    // The text after "press " (six characters) is the whole label, spaces
                    // included, since the three-way split would have cut it.
                    Find<ButtonText>(this.ModsWindow.OpenWindow).First(button => button.Text == line.Substring(6)).Click();
                    break;
                default:
                    // Any other line is looked up as a console command, and no window state is
                    // printed.
                    this.RunConsoleCommand(line);
                    return;
            }
            this.PrintOpenWindow();
        }

        /// <summary>The console finds commands by their attribute; the method's name is the command.</summary>
        private void RunConsoleCommand(string line)
        {
            foreach (IMod mod in this.Mods)
            {
                // NonPublic lets private command methods be found; the line must equal the method
                // name exactly.
                MethodInfo command = mod.GetType().GetMethod(line, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The first mod in Mods order with an attributed method of that name wins.
                if (command?.GetCustomAttribute<ConsoleCommandAttribute>() != null)
                {
                    // The method is invoked with no arguments, so a command method must take no
                    // parameters.
                    command.Invoke(mod, null);
                    return;
                }
            }
            Console.WriteLine($"Unknown command: {line}");
        }

        private void PrintOpenWindow()
        {
            // Only the window most recently opened inside the mods window is shown. It stays null
            // until a tile opens one.
            Window window = this.ModsWindow.OpenWindow;
            if (window == null)
            {
                return;
            }
            // Output reads like "window: speed=5, ratio=1.5 [Save to file]": fields as
            // Label=Value, then each text button in brackets.
            var fields = Find<TextField>(window).Select(field => $"{field.Label}={field.Value}");
            var buttons = Find<ButtonText>(window).Select(button => $"[{button.Text}]");
            Console.WriteLine($"window: {string.Join(", ", fields)} {string.Join(" ", buttons)}");
        }

        /// <summary>
        /// Walks depth-first, parents before their children, and leaves out root itself. Results
        /// are produced lazily while the caller enumerates.
        /// </summary>
        public static IEnumerable<T> Find<T>(UiComponent root) where T : UiComponent
        {
            foreach (UiComponent child in root)
            {
                if (child is T found)
                {
                    yield return found;
                }
                foreach (T inner in Find<T>(child))
                {
                    yield return inner;
                }
            }
        }

        public void Dispose()
        {
            // Only mods that implement IDisposable are disposed, in Mods order.
            foreach (IDisposable mod in this.Mods.OfType<IDisposable>())
            {
                mod.Dispose();
            }
        }
    }
}
