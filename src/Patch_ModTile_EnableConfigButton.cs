/*
 * Harmony transpiler on the six-argument ModTile constructor. It makes the first
 * UiComponentExtensions.Enabled<T> call there receive true, so the component that call configures
 * is enabled whatever value the constructor computed. TargetMethod picks the constructor by exact
 * parameter types, and the transpiler rewrites the IL as Harmony enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mafi;
using Mafi.Unity.Ui.Mods;
using Mafi.Unity.UiToolkit.Component;

namespace ModConfigEditor
{
    /// <summary>
    /// 补丁：通过 Transpiler 修改 ModTile 构造中第一个 Enabled&lt;T&gt; 调用，
    /// 将传入的启用状态替换为 true，确保按钮启用
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_ModTile_EnableConfigButton
    {
        // 指定目标方法为 ModTile 的主构造函数（带6个参数）
        static MethodBase TargetMethod()
        {
            var method = AccessTools.Constructor(typeof(ModTile), new Type[] {
                typeof(IModUiContext),
                typeof(Mafi.Unity.UiToolkit.Library.Window),
                typeof(Mafi.Unity.UiStatic.Hub.TextureCache),
                typeof(string),
                typeof(VersionSlim),
                typeof(bool)
            });
            if (method == null)
                Log.Error("[ModConfigEditor] 无法找到ModTile主构造函数");
            return method;
        }

        /// <summary>
        /// Transpiler：在构造函数中找到第一个 UiComponentExtensions.Enabled&lt;T&gt; 调用，
        /// 丢弃原来的 bool 参数并改为传入 true
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Takes the first public static generic method named Enabled; if none exists, the IL
            // is passed through unchanged.
            var enabledMethod = typeof(UiComponentExtensions)
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Enabled" && m.IsGenericMethodDefinition);
            if (enabledMethod == null)
            {
                Log.Error("[ModConfigEditor] 无法找到 UiComponentExtensions.Enabled<T> 方法");
                foreach (var instr in instructions)
                    yield return instr;
                yield break;
            }

            bool firstCallFound = false;
            int patchCount = 0;
            foreach (var instr in instructions)
            {
                // firstCallFound limits the rewrite to one call site, so patchCount ends as 0 or 1
                // and later Enabled calls keep their original argument.
                if (!firstCallFound && instr.opcode == OpCodes.Call
                    && instr.operand is MethodInfo method && method.IsGenericMethod
                    && method.GetGenericMethodDefinition() == enabledMethod)
                {
                    firstCallFound = true;
                    patchCount++;
                    // 弹出原来的 bool 参数，压入 true
                    yield return new CodeInstruction(OpCodes.Pop);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_1);
                }
                yield return instr;
            }
            // Because this is an iterator, this log runs only after every instruction has been
            // enumerated.
            Log.Info($"[ModConfigEditor] Transpiler 完成，处理 {patchCount} 个 Enabled 调用");
        }
    }
}
