using Xunit;

namespace SaturatedZygon.Tests
{
    public class JobTests
    {
        [Fact]
        public void EquipUnequip_DisableUnhooksAndStatsStartAfresh()
        {
            PhotonDisc disc = Host.Equip(Host.Saturated, Host.Frenzy);
            var player = disc.Player;
            PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
            Assert.True(stats.saturationDuration > 0 && stats.frenzyDuration > 0 && stats.turboSaturation && stats.turboFrenzy);
            Assert.NotNull(player.OnBeforeDamage);
            Assert.NotNull(player.OnKillTarget);
            Assert.NotNull(player.OnSetMovementSpeed);

            disc.OnUpgradesDisabled();
            Assert.Null(player.OnBeforeDamage);
            Assert.Null(player.OnKillTarget);
            Assert.Null(player.OnSetMovementSpeed);

            disc.equipped.RemoveAll(upgrade => upgrade.id == Host.Saturated);
            disc.OnUpgradesEnabled();
            stats = ZygonUpgrade.GetStats(disc);
            Assert.Equal(0f, stats.saturationDuration);
            Assert.Equal(0f, stats.saturationBoost);
            Assert.False(stats.turboSaturation);
            Assert.Null(player.OnKillTarget);

            stats.buffTimer = 0f;
            stats.saturationType = SaturationType.Waning;
            Assert.Equal(10f, Host.Damage(disc, EffectType.Fire));
            stats.saturationType = SaturationType.Frenzied;
            Assert.Equal(10f * (1 + stats.frenzyBoost), Host.Damage(disc, EffectType.Fire));
        }
    }
}
