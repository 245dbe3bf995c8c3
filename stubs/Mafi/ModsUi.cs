// Stand-in for the game's API, not the game's code: the mods window and its tiles.
namespace Mafi.Unity.Ui.Mods
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Mafi.Collections;
    using Mafi.Core.Mods;
    using Mafi.Unity.UiStatic.Hub;
    using Mafi.Unity.UiToolkit.Component;
    using Mafi.Unity.UiToolkit.Library;

    /// <summary>Handed in by the host.</summary>
    public interface IModUiContext
    {
        /// <summary>The mods that the mods window lists.</summary>
        IEnumerable<AvailableModData> AvailableMods { get; }
        Dict<string, ModJsonConfig> ModConfigOverrides { get; }
        bool TryGetMod(string modId, out AvailableModData modData);
    }

    public sealed class AvailableModData
    {
        public ModManifest Manifest { get; }

        public AvailableModData(ModManifest manifest)
        {
            this.Manifest = manifest;
        }
    }

    public class ModTile : UiComponent
    {
        public UiComponent ToggleButton { get; } = new UiComponent();
        public Window ParentWindow { get; }

        public ModTile(IModUiContext modContext, Window parentWindow, TextureCache textureCache, string modId,
            VersionSlim version, bool canConfigure)
        {
            this.ParentWindow = parentWindow;
            // The tile's own config button: its Enabled call is the constructor's first.
            var configButton = new ButtonIcon(Button.General, "Configure.svg").Enabled(canConfigure).OnClick(() =>
            {
                if (modContext.TryGetMod(modId, out AvailableModData modData))
                {
                    new ModConfigWindow(modContext, modData.Manifest, modId).OpenIn(parentWindow);
                }
            });
            this.ToggleButton.Add(configButton);
            this.Add(this.ToggleButton);
        }

        /// <summary>
        /// Body, then a Panel, then Panel.Body, whose first child lists one field per parameter of the
        /// mod's overrides, which are looked up under the modId argument.
        /// </summary>
        private sealed class ModConfigWindow : Window
        {
            public ModConfigWindow(IModUiContext modContext, ModManifest modManifest, string modId)
            {
                var panel = new Panel();
                this.Body.Add(panel);
                var list = new Column();
                panel.Body.Add(list);
                if (!modContext.ModConfigOverrides.TryGetValue(modId, out ModJsonConfig config))
                {
                    return;
                }
                foreach (ModJsonConfigParam param in config.Parameters.Values)
                {
                    // Typed text is parsed as the type of the parameter's value.
                    list.Add(new TextField(param.Name, Convert.ToString(param.CurrentValue, CultureInfo.InvariantCulture),
                        text => param.CurrentValue = Convert.ChangeType(text, param.CurrentValue.GetType(), CultureInfo.InvariantCulture)));
                }
            }
        }
    }

    public class ModsAndDLCsWindow : Window
    {
        private readonly Dict<string, ModTile> m_thirdPartyTiles = new Dict<string, ModTile>();
        public IModUiContext ModContext { get; }

        public ModsAndDLCsWindow(IModUiContext modContext)
        {
            this.ModContext = modContext;
        }

        /// <summary>Opening the window rebuilds its list of third-party mods.</summary>
        public void Open() => this.rebuildThirdPartyMods();

        private void rebuildThirdPartyMods()
        {
            foreach (AvailableModData mod in this.ModContext.AvailableMods)
            {
                // This stand-in is the window opened during a game, where a tile's config button starts
                // disabled.
                var tile = new ModTile(this.ModContext, this, null, mod.Manifest.Id, default, false);
                this.m_thirdPartyTiles[mod.Manifest.Id] = tile;
                this.Body.Add(tile);
            }
        }
    }
}
