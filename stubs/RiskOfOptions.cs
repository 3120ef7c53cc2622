// Stand-in for the Risk Of Options menu: keeps, per mod GUID, what the menu would show.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public class ModSettings
    {
        public string description;
        public Sprite icon;
        public readonly List<CheckBoxOption> options = new();
    }

    public static class ModSettingsManager
    {
        public static readonly Dictionary<string, ModSettings> mods = new();

        /// <summary>
        /// The mod name is ignored here; Risk Of Options uses it to name the mod's menu entry.
        /// </summary>
        public static void SetModDescription(string description, string modGuid, string modName) => For(modGuid).description = description;

        public static void AddOption(CheckBoxOption option, string modGuid, string modName) => For(modGuid).options.Add(option);

        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => For(modGuid).icon = iconSprite;

        private static ModSettings For(string modGuid)
        {
            mods.TryAdd(modGuid, new ModSettings());
            return mods[modGuid];
        }
    }
}

namespace RiskOfOptions.Options
{
    // Ticking the checkbox sets the entry's value.
    public class CheckBoxOption(ConfigEntry<bool> configEntry)
    {
        public bool Value
        {
            get => configEntry.Value;
            set => configEntry.Value = value;
        }
    }
}
