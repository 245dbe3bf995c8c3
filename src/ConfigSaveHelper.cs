/*
 * Writes each loaded mod's in-memory parameter values back into the "default" entries of the
 * config.json in the mod's root directory. SaveAllConfigs takes the resolver that the main mod
 * class stores during EarlyInit and resolves every IMod implementation. For each mod that has an
 * id, a root path, an existing config.json and at least one parameter, it parses the file, updates
 * the matching entries and rewrites the file. Failures are logged per mod.
 */
namespace ModConfigEditor {
    using System;
    using System.IO;
    using Mafi;
    using Mafi.Core.Mods;
    using Mafi.Unity.Ui.Mods;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// 配置保存辅助类，用于将内存中的常数表值保存回 config.json 文件
    /// </summary>
    internal static class ConfigSaveHelper {
        /// <summary>
        /// 保存所有 mod 的当前内存配置值到它们的 config.json 文件
        /// </summary>
        internal static void SaveAllConfigs() {
            DependencyResolver resolver = ModConfigEditor.Resolver;
            // Resolver is set only in EarlyInit, so calling this earlier logs an error and writes
            // nothing.
            if (resolver == null) {
                Log.Error("[ModConfigEditor] 依赖解析器未初始化，无法保存配置");
                return;
            }
            Log.Info("[ModConfigEditor] 开始保存所有mod配置...");
            int savedCount = 0;
            // totalMods counts every mod whose config.json exists, including ones later skipped
            // for having no parameters or for failing, so it can exceed savedCount; e.g. three
            // files where one has no parameters logs 3 and 2.
            int totalMods = 0;
            try {
                AllImplementationsOf<IMod> allMods = resolver.Resolve<AllImplementationsOf<IMod>>();
                foreach (IMod mod in allMods.Implementations) {
                    // The per-mod try keeps a parse or write error in one file from ending the
                    // loop; the outer catch covers only resolving the mod list.
                    try {
                        string modId = mod.Manifest?.Id;
                        if (modId == null) {
                            continue;
                        }

                        string rootDir = mod.Manifest?.RootDirectoryPath;
                        if (rootDir == null) {
                            continue;
                        }

                        string configFilePath = Path.Combine(rootDir, "config.json");
                        if (!File.Exists(configFilePath)) {
                            continue;
                        }

                        totalMods++;

                        // 检查 mod 是否有可配置参数
                        ModJsonConfig jsonConfig = mod.JsonConfig;
                        if (jsonConfig?.Parameters == null || jsonConfig.Parameters.Count == 0) {
                            Log.Info($"[ModConfigEditor] [{modId}] config.json无参数，跳过");
                            continue;
                        }

                        // 读取 config.json
                        string jsonContent = File.ReadAllText(configFilePath);
                        JObject jsonObj = JObject.Parse(jsonContent);
                        int paramCount = 0;

                        // 遍历所有参数，更新 default 字段
                        foreach (ModJsonConfigParam param in jsonConfig.Parameters.Values) {
                            // Only parameters whose name is a top-level key holding a JSON object
                            // are changed; e.g. "speed": {"default": 1, "description": "..."} with
                            // CurrentValue 2 becomes "default": 2 with the description kept, while
                            // "speed": 1 is left as is and not counted.
                            if (jsonObj.TryGetValue(param.Name, out JToken paramToken) && paramToken is JObject paramObj) {
                                JToken jsonValue = JToken.FromObject(param.CurrentValue);
                                // 只更新 default 字段，保留 description、type 等其他字段
                                paramObj["default"] = jsonValue;
                                paramCount++;
                            }
                        }

                        // The whole object is re-serialized, so the file's original spacing is
                        // replaced by Newtonsoft's indented layout.
                        string formatted = jsonObj.ToString(Formatting.Indented);
                        File.WriteAllText(configFilePath, formatted);
                        savedCount++;
                        Log.Info($"[ModConfigEditor] [{modId}] 已保存 {paramCount} 个参数 -> {configFilePath}");
                    } catch (Exception modEx) {
                        Log.Error($"[ModConfigEditor] 处理mod失败: {modEx.Message}");
                    }
                }
            } catch (Exception ex) {
                Log.Error($"[ModConfigEditor] 获取mod列表失败: {ex.Message}");
            }

            Log.Info($"[ModConfigEditor] 保存完成：共 {totalMods} 个config.json，成功保存 {savedCount} 个");
        }
    }
}
