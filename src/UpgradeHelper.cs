using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace SaturatedZygon
{
    internal static partial class UpgradeHelper
    {
        /// <summary>
        /// Adds the upgrade to the gear whose API name is gearApiName. Without such a gear, the error
        /// is logged, nothing is added and false is returned.
        /// </summary>
        internal static bool TryCreateGunUpgrade(string modID, string gearApiName, int upgradeID, string name, string description,
            Rarity rarity, UpgradeProperty[] properties, HexMap pattern, Upgrade.UpgradeFlags flags, Sprite icon,
            ManualLogSource logger, out Upgrade upgrade)
        {
            upgrade = null;
            Gear gear = PlayerData.gear.FirstOrDefault(g => g.apiName == gearApiName);
            if (gear == null)
            {
                logger.LogError($"No gear with API name {gearApiName}: {name} was not added.");
                return false;
            }

            upgrade = new Upgrade
            {
                modID = modID,
                id = upgradeID,
                name = name,
                description = description,
                rarity = rarity,
                properties = properties,
                pattern = pattern,
                flags = flags,
                icon = icon
            };
            gear.upgrades.Add(upgrade);
            return true;
        }
    }
}
