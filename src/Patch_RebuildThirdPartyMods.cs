/*
 * Adds a configuration entry point and a save-to-file action to the game's mods window. The
 * postfix on rebuildThirdPartyMods reads the window's private tile dictionary and enables icon
 * buttons under each tile's toggle button. For mods with a config.json it also attaches a button
 * that opens the internal ModConfigWindow, and it records the UI context and each mod's config
 * path in static fields. A separate postfix on the ModConfigWindow constructor, applied by hand
 * from the main mod class, inserts a save button that reads those fields, so a rebuild must run
 * before saving can find any path.
 */
namespace ModConfigEditor {
    using System;
    using System.IO;
    using Mafi;
    using Mafi.Collections;
    using Mafi.Core.Mods;
    using Mafi.Localization;
    using Mafi.Unity.Ui.Mods;
    using Mafi.Unity.UiToolkit.Component;
    using Mafi.Unity.UiToolkit.Library;
    using HarmonyLib;

    /// <summary>
    /// 补丁：在第三方 mod 列表重建后启用 ModTile 上的按钮，
    /// 并为有 config.json 的 mod 添加额外的配置按钮
    /// </summary>
    [HarmonyPatch(typeof(ModsAndDLCsWindow), "rebuildThirdPartyMods")]
    internal static class Patch_RebuildThirdPartyMods
    {
        /// <summary>
        /// 存储 modId 到 configPath 的映射，供保存功能使用
        /// </summary>
        internal static Dict<string, string> ModConfigPaths = new Dict<string, string>();

        /// <summary>
        /// 存储 ModContext 引用，供静态补丁使用
        /// </summary>
        internal static IModUiContext ModContext;

        static void Postfix(ModsAndDLCsWindow __instance)
        {
            try
            {
                // m_thirdPartyTiles is private, so it is read by reflection; a missing field or a
                // value that is not a Dict<string, ModTile> logs and skips all tile changes.
                var field = AccessTools.Field(typeof(ModsAndDLCsWindow), "m_thirdPartyTiles");
                if (field == null) { Log.Error("[ModConfigEditor] 无法找到 m_thirdPartyTiles 字段"); return; }
                var tiles = field.GetValue(__instance) as Dict<string, ModTile>;
                if (tiles == null) { Log.Error("[ModConfigEditor] m_thirdPartyTiles 为空"); return; }

                var modContext = __instance.ModContext;
                ModContext = modContext; // 保存 ModContext 供后续使用
                // Clearing before the loop drops the paths of mods that are no longer listed in
                // this rebuild.
                ModConfigPaths.Clear();
                int enabled = 0;
                foreach (var kvp in tiles)
                {
                    string modId = kvp.Key;
                    ModTile modTile = kvp.Value;

                    // 启用已有的按钮
                    if (EnableExistingButtons(modTile)) enabled++;

                    // 总是添加额外按钮（确保有可用的配置入口）
                    AddExtraConfigButton(modTile, modContext, modId);
                }
                // enabled counts tiles where at least one ButtonIcon was enabled; e.g. five tiles
                // where two have icons under ToggleButton logs 2 and 5.
                Log.Info($"[ModConfigEditor] Postfix 完成: 启用 {enabled} 个现有按钮, 处理 {tiles.Count} 个 ModTile");
            }
            catch (Exception ex)
            {
                Log.Error($"[ModConfigEditor] Postfix 异常: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>启用 ModTile 上已有的 ButtonIcon 按钮</summary>
        private static bool EnableExistingButtons(ModTile modTile)
        {
            var col = modTile.ToggleButton;
            if (col == null) return false;
            // The search starts at ToggleButton and covers its whole subtree, not the rest of the
            // tile.
            return EnableButtonIconsRecursive(col);
        }

        /// <summary>递归启用组件树中的所有 ButtonIcon</summary>
        private static bool EnableButtonIconsRecursive(UiComponent component)
        {
            bool enabled = false;
            // An exception from Enabled is swallowed, so that icon does not count; the recursion
            // still visits its children.
            if (component is ButtonIcon buttonIcon)
            {
                try
                {
                    buttonIcon.Enabled(true);
                    enabled = true;
                }
                catch { }
            }
            // The result is true if this component or any descendant was enabled.
            foreach (UiComponent child in component)
            {
                if (EnableButtonIconsRecursive(child)) enabled = true;
            }
            return enabled;
        }

        /// <summary>为有配置文件的 mod 直接创建额外的配置按钮并添加到 ModTile</summary>
        private static void AddExtraConfigButton(ModTile modTile, IModUiContext modContext, string modId)
        {
            // 检查mod是否有config.json
            if (!modContext.TryGetMod(modId, out AvailableModData modData)) return;

            // Mods unknown to the context, mods without a config.json, and tiles with no
            // ParentWindow get neither a button nor a path entry, so their overrides are skipped
            // later when saving.
            string configPath = Path.Combine(modData.Manifest.RootDirectoryPath, "config.json");
            if (!File.Exists(configPath)) return; // 没有config.json，跳过

            // 检查ModTile是否有ParentWindow
            Window parentWindow = modTile.ParentWindow;
            if (parentWindow == null) return;

            // 获取ModManifest用于创建窗口
            var manifest = modData.Manifest;

            // 直接创建一个配置按钮，显示在 ModTile 右侧
            var configButton = new ButtonIcon(Mafi.Unity.UiToolkit.Library.Button.General,
                "Assets/Unity/UserInterface/General/Configure.svg")
                .Compact()
                .Tooltip(Mafi.Core.Tr.ModSettings__Tooltip)
                .OnClick(() =>
                {
                    // The type and constructor are resolved on each click; the handler uses the
                    // modContext, manifest, modId and parentWindow captured in this rebuild and
                    // opens the window inside the tile's parent window.
                    try
                    {
                        // 直接实例化配置窗口，传入 modManifest
                        var windowType = AccessTools.Inner(typeof(ModTile), "ModConfigWindow");
                        if (windowType == null) { Log.Error("[ModConfigEditor] 无法找到 ModTile.ModConfigWindow 类型"); return; }

                        var constructor = AccessTools.Constructor(windowType,
                            new Type[] { typeof(IModUiContext), typeof(ModManifest), typeof(string) });
                        if (constructor == null) { Log.Error("[ModConfigEditor] 无法找到 ModConfigWindow 构造函数"); return; }

                        // 传入 Manifest 和 modId
                        var windowInstance = (Window)constructor.Invoke(new object[] { modContext, manifest, modId });
                        windowInstance.OpenIn(parentWindow);
                    }
                    catch (Exception ex) { Log.Error("[ModConfigEditor] 打开配置窗口失败: " + ex.Message); }
                });

            // 将按钮添加到 ModTile 本身
            modTile.Add(configButton);

            // 保存 configPath 映射（供窗口内保存按钮使用）
            ModConfigPaths[modId] = configPath;

            // 设置按钮位置（相对于 ModTile）
            configButton.AbsolutePosition(right: (Px)6, top: (Px)2);
            // Placed 6px from the tile's right edge and 2px from its top; BringToFront moves its
            // element last among its siblings so it draws over the tile's other content.
            configButton.RootElement.BringToFront();

            Log.Info($"[ModConfigEditor] 已为 mod '{modId}' 添加额外配置按钮（直接挂在 ModTile 上）");
        }
    }

    /// <summary>
    /// 补丁：在 ModConfigWindow 构造后添加"保存到文件"按钮
    /// </summary>
    internal static class Patch_ModConfigWindow_AddSaveButton
    {
        /// <summary>
        /// Takes object because the window type is internal. The button is placed by walking the
        /// window's Body, its first child as a Panel, that Panel's Body and then its first child;
        /// if any step is missing, the method logs a warning and adds nothing.
        /// </summary>
        internal static void Postfix(object __instance)
        {
            try
            {
                // 由于 ModConfigWindow 是内部类，直接用 object 类型
                if (!(__instance is Window window)) { Log.Warning("[ModConfigEditor] Postfix 实例不是 Window 类型"); return; }

                // 获取 Body（Column）
                Column body = window.Body;
                if (body == null || body.ChildrenCount == 0)
                {
                    Log.Warning("[ModConfigEditor] 窗口 Body 为空，无法添加保存按钮");
                    return;
                }

                // 获取 Panel（Body 的第一个子元素）
                var panel = body[0] as Panel;
                if (panel == null)
                {
                    Log.Warning("[ModConfigEditor] 窗口 Body[0] 不是 Panel，无法添加保存按钮");
                    return;
                }

                // 获取 Panel 的内容区域（Panel 继承自 PanelBase<T>，有 Body 属性）
                Column contentColumn = panel.Body;
                if (contentColumn == null || contentColumn.ChildrenCount == 0)
                {
                    Log.Warning("[ModConfigEditor] Panel Body 为空，无法添加保存按钮");
                    return;
                }

                // Panel 的内容列表第一个子元素应该是 InputListComponent（配置项列表）
                var listComponent = contentColumn[0];

                // 创建保存按钮
                var saveButton = new ButtonText(
                    Mafi.Unity.UiToolkit.Library.Button.General,
                    Loc.Str("ModConfigEditor_SaveToFile", "Save to file", "Save config to file"))
                    .AlignSelfEnd()
                    .MarginTop(4.pt())
                    .OnClick(() => SaveOverridesToFiles());

                // 将按钮添加到内容列表内部（列表第一个子元素）
                listComponent.Add(saveButton);

                Log.Info("[ModConfigEditor] 已在配置窗口添加保存按钮");
            }
            catch (Exception ex)
            {
                Log.Error($"[ModConfigEditor] 添加保存按钮失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 将内存中的 ModConfigOverrides 写回 config.json 文件
        /// </summary>
        private static void SaveOverridesToFiles()
        {
            // Relies on state set by Patch_RebuildThirdPartyMods.Postfix; with no prior rebuild
            // there is no context and nothing is written.
            var modContext = Patch_RebuildThirdPartyMods.ModContext;
            if (modContext == null)
            {
                Log.Error("[ModConfigEditor] ModContext 未初始化，无法保存");
                return;
            }

            var allOverrides = modContext.ModConfigOverrides;
            if (allOverrides == null || allOverrides.Count == 0)
            {
                Log.Warning("[ModConfigEditor] ModConfigOverrides 为空，无配置可保存");
                return;
            }

            Log.Info($"[ModConfigEditor] 开始保存 ModConfigOverrides 到文件...");
            int savedCount = 0;

            // Values come from the context's override configs keyed by mod id, and paths come from
            // ModConfigPaths; e.g. overrides for mods A and B where only A has a mapped, existing
            // file with parameters saves 1.
            foreach (var kvp in allOverrides)
            {
                string modId = kvp.Key;
                ModJsonConfig jsonConfig = kvp.Value;
                
                // 使用映射表获取路径
                if (!Patch_RebuildThirdPartyMods.ModConfigPaths.TryGetValue(modId, out string configPath))
                {
                    Log.Warning($"[ModConfigEditor] [{modId}] 未找到 configPath 映射，跳过");
                    continue;
                }

                if (!File.Exists(configPath))
                {
                    Log.Warning($"[ModConfigEditor] [{modId}] 文件不存在: {configPath}");
                    continue;
                }

                if (jsonConfig.Parameters == null || jsonConfig.Parameters.Count == 0)
                {
                    Log.Info($"[ModConfigEditor] [{modId}] 无参数，跳过");
                    continue;
                }

                try
                {
                    // 读取 config.json，只更新 default 字段，保留 description、type 等其他字段
                    string jsonContent = File.ReadAllText(configPath);
                    var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(jsonContent);
                    int paramCount = 0;

                    // Same rule as ConfigSaveHelper: only top-level keys holding a JSON object get
                    // their default replaced, other keys stay, and the file is rewritten indented.
                    foreach (ModJsonConfigParam param in jsonConfig.Parameters.Values)
                    {
                        if (jsonObj.TryGetValue(param.Name, out var paramToken) && paramToken is Newtonsoft.Json.Linq.JObject paramObj)
                        {
                            var jsonValue = Newtonsoft.Json.Linq.JToken.FromObject(param.CurrentValue);
                            paramObj["default"] = jsonValue;
                            paramCount++;
                        }
                    }

                    string formatted = jsonObj.ToString(Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(configPath, formatted);
                    savedCount++;
                    Log.Info($"[ModConfigEditor] [{modId}] 已保存 {paramCount} 个参数 -> {configPath}");
                }
                catch (Exception ex)
                {
                    // A read, parse or write failure skips only this mod, and savedCount excludes
                    // it.
                    Log.Error($"[ModConfigEditor] [{modId}] 保存失败: {ex.Message}");
                }
            }

            Log.Info($"[ModConfigEditor] 保存完成，共保存 {savedCount} 个配置文件");
        }
    }
}
