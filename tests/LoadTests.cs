/*
 * Checks what Awake left behind, as recorded by Host: the load log line, exactly six patched
 * methods, two 64 by 64 icons, a null icon for a missing file, and a sound ID that was 0 before
 * the engine started and was then loaded.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SaturatedZygon.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_LogsPatchesLoadsIconsAndSound()
        {
            Assert.Contains("[Info   :SaturatedZygon] TORRIRIO.SaturatedZygon is loaded", Host.LoadLog);
            Assert.Equal(
                new[] { "Add", "LoadKeywords", "ModifyBulletData", "OnUpgradesDisabled", "OnUpgradesEnabled", "Update" },
                Harmony.GetAllPatchedMethods().Select(method => method.Name).OrderBy(name => name));
            Assert.Equal(new Rect(0, 0, 64, 64), ZygonPlugin.SaturatedIcon.rect);
            Assert.Equal(new Rect(0, 0, 64, 64), ZygonPlugin.FrenzyIcon.rect);
            Assert.Null(UpgradeHelper.LoadExternalIcon("missing.png", Host.Plugin));

            uint id = AkUnitySoundEngine.GetIDFromString("Play_Ice_Shard");
            Assert.Equal(0u, Host.SoundBeforeInit);
            Assert.Equal(id, ZygonPlugin.Ice_Shard_Sound);
            Assert.Contains($"Sound Loaded: {id}", Host.SoundLog);
        }
    }
}
