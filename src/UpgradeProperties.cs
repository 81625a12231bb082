namespace SaturatedZygon
{
    public enum SaturationType
    {
        None,
        Full,
        Frenzied,
        Waning
    }

    // The game applies an equipped upgrade's property to its gear when the gear's upgrades are enabled;
    // on a disc it writes its values into the disc's stats.
    public class UpgradeProperty_SaturatedZygon : UpgradeProperty
    {
        public float saturationDuration = 10f;
        public float saturationBoost = 0.2f;
        // Negative, so kills with element damage add reduced stacks.
        public float killReduction = -0.5f;

        public override void Apply(Gear gear)
        {
            if (gear is PhotonDisc disc)
            {
                PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
                stats.saturationDuration = saturationDuration;
                stats.saturationBoost = saturationBoost;
                stats.killReduction = killReduction;
                stats.turboSaturation = true;
            }
        }
    }

    public class UpgradeProperty_ZygonFrenzy : UpgradeProperty
    {
        public float frenzyDuration = 8f;
        public float frenzyBoost = 0.3f;
        public float frenzySpeed = 2f;
        public float waningDuration = 5f;

        public override void Apply(Gear gear)
        {
            if (gear is PhotonDisc disc)
            {
                PluginUpgradeStats stats = ZygonUpgrade.GetStats(disc);
                stats.frenzyDuration = frenzyDuration;
                stats.frenzyBoost = frenzyBoost;
                stats.frenzySpeed = frenzySpeed;
                stats.waningDuration = waningDuration;
                stats.turboFrenzy = true;
            }
        }
    }
}
