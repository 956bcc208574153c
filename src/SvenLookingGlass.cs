/*
 * When the other plugin is loaded, writes this survivor's proc coefficients and extra proc notes
 * into that plugin's static ProcCoefficientData tables through reflection. Refresh runs at Init
 * and again on each language change. Shutdown detaches Refresh and clears the type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;

namespace SvenMod;

internal static class SvenLookingGlass
{
    private static Type type;

    internal static void Init()
    {
        // Without the plugin, nothing is hooked and type stays null.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("droppod.lookingglass", out var plugin))
            return;
        type = plugin.Instance.GetType().Assembly
            .GetType("LookingGlass.ItemStatsNameSpace.ProcCoefficientData");
        Refresh();
        Language.onCurrentLanguageChanged += Refresh;
    }

    private static void Refresh()
    {
        try
        {
            // A missing type or field leaves skills or extra null, and Refresh returns without
            // writing anything.
            var skills = type?.GetField("skills", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null) as IDictionary<string, float>;
            var extra = type?.GetField("skillsAdditional", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null) as IDictionary<string, string>;
            if (skills is null || extra is null)
                return;
            // Keys are PREFIX plus the skill key plus "_NAME". These four get coefficient 1, the
            // next two get 0 and the last four get -1.
            foreach (string key in new[] { "PRIMARY", "HAMMER", "AGHANIM", "MOMENTUM" })
                skills[SvenSurvivor.PREFIX + key + "_NAME"] = 1;
            foreach (string key in new[] { "WARCRY", "SHARD" })
                skills[SvenSurvivor.PREFIX + key + "_NAME"] = 0;
            foreach (string key in new[] { "STRENGTH", "ECHO", "BLINK", "BKB" })
                skills[SvenSurvivor.PREFIX + key + "_NAME"] = -1;
            // The note text is chosen from the current language on each call, so it is rewritten
            // whenever the language changes.
            extra["SVEN_MOMENTUM_NAME"] = Language.currentLanguage?.name == "zh-CN"
                ? "\n旋斩两圈，每圈对同一目标结算一次，触发系数均为1。"
                : "\nTwo circular strikes. Each can hit a target once, with a proc coefficient of 1 per hit.";
            extra["SVEN_PRIMARY_NAME"] = Language.currentLanguage?.name == "zh-CN"
                ? "\n每次挥砍对同一目标触发一次；回音追加挥砍触发系数为1。"
                : "\nOnce per target per swing. Echo Sabre's extra swing has a proc coefficient of 1.";
        }
        catch (Exception exception)
        {
            // Reflection or cast failures are only logged; any entries written before the failure
            // stay in place.
            Log.Warning($"LookingGlass integration unavailable: {exception.Message}");
        }
    }

    internal static void Shutdown()
    {
        Language.onCurrentLanguageChanged -= Refresh;
        type = null;
    }
}
