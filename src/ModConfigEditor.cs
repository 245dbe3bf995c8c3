/*
 * Entry point of a UI-only mod that installs Harmony patches on the game's mod-list UI and exposes
 * two console commands that write mod settings back to config.json. The constructor creates the
 * Harmony instance and the JSON config. EarlyInit stores the resolver in a static property read by
 * ConfigSaveHelper, runs PatchAll, then patches the internal config-window constructor by hand.
 * Dispose removes the patches registered under this instance's Harmony id.
 */
namespace ModConfigEditor
{
    using System;
    using System.Reflection;
    using Mafi;
    using Mafi.Collections;
    using Mafi.Core.Console;
    using Mafi.Core.Game;
    using Mafi.Core.Mods;
    using Mafi.Core.Prototypes;
    using Mafi.Unity.Ui.Mods;
    using HarmonyLib;

    /// <summary>
    /// 主mod类，实现 IMod 接口
    /// </summary>
    [Copyright("ModConfigEditor - 配置文件编辑器")]
    public sealed class ModConfigEditor : IMod, IDisposable
    {
        private Harmony m_harmony;
        /// <summary>
        /// Static so the static save helper can reach it; it stays null until EarlyInit runs.
        /// </summary>
        internal static DependencyResolver Resolver { get; private set; }

        public string Name => "ModConfigEditor";
        public int Version => 100;
        public bool IsUiOnly => true;
        public Option<IConfig> ModConfig => Option.None;
        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }

        public ModConfigEditor(ModManifest manifest)
        {
            this.Manifest = manifest;
            this.JsonConfig = new ModJsonConfig(this);
            // Dispose passes this id to UnpatchAll, so only patches made through this id are
            // removed.
            this.m_harmony = new Harmony("com.modconfigeditor.mod");
        }

        public void RegisterPrototypes(ProtoRegistrator registrator) { }
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }

        public void EarlyInit(DependencyResolver resolver)
        {
            Resolver = resolver;
            Log.Info("[ModConfigEditor] 正在初始化Harmony补丁...");
            // 执行补丁
            this.m_harmony.PatchAll();
            // 手动应用ModConfigWindow补丁（因为是内部类，[HarmonyPatch]属性无法自动发现）
            ApplyModConfigWindowPatch();
            Log.Info("[ModConfigEditor] 初始化完成，控制台命令将自动注册");
        }

        /// <summary>
        /// 手动应用 ModConfigWindow 构造后的补丁
        /// 因为 ModTile.ModConfigWindow 是内部类，Harmony 的 [HarmonyPatch] 属性无法自动发现
        /// </summary>
        private void ApplyModConfigWindowPatch()
        {
            try
            {
                // 获取内部类的构造函数
                var windowType = AccessTools.Inner(typeof(ModTile), "ModConfigWindow");
                
                if (windowType == null)
                {
                    Log.Warning("[ModConfigEditor] 无法找到 ModConfigWindow 类型，跳过保存按钮补丁");
                    return;
                }

                // 获取构造函数：ModConfigWindow(IModUiContext modContext, ModManifest modManifest, string modId)
                var constructor = AccessTools.Constructor(windowType, new Type[]
                {
                    typeof(IModUiContext),
                    typeof(ModManifest),
                    typeof(string)
                });

                if (constructor == null)
                {
                    Log.Warning("[ModConfigEditor] 无法找到 ModConfigWindow 构造函数，跳过保存按钮补丁");
                    return;
                }

                // 创建 Postfix 委托，直接调用 Patch_ModConfigWindow_AddSaveButton.Postfix
                var postfixMethod = typeof(Patch_ModConfigWindow_AddSaveButton)
                    .GetMethod("Postfix", BindingFlags.NonPublic | BindingFlags.Static);
                
                if (postfixMethod == null)
                {
                    Log.Error("[ModConfigEditor] 无法找到 Patch_ModConfigWindow_AddSaveButton.Postfix 方法");
                    return;
                }

                // 应用补丁
                this.m_harmony.Patch(constructor, 
                    postfix: new HarmonyMethod(postfixMethod));
                
                Log.Info("[ModConfigEditor] 已手动应用 ModConfigWindow 保存按钮补丁");
            }
            catch (Exception ex)
            {
                Log.Error($"[ModConfigEditor] 手动应用 ModConfigWindow 补丁失败: {ex.Message}");
            }
        }

        [ConsoleCommand(false, false, "保存所有mod的配置到config.json文件（仅对有config.json的mod生效）")]
        private void modConfigSaveAll() {
            ConfigSaveHelper.SaveAllConfigs();
        }

        [ConsoleCommand(false, false, "保存并重新加载所有mod的配置（需先修改当前值再保存）")]
        private void modConfigSaveAndReload() {
            ConfigSaveHelper.SaveAllConfigs();
            Log.Info("[ModConfigEditor] 提示：配置已保存到磁盘。请重新启动游戏或重新加载存档以应用新配置。");
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }
        public void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig) { }
        
        /// <summary>
        /// 清理资源，卸载补丁
        /// </summary>
        public void Dispose()
        {
            try
            {
                // UnpatchAll with an id removes only patches owned by that id, leaving other mods'
                // Harmony patches in place.
                this.m_harmony?.UnpatchAll(this.m_harmony.Id);
            }
            catch (Exception ex)
            {
                Log.Error($"[ModConfigEditor] 卸载补丁失败: {ex.Message}");
            }
        }
    }
}
