/*
 * Drives ZygonPlugin's rules on hand-built PluginUpgradeStats or on a disc equipped through Host:
 * which hits may add progress, how an element's progress grows and restarts, when entries expire
 * or a completed set starts Saturation, how Saturation ends without Frenzy, and how the damage
 * modifier adds up.
 */
using UnityEngine;
using Xunit;

namespace SaturatedZygon.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The rows give the rule: a source other than the disc adds progress only with the
        /// Saturated upgrade while idle, and the disc adds progress only during Waning with the
        /// Frenzy upgrade; nothing adds while Full or Frenzied.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, SaturationType.None, false)]
        [InlineData(true, true, true, SaturationType.Waning, true)]
        [InlineData(true, true, false, SaturationType.None, true)]
        [InlineData(true, true, false, SaturationType.Full, false)]
        [InlineData(true, false, true, SaturationType.None, false)]
        [InlineData(false, true, false, SaturationType.None, false)]
        [InlineData(false, true, true, SaturationType.Frenzied, false)]
        [InlineData(false, true, true, SaturationType.Waning, true)]
        public void TrackSaturationProgress_FollowsTheUpgradesTheSourceAndThePhase(bool saturated, bool frenzy, bool fromDisc, SaturationType type, bool adds)
        {
            // Only None rows get a buffTimer of -1, which marks the idle phase; the other phases
            // start at 0.
            var stats = new PluginUpgradeStats
            {
                saturationDuration = saturated ? 10f : 0f,
                frenzyDuration = frenzy ? 8f : 0f,
                saturationType = type,
                buffTimer = type == SaturationType.None ? -1f : 0f
            };
            IDamageSource source = fromDisc ? new PhotonDisc() : new Gun();
            ZygonPlugin.TrackSaturationProgress(stats, source, EffectType.Fire, 5f);
            Assert.Equal(adds, stats.GunZygonProgress.ContainsKey(source));
        }

        [Fact]
        public void AddSaturationProgress_ClampsTheFirstHitAddsLaterOnesAndRestartsAtTwo()
        {
            var stats = new PluginUpgradeStats();
            var gun = new Gun();
            PluginUpgradeStats.EffectProgress Shock() => stats.GunZygonProgress[gun][EffectType.Shock];

            // Trace: 15 stacks on an empty entry clamp to 1; 10 more half a second later make 2
            // and keep the first hit's time; at 2, another 3 restart the entry at 1 with the
            // current time.
            ZygonPlugin.AddSaturationProgress(15f, EffectType.Shock, stats, gun);
            Assert.Equal(1f, Shock().Progress);
            float firstHit = Shock().Time;
            MonoBehaviour.RunFrame(0.5f);
            ZygonPlugin.AddSaturationProgress(10f, EffectType.Shock, stats, gun);
            Assert.Equal(2f, Shock().Progress, 5);
            Assert.Equal(firstHit, Shock().Time);
            ZygonPlugin.AddSaturationProgress(3f, EffectType.Shock, stats, gun);
            Assert.Equal(1f, Shock().Progress);
            Assert.Equal(Time.time, Shock().Time);

            // Unique and None are not tracked elements, so neither adds an entry beside Shock.
            ZygonPlugin.AddSaturationProgress(5f, EffectType.Unique, stats, gun);
            ZygonPlugin.AddSaturationProgress(5f, EffectType.None, stats, gun);
            Assert.Single(stats.GunZygonProgress[gun]);
        }

        [Fact]
        public void Update_DropsExpiredEntriesAndClearsEverySourceOnACompletedSet()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            new StatusEffect(EffectType.Fire).Add(5f, new Gun());
            // One frame short of maxStackTimer the entry is still kept; the next frame takes it
            // past the limit and it is dropped.
            Host.Frames(disc, stats.maxStackTimer - 0.5f);
            Assert.NotEmpty(stats.GunZygonProgress);
            Host.Frame(disc);
            Assert.Empty(stats.GunZygonProgress);

            // Two finished elements are not a full set, so the phase stays None; a full set from
            // another gun starts Saturation and clears every source's progress, this gun's too.
            var twoElements = new Gun();
            new StatusEffect(EffectType.Fire).Add(10f, twoElements);
            new StatusEffect(EffectType.Shock).Add(10f, twoElements);
            Host.Frame(disc);
            Assert.Equal(SaturationType.None, stats.saturationType);
            Host.Saturate(new Gun());
            Host.Frame(disc);
            Assert.Equal(SaturationType.Full, stats.saturationType);
            Assert.Empty(stats.GunZygonProgress);
        }

        [Fact]
        public void Update_SaturationWithoutWaningExpiresToIdle()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated);
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            Host.Saturate(new Gun());
            // With only the Saturated upgrade there is no Waning, so once saturationDuration runs
            // out the phase goes straight back to None and buffDuration to -1.
            Host.Frames(disc, stats.saturationDuration - 0.5f);
            Assert.Equal(SaturationType.Full, stats.saturationType);
            Host.Frame(disc);
            Assert.Equal(SaturationType.None, stats.saturationType);
            Assert.Equal(-1f, stats.buffDuration);
        }

        [Fact]
        public void GetDamageModifier_AddsTheSaturationBoostInAnyPhaseAndTheFrenzyBoostWhileFrenzied()
        {
            var stats = new PluginUpgradeStats
            {
                saturationDuration = 10f,
                saturationBoost = 0.2f,
                frenzyDuration = 8f,
                frenzyBoost = 0.3f,
                saturationType = SaturationType.Frenzied
            };
            // Trace: 1 + 0.2 saturation + 0.3 frenzy = 1.5; Waning drops the frenzy part for 1.2;
            // with no saturation duration Waning gives 1, while Frenzied still gives 1 + 0.3.
            Assert.Equal(1.5f, ZygonPlugin.GetDamageModifier(stats), 5);
            stats.saturationType = SaturationType.Waning;
            Assert.Equal(1.2f, ZygonPlugin.GetDamageModifier(stats), 5);
            stats.saturationDuration = 0f;
            Assert.Equal(1f, ZygonPlugin.GetDamageModifier(stats));
            stats.saturationType = SaturationType.Frenzied;
            Assert.Equal(1.3f, ZygonPlugin.GetDamageModifier(stats), 5);
        }
    }
}
