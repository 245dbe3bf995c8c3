// The six jobs, run through the example host as the game would join them, and the branches they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using Mafi.Collections;
using Mafi.Core.Mods;
using Mafi.Unity.Ui.Mods;
using Mafi.Unity.UiToolkit.Component;
using Newtonsoft.Json.Linq;
using Xunit;

// Harmony patches and the mod's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test makes its own temporary mods folder and host, then reads config.json back from disk to
/// check what was written.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Declares two parameters: speed, with a description and integer default 5, and ratio, with
    /// default 1.5. Json.NET keeps the integer as a long, so speed's current value is a long and
    /// typed text converts to long.
    /// </summary>
    private const string Alpha = "{ \"speed\": { \"description\": \"How fast\", \"default\": 5 }, \"ratio\": { \"default\": 1.5 } }";
    /// <summary>
    /// The only key maps to a string, not an object with "default", so the mod gets no parameters
    /// and no override entry.
    /// </summary>
    private const string NoParameters = "{ \"note\": \"no parameters\" }";

    /// <summary>A new mods folder with a subfolder a mod; a null config means no config.json.</summary>
    private static string ModsFolder(params (string Id, string Config)[] mods)
    {
        // A fresh temporary folder per call keeps tests from seeing each other's files.
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var (id, config) in mods)
        {
            Directory.CreateDirectory(Path.Combine(folder, id));
            if (config != null)
            {
                // A null config leaves the subfolder without config.json.
                File.WriteAllText(ConfigPath(folder, id), config);
            }
        }
        return folder;
    }

    private static string ConfigPath(string folder, string id) => Path.Combine(folder, id, "config.json");
    /// <summary>
    /// Parses the file as it is on disk now, after any write by the code under test.
    /// </summary>
    private static JObject Config(string folder, string id) => JObject.Parse(File.ReadAllText(ConfigPath(folder, id)));

    /// <summary>
    /// Console output is process-wide, so the writer is swapped in and then restored in finally,
    /// even when the action throws.
    /// </summary>
    private static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void EarlyInitAppliesThreePatchesAndDisposeRemovesThem()
    {
        // Single requires each of the two types to declare exactly one constructor; the third
        // target is ModTile's private nested window class, reached by name.
        var targets = new MethodBase[]
        {
            AccessTools.Method(typeof(ModsAndDLCsWindow), "rebuildThirdPartyMods"),
            AccessTools.GetDeclaredConstructors(typeof(ModTile)).Single(),
            AccessTools.GetDeclaredConstructors(AccessTools.Inner(typeof(ModTile), "ModConfigWindow")).Single(),
        };
        ExampleHost host = null;
        // An empty mods folder loads only ModConfigEditor. Its log is captured so the test can
        // check that a given message is absent.
        string log = Capture(() => host = new ExampleHost(ModsFolder()));
        Assert.DoesNotContain("无法找到", log);
        Assert.All(targets, target => Assert.Contains("com.modconfigeditor.mod", Harmony.GetPatchInfo(target).Owners));
        host.Dispose();
        // Once its patches are gone, GetPatchInfo may return null, which is treated as an empty
        // owner list.
        Assert.All(targets, target => Assert.DoesNotContain("com.modconfigeditor.mod", Harmony.GetPatchInfo(target)?.Owners ?? []));
    }

    /// <summary>
    /// Both commands are expected to write current values into config.json as defaults, but only
    /// the second is expected to print the message checked last.
    /// </summary>
    [Theory]
    [InlineData("modConfigSaveAll")]
    [InlineData("modConfigSaveAndReload")]
    public void ConsoleCommandWritesCurrentValuesAsDefaults(string command)
    {
        string folder = ModsFolder(("alpha", Alpha));
        using var host = new ExampleHost(folder);
        // Uses a long, the type Json.NET gave the default 5.
        host.Mods[0].JsonConfig.Parameters["speed"].CurrentValue = 9L;
        string output = Capture(() => host.Execute(command));
        JObject config = Config(folder, "alpha");
        // The default is replaced, the description beside it is kept, and the untouched ratio
        // keeps 1.5.
        Assert.Equal(9, (int)config["speed"]["default"]);
        Assert.Equal("How fast", (string)config["speed"]["description"]);
        Assert.Equal(1.5, (double)config["ratio"]["default"]);
        Assert.Equal(command == "modConfigSaveAndReload", output.Contains("提示：配置已保存到磁盘"));
    }

    [Fact]
    public void SaveAllSkipsModsWithoutParametersOrObjectAndAddsNoKey()
    {
        string folder = ModsFolder(("a-broken", Alpha), ("b-empty", NoParameters), ("c-partial", Alpha));
        using var host = new ExampleHost(folder);
        // The files are rewritten after loading, so parameters still come from Alpha. On disk,
        // a-broken now holds an array, not an object, and c-partial lacks ratio.
        File.WriteAllText(ConfigPath(folder, "a-broken"), "[1]");
        File.WriteAllText(ConfigPath(folder, "c-partial"), "{ \"speed\": { \"default\": 5 } }");
        // Mods[2] is c-partial because of the sorted load order.
        host.Mods[2].JsonConfig.Parameters["speed"].CurrentValue = 7L;
        string output = Capture(() => host.Execute("modConfigSaveAll"));
        // The array file must stay as it was while a failure is logged, and the later mods are
        // still processed.
        Assert.Equal("[1]", File.ReadAllText(ConfigPath(folder, "a-broken")));
        Assert.Contains("处理mod失败", output);
        Assert.Equal(NoParameters, File.ReadAllText(ConfigPath(folder, "b-empty")));
        JObject partial = Config(folder, "c-partial");
        Assert.Equal(7, (int)partial["speed"]["default"]);
        // Only keys already on disk are updated: ratio, missing there, is not added back.
        Assert.Null(partial["ratio"]);
    }

    [Fact]
    public void TileOwnConfigButtonIsEnabledOnlyWhileTheModIsLoaded()
    {
        // Builds a tile directly with canConfigure false. Its ToggleButton holds only the config
        // button, and the null context is never used because nothing is clicked.
        bool OwnButtonEnabled() => new ModTile(null, null, null, "alpha", default, false).ToggleButton.Cast<ButtonIcon>().Single().IsEnabled;
        var host = new ExampleHost(ModsFolder());
        // While the host is loaded, the button is expected to be enabled despite canConfigure
        // being false.
        Assert.True(OwnButtonEnabled());
        host.Dispose();
        // After Dispose, the constructor's own false holds again, which is why the host is
        // disposed here and not by using.
        Assert.False(OwnButtonEnabled());
    }

    [Fact]
    public void RebuiltModsWindowEnablesButtonsAndAddsConfigButtonWhereThereIsConfig()
    {
        // Produces three tiles: alpha with parameters, gamma with no config.json, and
        // ModConfigEditor last.
        using var host = new ExampleHost(ModsFolder(("alpha", Alpha), ("gamma", null)));
        host.Execute("mods");
        List<ModTile> tiles = host.ModsWindow.Body.Cast<ModTile>().ToList();
        Assert.All(tiles, tile => Assert.All(ExampleHost.Find<ButtonIcon>(tile.ToggleButton), button => Assert.True(button.IsEnabled)));
        // Searches only the tile's direct icon children, keeping those whose tooltip is the
        // mod-settings text.
        var extraButtons = tiles.Select(tile => tile.OfType<ButtonIcon>().Where(button => button.TooltipText == Mafi.Core.Tr.ModSettings__Tooltip).ToList()).ToList();
        Assert.Equal([1, 0, 0], extraButtons.Select(buttons => buttons.Count));
        // Clicking alpha's settings button opens a window inside the mods window that lists a
        // field for speed.
        extraButtons[0][0].Click();
        Assert.Contains(ExampleHost.Find<TextField>(host.ModsWindow.OpenWindow), field => field.Label == "speed");
    }

    [Fact]
    public void SaveToFileWritesTypedValuesAndSkipsModsWithoutConfigPath()
    {
        string folder = ModsFolder(("alpha", Alpha));
        using var host = new ExampleHost(folder);
        // Gives ghost an override entry with no mod or folder behind it; saving is expected to log
        // that ghost is skipped.
        host.ModConfigOverrides["ghost"] = host.Mods[0].JsonConfig;
        host.Execute("mods");
        // Icon 1 is the settings button, after the tile's own config button at 0.
        host.Execute("click alpha 1");
        // The open window's Body[0] is the Panel, and the Panel's Body[0] is the column holding
        // the fields.
        UiComponent list = ((Panel)host.ModsWindow.OpenWindow.Body[0]).Body[0];
        Assert.Equal("Save to file", ((ButtonText)list[list.ChildrenCount - 1]).Text);
        // "9" is converted to long, the type of speed's current value.
        host.Execute("set speed 9");
        string output = Capture(() => host.Execute("press Save to file"));
        JObject config = Config(folder, "alpha");
        // The typed value reaches disk as the new default, and the description stays.
        Assert.Equal(9, (int)config["speed"]["default"]);
        Assert.Equal("How fast", (string)config["speed"]["description"]);
        Assert.Contains("[ghost] 未找到 configPath 映射，跳过", output);
    }

    /// <summary>A context whose mods window lists a mod that it does not know by id.</summary>
    private sealed class ContextWithoutMod : IModUiContext
    {
        public IEnumerable<AvailableModData> AvailableMods { get; init; }
        public Dict<string, ModJsonConfig> ModConfigOverrides { get; } = new Dict<string, ModJsonConfig>();

        /// <summary>
        /// Never finds a mod, so a tile's click action would open nothing.
        /// </summary>
        public bool TryGetMod(string modId, out AvailableModData modData)
        {
            modData = null;
            return false;
        }
    }

    [Fact]
    public void ModsWindowWithoutListedModOrOverridesAddsAndWritesNothing()
    {
        string folder = ModsFolder(("b-empty", NoParameters));
        using var host = new ExampleHost(folder);
        // The window lists b-empty, but its context knows no mod by that id and has no overrides.
        var window = new ModsAndDLCsWindow(new ContextWithoutMod { AvailableMods = [new AvailableModData(host.Mods[0].Manifest)] });
        window.Open();
        // Only the tile's own config button is expected, with no settings button added.
        Assert.Single(ExampleHost.Find<ButtonIcon>(window.Body[0]));

        host.Execute("mods");
        // Through the real host, b-empty has no parameters; saving is expected to log the message
        // naming ModConfigOverrides and leave the file unchanged.
        host.Execute("click b-empty 1");
        string output = Capture(() => host.Execute("press Save to file"));
        Assert.Contains("ModConfigOverrides 为空", output);
        Assert.Equal(NoParameters, File.ReadAllText(ConfigPath(folder, "b-empty")));
    }
}
