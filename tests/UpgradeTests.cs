/*
 * Exercises the two upgrades on discs equipped through Host: keyword and registration data,
 * hooking and unhooking the player's events, per-source stack counting, the Saturation, Waning and
 * Frenzy cycle, and the damage, disc element and speed effects of each phase. Tests that set
 * buffTimer to 0 next to a phase mark the buff as running without waiting for frames.
 */
using System.Linq;
using Xunit;

namespace SaturatedZygon.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void Keyword_WaneLoadsWithItsText()
        {
            Keywords.LoadKeywords();
            // The keyword's second text block holds its description, and the Frenzy upgrade's text
            // links to the keyword.
            Assert.True(Keywords.TryGetKeyword("wane", out var wane));
            Assert.StartsWith("<color=#9370db>Waning</color> activates after", TextBlocks.strings[wane.descriptionID].blocks[1].text);
            Assert.Contains("<link=wane>", Host.DiscGear.upgrades[1].description);
        }

        [Fact]
        public void Register_AddsBothUpgradesOnceAfterAFailedTry()
        {
            // The logged error comes from the registration tried before the disc was in the gear
            // list; the rest checks that the later tries left each upgrade exactly once and in
            // order.
            Assert.Contains("[Error  :SaturatedZygon] No gear with API name photondisc", Host.RegisterWithoutGearLog);
            var upgrades = Host.DiscGear.upgrades;
            Assert.Equal(new[] { Host.Saturated, Host.Frenzy }, upgrades.Select(upgrade => upgrade.id));
            Assert.Equal(new[] { "Saturated Zygon", "Zygon Frenzy" }, upgrades.Select(upgrade => upgrade.name));
            Assert.Equal(new[] { ZygonPlugin.SaturatedIcon, ZygonPlugin.FrenzyIcon }, upgrades.Select(upgrade => upgrade.icon));
            Assert.IsType<UpgradeProperty_SaturatedZygon>(Assert.Single(upgrades[0].properties));
            Assert.IsType<UpgradeProperty_ZygonFrenzy>(Assert.Single(upgrades[1].properties));
            Assert.All(upgrades, upgrade =>
            {
                Assert.Equal(ZygonPlugin.PLUGIN_GUID, upgrade.modID);
                Assert.Equal(Rarity.Medical, upgrade.rarity);
                Assert.Equal(Upgrade.UpgradeFlags.DisableDescriptionIcons | Upgrade.UpgradeFlags.Common, upgrade.flags);
                Assert.StartsWith("Apply 10 stacks of", upgrade.description);
            });
            // Each pattern is checked at one cell only: the Saturated piece joins down and
            // down-left at (1,1), the Frenzy piece down-right at (1,0).
            Assert.Equal(HexMap.Direction.Down | HexMap.Direction.DownLeft, upgrades[0].pattern[1, 1].connections);
            Assert.Equal(HexMap.Direction.DownRight, upgrades[1].pattern[1, 0].connections);
        }

        [Fact]
        public void EquipUnequip_DisableUnhooksAndStatsStartAfresh()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated, Host.Frenzy);
            var player = disc.Player;
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            // With both upgrades, all three player events are hooked and both turbo flags are set.
            Assert.True(stats.saturationDuration > 0 && stats.frenzyDuration > 0 && stats.turboSaturation && stats.turboFrenzy);
            Assert.NotNull(player.OnBeforeDamage);
            Assert.NotNull(player.OnKillTarget);
            Assert.NotNull(player.OnSetMovementSpeed);

            disc.OnUpgradesDisabled();
            Assert.Null(player.OnBeforeDamage);
            Assert.Null(player.OnKillTarget);
            Assert.Null(player.OnSetMovementSpeed);

            // Enabling again without Saturated rebuilds the stats from zero rather than keeping
            // the old values, and no kill hook is added with Frenzy alone.
            disc.equipped.RemoveAll(upgrade => upgrade.id == Host.Saturated);
            disc.OnUpgradesEnabled();
            stats = ZygonUpgrade.GetStats(disc);
            Assert.Equal(0f, stats.saturationDuration);
            Assert.Equal(0f, stats.saturationBoost);
            Assert.False(stats.turboSaturation);
            Assert.Null(player.OnKillTarget);

            // With no saturation boost left, Waning leaves 10 damage as it is, while Frenzied
            // still multiplies it by one plus frenzyBoost.
            stats.buffTimer = 0f;
            stats.saturationType = SaturationType.Waning;
            Assert.Equal(10f, Host.Damage(disc, EffectType.Fire));
            stats.saturationType = SaturationType.Frenzied;
            Assert.Equal(10f * (1 + stats.frenzyBoost), Host.Damage(disc, EffectType.Fire));

            // A second disc on the player, and this disc enabled again, leave only what each disc hooked.
            var second = new PhotonDisc { Player = player };
            // Enabling this disc a second time and then disabling it once still leaves only the
            // second disc's handler, and disabling that disc clears the events.
            second.equipped.AddRange(disc.equipped);
            second.OnUpgradesEnabled();
            disc.OnUpgradesEnabled();
            disc.OnUpgradesDisabled();
            Assert.Single(player.OnBeforeDamage.GetInvocationList());
            second.OnUpgradesDisabled();
            Assert.Null(player.OnBeforeDamage);
            Assert.Null(player.OnSetMovementSpeed);
        }

        [Fact]
        public void ElementStacks_CountOnlyWhatFitsTheTargetPerSource()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated);
            var gun = new Gun();
            var other = new Gun();
            // A target holds at most 10 stacks, each worth 0.1 progress: 7 come from the first
            // gun, only 3 of the next 5 fit, and the third gun adds nothing, so it gets no entry.
            var target = new StatusEffect(EffectType.Fire);
            target.Add(7f, gun);
            target.Add(5f, other);
            target.Add(5f, new Gun());
            var progress = ZygonUpgrade.GetStats(disc).GunZygonProgress;
            Assert.Equal(2, progress.Count);
            Assert.Equal(0.7f, progress[gun][EffectType.Fire].Progress, 5);
            Assert.Equal(0.3f, progress[other][EffectType.Fire].Progress, 5);
        }

        [Fact]
        public void KillStacks_AddTheAmountTimesOnePlusKillReduction()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated);
            var kill = new KillCallbackData { source = new Gun() };
            kill.damageData.effect = EffectType.Acid;
            kill.damageData.effectAmount = 4f;
            disc.Player.OnKillTarget(in kill);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            // 4 acid stacks on a kill give 0.4, scaled by one plus killReduction.
            Assert.Equal(0.4f * (1 + stats.killReduction), stats.GunZygonProgress[kill.source][EffectType.Acid].Progress, 5);
        }

        [Fact]
        public void BuffCycle_SaturationWanesThenTheDiscFrenziesAndItEndsIdle()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated, Host.Frenzy);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            // Host.Capture collects what a frame prints, here the stack display and screen effect
            // that mark the start of Saturation.
            Host.Saturate(new Gun());
            string start = Host.Capture(() => Host.Frame(disc));
            Assert.Equal(SaturationType.Full, stats.saturationType);
            Assert.Contains("[stack display] Zygon - Saturation x1", start);
            Assert.Contains("[screen effect] Heal", start);

            // When saturationDuration runs out with Frenzy equipped, the phase moves to Waning
            // instead of idle, with a sound and a Wane stack display.
            string wane = Host.Capture(() => Host.Frames(disc, stats.saturationDuration));
            Assert.Equal(SaturationType.Waning, stats.saturationType);
            Assert.Contains($"[sound] {ZygonPlugin.Ice_Shard_Sound}", wane);
            Assert.Contains("[stack display] Zygon - Wane x1", wane);

            // Feeding the disc's own stacks during Waning starts Frenzied at the full
            // frenzyDuration; after a throw, frenzy plus the second waning end idle, with
            // buffTimer at -1 and the disc element at Fire.
            Host.Saturate(disc);
            Host.Frame(disc);
            Assert.Equal(SaturationType.Frenzied, stats.saturationType);
            Assert.Equal(stats.frenzyDuration, stats.buffDuration);
            Host.Throw(disc);
            Host.Frames(disc, stats.frenzyDuration + stats.waningDuration);
            Assert.Equal(SaturationType.None, stats.saturationType);
            Assert.Equal(-1f, stats.buffTimer);
            Assert.Equal(EffectType.Fire, stats.zygonDiscEffect);
        }

        [Fact]
        public void DamageBoost_OnlyUnattunedDamageWhileBuffed()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            // Unbuffed damage stays 10; while Full, fire damage gains saturationBoost but shock,
            // the disc's attuned element, does not.
            Assert.Equal(10f, Host.Damage(disc, EffectType.Fire));
            stats.buffTimer = 0f;
            stats.saturationType = SaturationType.Full;
            Assert.Equal(10f * (1 + stats.saturationBoost), Host.Damage(disc, EffectType.Fire));
            Assert.Equal(10f, Host.Damage(disc, EffectType.Shock));
        }

        [Fact]
        public void DiscElement_CyclesWhileBuffedWithUniqueWhenFrenzied()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated, Host.Frenzy);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            // Unbuffed, the disc throws its attuned Shock; while Full it cycles Shock, Acid, Fire,
            // and Frenzied puts Unique into the cycle.
            Assert.Equal(EffectType.Shock, Host.Throw(disc));
            stats.buffTimer = 0f;
            stats.saturationType = SaturationType.Full;
            Assert.Equal(new[] { EffectType.Shock, EffectType.Acid, EffectType.Fire }, Enumerable.Range(0, 3).Select(_ => Host.Throw(disc)));
            stats.saturationType = SaturationType.Frenzied;
            Assert.Equal(new[] { EffectType.Shock, EffectType.Acid, EffectType.Unique, EffectType.Fire }, Enumerable.Range(0, 4).Select(_ => Host.Throw(disc)));
        }

        [Fact]
        public void DiscElement_FrenzyAloneIsUniqueOneInFourWhileFrenzied()
        {
            PhotonDisc disc = Host.Equip(Host.Frenzy);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            stats.buffTimer = 0f;
            stats.saturationType = SaturationType.Frenzied;
            // 400 throws at one in four expect about 100 Unique; the range from 60 to 140 allows
            // for randomness. Once Waning, throws are back to attuned Shock.
            Assert.InRange(Enumerable.Range(0, 400).Count(_ => Host.Throw(disc) == EffectType.Unique), 60, 140);
            stats.saturationType = SaturationType.Waning;
            Assert.Equal(EffectType.Shock, Host.Throw(disc));
        }

        [Fact]
        public void FrenzySpeed_AddedOnlyWhileFrenzied()
        {
            PhotonDisc disc = Host.Equip(Host.Frenzy);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            float speed = 5f;
            // No buffTimer is set here, yet the speed is added as soon as the phase is Frenzied.
            disc.Player.OnSetMovementSpeed(ref speed);
            Assert.Equal(5f, speed);
            stats.saturationType = SaturationType.Frenzied;
            disc.Player.OnSetMovementSpeed(ref speed);
            Assert.Equal(5f + stats.frenzySpeed, speed);
        }

        [Fact]
        public void StatsDump_ListsTheState()
        {
            var stats = new PluginUpgradeStats { saturationType = SaturationType.Waning, buffTimer = 1.5f };
            ZygonPlugin.AddSaturationProgress(5f, EffectType.Fire, stats, new Gun());
            // ToString lists the phase, the timer with two decimals, and each source's progress
            // per element.
            string dump = stats.ToString();
            Assert.Contains("SaturationType: Waning,", dump);
            Assert.Contains("BuffTimer: 1.50,", dump);
            Assert.Contains("GunZygonProgress: { [Gun: Fire (Time=", dump);
        }
    }
}
