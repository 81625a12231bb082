/*
 * Adds two disc upgrades that grant timed damage buffs once a single damage source has applied
 * enough fire-to-acid element stacks within a time window. A prefix on StatusEffect.Add feeds
 * applied stacks, and kills through a player hook, into the per-disc PluginUpgradeStats progress
 * table. The disc's Update postfix prunes stale entries and starts saturation for non-disc sources
 * or frenzy for disc sources. It then runs the buff timer into waning and back to none. While a
 * buff runs, player hooks raise unattuned damage and frenzy speed, and disc bullets cycle
 * elements. Enabling the upgrades hooks the callbacks; disabling unhooks them and discards the
 * disc's stats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SaturatedZygon
{
    /// <summary>
    /// BepInEx entry point that holds the shared constants, icons and sound ID, plus the nested
    /// Harmony patch classes that drive the buff state machine.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    [MycoMod(null, ModFlags.IsClientSide)]
    public class ZygonPlugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "TORRIRIO.SaturatedZygon";
        public const string PLUGIN_NAME = "SaturatedZygon";
        public const string PLUGIN_VERSION = "0.4.4";

        /// <summary>
        /// Gear the two upgrades are registered on; both registrations pass this same name.
        /// </summary>
        internal static readonly string gearApiName = "photondisc";
        /// <summary>
        /// Base ID for the upgrades; Saturated Zygon uses this value plus 1 and Zygon Frenzy plus
        /// 2.
        /// </summary>
        internal static readonly int upgradeID = 19998500;
        /// <summary>
        /// Both icons stay null when their PNG is missing or fails to load; FrenzyIcon is only
        /// passed to the Frenzy registration, and the in-game stack display always uses
        /// SaturatedIcon.
        /// </summary>
        internal static Sprite SaturatedIcon;
        internal static Sprite FrenzyIcon;
        /// <summary>
        /// Stays 0 until the coroutine started in Awake sets it, which happens only after the sound
        /// engine reports it is initialized.
        /// </summary>
        internal static uint Ice_Shard_Sound;

        /// <summary>
        /// Hides BaseUnityPlugin.Logger so static helpers and patches can log; it is assigned first
        /// in Awake, before anything else can use it.
        /// </summary>
        internal static ManualLogSource Logger;
        private void Awake()
        {
            Logger = base.Logger;
            Logger.LogInfo(PLUGIN_GUID + " is loaded");


            // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
            // ones below; on failure the error is logged and loading carries on.
            Harmony harmony = new Harmony(PLUGIN_GUID);
            try
            {
                harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error applying patches: {ex.Message}");
            }
            // Icons are loaded before the registration callbacks are added, so the icon fields are
            // already set when those callbacks pass them along.
            SaturatedIcon = UpgradeHelper.LoadExternalIcon("saturatedzygon.png", this);
            FrenzyIcon = UpgradeHelper.LoadExternalIcon("zygonfrenzy.png", this);
            // The lambda stores the resolved event ID into the static field once the coroutine
            // finishes waiting for the sound engine.
            StartCoroutine(
                UpgradeHelper.LoadSoundAfterWwise(
                    "Play_Ice_Shard",
                    (id) => Ice_Shard_Sound = id
                )
            );


            // Each callback guards itself with its own _registered flag, so repeat calls after a
            // successful registration do nothing.
            PlayerData.AddRegisterUpgradesCallback(RegisterSaturatedZygon.RegisterUpgrade);
            PlayerData.AddRegisterUpgradesCallback(RegisterZygonFrenzy.RegisterUpgrade);

        }

        #region Helpers
        /// <summary>
        /// Hooked onto the player's movement-speed event; it adds frenzySpeed only while frenzied,
        /// e.g. speed 10 with frenzySpeed 2 becomes 12, and leaves it unchanged in every other
        /// state.
        /// </summary>
        private static void ModifyMoveSpeed(ref float speed, PluginUpgradeStats stats)
        {
            if (stats.frenzySpeed > 0 && stats.saturationType == SaturationType.Frenzied)
            {
                speed += stats.frenzySpeed;
            }
        }

        /// <summary>
        /// Runs after the game builds its keyword table, adding the "wane" keyword that the Zygon
        /// Frenzy description links to.
        /// </summary>
        [HarmonyPatch(typeof(Keywords), "LoadKeywords")]
        public static class KeywordsPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Called each time LoadKeywords runs; RegisterKeyword overwrites by key, so a
                // second run replaces the entry rather than duplicating it.
                UpgradeHelper.RegisterKeyword("wane", "<color=#9370db>Waning</color> activates after <color=#ccffcc>saturation</color> or <color=#DC3132>frenzy</color> expires.\n\nDuring <color=#9370db>waning</color>, only <color=#ccffcc>saturation</color> buffs remain active and elements can stack Saturated Zygon and Zygon Frenzy again.");
            }
        }

        /// <summary>
        /// Prunes one source's element entries in place and returns that same inner dictionary. An
        /// entry's Time is only set on creation or reset, so the window counts from the first stack
        /// rather than the latest one.
        /// </summary>
        public static Dictionary<EffectType, PluginUpgradeStats.EffectProgress> ProcessGunEffects(PluginUpgradeStats stats, KeyValuePair<IDamageSource, Dictionary<EffectType, PluginUpgradeStats.EffectProgress>> gun)
        {
            var effects = gun.Value;

            // ToList iterates a copy, because removing from the dictionary while enumerating it
            // directly would throw.
            foreach (var effect in effects.ToList())
            {
                // With maxStackTimer 10, an entry created at 3.0 s is removed on the first frame
                // at or after 13.0 s, whatever its progress.
                if (Time.time - effect.Value.Time >= stats.maxStackTimer)
                {
                    effects.Remove(effect.Key);
                }
            }

            return effects;
        }

        /// <summary>
        /// Decides whether an element application counts toward a buff, based on which upgrades are
        /// equipped (a duration above zero) and whether the source is a disc. When neither duration
        /// is set, nothing is recorded.
        /// </summary>
        public static void TrackSaturationProgress(
            PluginUpgradeStats InstanceStats,
            IDamageSource damageSource,
            EffectType effect,
            float effectAmount)
        {

            /* Logic:
                No buff active: no restriction;
                Saturated active & frenzy active: 
                    saturation cannot reactivate while saturated is active, 
                    frenzy cannot reactivate while frenzy is active,
                    frenzy still uses gun and disc stats but can no longer restart while zygon buff is active
                Saturated active & only frenzy equipped:
                    saturation cannot reactivate while active
                    frenzy can restart whether active or not ignoring saturated
                Frenzy active & only saturation equipped:
                    saturation cannot reactivate while active
                    frenzy not equipped so can be triggered from a gun even though disc equipped
            */
            if (InstanceStats.saturationDuration > 0 && InstanceStats.frenzyDuration > 0) // both saturation and frenzy equipped
            {
                // && binds before ||, so during waning every source, discs included, records
                // progress; outside waning only non-disc sources record, and only when no buff is
                // running.
                if (InstanceStats.buffTimer == -1 && !(damageSource is PhotonDisc) || InstanceStats.saturationType == SaturationType.Waning) // not buffed and not disc
                {
                    AddSaturationProgress(effectAmount, effect, InstanceStats, damageSource);
                }
            }
            else if (InstanceStats.saturationDuration > 0 && damageSource is not PhotonDisc) // only saturation equipped and not disc 
            {
                AddSaturationProgress(effectAmount, effect, InstanceStats, damageSource);
            }
            else if (InstanceStats.frenzyDuration > 0 && damageSource is PhotonDisc) // only frenzy is equipped and a disc is out
            {
                if (InstanceStats.buffTimer == -1 || InstanceStats.saturationType == SaturationType.Waning) // not buffed so will not retrigger when buffed (Waning Period)
                {
                    AddSaturationProgress(effectAmount, effect, InstanceStats, damageSource);
                }
            }
        }

        /// <summary>
        /// Kill path for element damage; it is hooked only when saturation is equipped, and it
        /// reuses the same routing rules as direct stacks.
        /// </summary>
        public static void TrackKillSaturationProgress(KillCallbackData data, PluginUpgradeStats InstanceStats)
        {
            float effectAmount = data.damageData.effectAmount;

            if (InstanceStats.saturationDuration > 0)
            {
                // Scales the kill's element amount by 1 + killReduction; for example, a
                // killReduction of -0.5 turns 10 into 5.
                effectAmount *= 1 + InstanceStats.killReduction;
            }

            TrackSaturationProgress(
                InstanceStats,
                data.source,
                data.damageData.effect,
                effectAmount
            );
        }

        /// <summary>
        /// Converts stacks into bar progress at 0.1 per stack, so 10 stacks make 1.0, the full mark
        /// the Update postfix checks. Only effect types from Fire to Acid in the enum's order are
        /// tracked.
        /// </summary>
        public static void AddSaturationProgress(float effectAmount, EffectType effect, PluginUpgradeStats InstanceStats, IDamageSource damageSource)
        {
            float barAmount = effectAmount * 0.1f;

            if (effect is >= EffectType.Fire and <= EffectType.Acid)
            {
                // The per-source table is created lazily on the first tracked element from that
                // source.
                if (!InstanceStats.GunZygonProgress.TryGetValue(damageSource, out var gunEffects))
                {
                    gunEffects = new Dictionary<EffectType, PluginUpgradeStats.EffectProgress>();
                    InstanceStats.GunZygonProgress[damageSource] = gunEffects;
                }

                // When the lookup fails, effectProgress is the struct's default (Time 0, Progress
                // 0), so both fields are set here.
                if (!gunEffects.TryGetValue(effect, out var effectProgress))
                {
                    effectProgress.Time = Time.time;
                    // A first application is clamped to 1: 25 stacks give 2.5 and are stored as
                    // 1.0.
                    effectProgress.Progress = Math.Clamp(barAmount, 0f, 1f);
                }
                else if (effectProgress.Progress >= 2) // Double applying. Used to avoid soft locking
                {
                    effectProgress.Time = Time.time;
                    effectProgress.Progress = 1;
                }
                else
                {
                    // Later applications add without clamping and without refreshing Time. For
                    // example, 0.4 followed by 7 stacks gives 1.1 with the original timestamp.
                    effectProgress.Progress += barAmount;
                }

                // EffectProgress is a struct, so effectProgress is a copy; without this write-back
                // every change above would be lost.
                gunEffects[effect] = effectProgress;
            }
        }
        #endregion

        #region On Upgrades Enabled
        /// <summary>
        /// Hooks the disc's buff logic onto its player each time the disc's upgrades are enabled.
        /// </summary>
        [HarmonyPatch(typeof(PhotonDisc), nameof(PhotonDisc.OnUpgradesEnabled))]
        public static class OnUpgradesEnabledPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PhotonDisc __instance)
            {
                // Returns the stats tied to this disc, creating fresh defaults if this disc has
                // none yet.
                var InstanceStats = ZygonUpgrade.GetStats(__instance);

                // Map player/disc instance
                if (InstanceStats.saturationDuration > 0 || InstanceStats.frenzyDuration > 0)
                {
                    Pigeon.Movement.Player player = __instance.Player;
                    // Removal in OnUpgradesDisabled works only with this exact delegate instance,
                    // so the disc's own stats hold it until the upgrades are disabled. Enabling
                    // again first removes the ones this disc hooked before.
                    player.OnBeforeDamage -= InstanceStats.damageCallback;
                    player.OnKillTarget -= InstanceStats.killCallback;
                    // The lambdas capture this stats object and disc, so each hook acts only on
                    // its own disc's state.
                    InstanceStats.damageCallback = (ref DamageCallbackData data) => ModifyOutgoingDamageZygon(ref data, InstanceStats, __instance);
                    InstanceStats.killCallback = (in KillCallbackData data) => TrackKillSaturationProgress(data, InstanceStats);

                    // Add listeners
                    player.OnBeforeDamage += InstanceStats.damageCallback;
                    if (InstanceStats.saturationDuration > 0) player.OnKillTarget += InstanceStats.killCallback;
                }

                // The speed hook follows the same remove-replace-add order as the damage hooks, so
                // enabling twice leaves one copy attached.
                if (InstanceStats.frenzySpeed > 0)
                {
                    __instance.Player.OnSetMovementSpeed -= InstanceStats.speedDelegate;
                    InstanceStats.speedDelegate = (ref float speed) => ModifyMoveSpeed(ref speed, InstanceStats);
                    __instance.Player.OnSetMovementSpeed += InstanceStats.speedDelegate;
                }
            }
        }
        #endregion


        #region On Upgrades Disabled

        /// <summary>
        /// Undoes the hooks made on enable, then drops the disc's stats so no progress or running
        /// buff carries over.
        /// </summary>
        [HarmonyPatch(typeof(PhotonDisc), nameof(PhotonDisc.OnUpgradesDisabled))]
        public static class OnUpgradesDisabledPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PhotonDisc __instance)
            {
                var stats = ZygonUpgrade.GetStats(__instance);

                // This check reads the stats as they are now; the hooks are removed by the exact
                // delegate instances stored when they were added.
                if (stats.saturationDuration > 0 || stats.frenzyDuration > 0)
                {
                    Pigeon.Movement.Player player = __instance.Player;
                    player.OnBeforeDamage -= stats.damageCallback;
                    player.OnKillTarget -= stats.killCallback;
                }

                if (stats.frenzySpeed > 0)
                {
                    __instance.Player.OnSetMovementSpeed -= stats.speedDelegate;
                }

                // The next enable starts from the properties that are equipped then.
                ZygonUpgrade.ResetPluginStats(__instance);
            }
        }
        #endregion


        #region Update function (Unity)

        /// <summary>
        /// Per-frame driver: it checks for a completed element set and starts a buff, then advances
        /// the buff timer, shows screen effects and handles expiry.
        /// </summary>
        [HarmonyPatch(typeof(PhotonDisc), nameof(PhotonDisc.Update))]
        public static class UpdateProgress
        {
            [HarmonyPostfix]
            public static void Postfix(PhotonDisc __instance)
            {
                PluginUpgradeStats InstanceStats = ZygonUpgrade.GetStats(__instance);
                // Sources are scanned when nothing is running, during waning, or at any time when
                // no waning duration is set; with waning configured, a running saturation or
                // frenzy blocks new triggers.
                if ((InstanceStats.saturationDuration > 0 || InstanceStats.frenzyDuration > 0) &&
                    ((InstanceStats.buffTimer == -1 || InstanceStats.waningDuration <= 0f) || InstanceStats.saturationType == SaturationType.Waning))
                {

                    // ToList lets sources be removed from GunZygonProgress inside the loop without
                    // breaking enumeration.
                    foreach (var src in InstanceStats.GunZygonProgress.ToList())
                    {
                        var source = src.Key;

                        var effects = ProcessGunEffects(InstanceStats, src);

                        // A source whose entries have all timed out is dropped entirely.
                        if (effects.Count == 0)
                        {
                            InstanceStats.GunZygonProgress.Remove(source);
                        }

                        else if (effects.Count == 3 && effects.Values.All(effect => effect.Progress >= 1f))
                        {
                            // Reset to -1 so the check below can tell whether any branch chose a
                            // buff.
                            InstanceStats.buffDuration = -1;

                            string displayKey = "";
                            Color displayColour = Color.white;

                            if (InstanceStats.saturationDuration > 0 && InstanceStats.frenzyDuration > 0)
                            {
                                // With both equipped, a disc set can only start frenzy during
                                // waning, and a non-disc set starts saturation when idle or
                                // waning.
                                if (source is PhotonDisc && InstanceStats.saturationType == SaturationType.Waning)
                                {
                                    InstanceStats.buffDuration = InstanceStats.frenzyDuration;
                                    InstanceStats.prevType = InstanceStats.saturationType;
                                    InstanceStats.saturationType = SaturationType.Frenzied;
                                    displayKey = "Zygon - Frenzy";
                                    displayColour = Color.softRed;
                                }
                                else if (source is not PhotonDisc && (InstanceStats.saturationType == SaturationType.Waning || InstanceStats.buffTimer == -1))
                                {
                                    InstanceStats.buffDuration = InstanceStats.saturationDuration;
                                    InstanceStats.prevType = InstanceStats.saturationType;
                                    InstanceStats.saturationType = SaturationType.Full;
                                    displayKey = "Zygon - Saturation";
                                    displayColour = Color.green;
                                }
                            }
                            else if (source is not PhotonDisc && InstanceStats.saturationDuration > 0)
                            {
                                InstanceStats.buffDuration = InstanceStats.saturationDuration;
                                InstanceStats.prevType = InstanceStats.saturationType;
                                InstanceStats.saturationType = SaturationType.Full;
                                displayKey = "Zygon - Saturation";
                                displayColour = Color.green;
                            }
                            else if (InstanceStats.frenzyDuration > 0)
                            {
                                if (source is PhotonDisc && (InstanceStats.saturationType == SaturationType.Waning || InstanceStats.buffTimer == -1))
                                {
                                    InstanceStats.buffDuration = InstanceStats.frenzyDuration;
                                    InstanceStats.prevType = InstanceStats.saturationType;
                                    InstanceStats.saturationType = SaturationType.Frenzied;
                                    displayKey = "Zygon - Frenzy";
                                    displayColour = Color.softRed;
                                }
                            }
                            // Only a chosen buff updates the display and starts the timer at 0,
                            // which switches on the damage, speed and disc-element effects.
                            if (InstanceStats.buffDuration > 0)
                            {
                                __instance.Player.UpdateStackDisplay(typeof(UpgradeProperty_SaturatedZygon), displayKey, SaturatedIcon, displayColour, 1, true, InstanceStats.buffDuration);
                                __instance.Player.UpdateStackDisplay(typeof(UpgradeProperty_SaturatedZygon), displayKey, SaturatedIcon, displayColour, 1, false);
                                InstanceStats.buffTimer = 0f;
                            }

                            // The progress of every source is cleared, and the scan stops, whether
                            // or not a buff started, so a full set that arrives in a blocked state
                            // is used up.
                            InstanceStats.GunZygonProgress.Clear();
                            break;
                        }
                    }
                }

                // A buffTimer of -1 means idle; any value of 0 or above means saturation, frenzy
                // or waning is running.
                if (InstanceStats.buffTimer >= 0)
                {
                    // show a screen effect shortly after a buff state starts
                    if (InstanceStats.saturationType == SaturationType.Waning && InstanceStats.buffTimer <= PluginUpgradeStats.vignetteDuration)
                    {
                        Pigeon.Movement.Player.LocalPlayer.ShowScreenEffect(EffectType.Unique);
                    }
                    else if (InstanceStats.saturationType == SaturationType.Frenzied && InstanceStats.buffTimer <= PluginUpgradeStats.vignetteDuration * 2)
                    {
                        Pigeon.Movement.Player.LocalPlayer.ShowScreenEffect(EffectType.Fire);
                    }
                    // flash if full just started
                    else if (InstanceStats.saturationType == SaturationType.Full && InstanceStats.prevType != SaturationType.Full && InstanceStats.buffTimer <= PluginUpgradeStats.vignetteDuration * 2)
                    {
                        Pigeon.Movement.Player.LocalPlayer.ShowScreenEffect(EffectType.Heal);
                    }

                    // The timer advances before the expiry check, so a buff with duration 8 ends
                    // on the first frame its accumulated time reaches 8.
                    InstanceStats.buffTimer += Time.deltaTime;

                    if (IsExpired(InstanceStats))
                    {
                        // Saturation or frenzy fades into waning when a waning duration exists;
                        // waning itself, or any buff with no waning configured, goes straight to
                        // idle. Example: saturation 8 s and waning 3 s give 8 s Full, then 3 s
                        // Waning, then None.
                        if (InstanceStats.waningDuration > 0 && InstanceStats.saturationType != SaturationType.Waning)
                        {
                            // wear off: start waning
                            GameManager.PlaySound(Ice_Shard_Sound, __instance.Player.InterpolatedPosition);
                            InstanceStats.buffDuration = InstanceStats.waningDuration;
                            InstanceStats.prevType = InstanceStats.saturationType;
                            InstanceStats.saturationType = SaturationType.Waning;
                            InstanceStats.buffTimer = 0f;
                            Pigeon.Movement.Player.LocalPlayer.UpdateStackDisplay(typeof(UpgradeProperty_SaturatedZygon), "Zygon - Wane", SaturatedIcon, Color.mediumPurple, 1, true, InstanceStats.buffDuration);
                            Pigeon.Movement.Player.LocalPlayer.UpdateStackDisplay(typeof(UpgradeProperty_SaturatedZygon), "Zygon - Wane", SaturatedIcon, Color.mediumPurple, 1, false);
                        }
                        else
                        {
                            // wear off: reset to none
                            InstanceStats.buffTimer = -1;
                            // Restoring the -1 sentinels and Fire returns the disc to the state a
                            // freshly created stats object has.
                            InstanceStats.buffDuration = -1;
                            InstanceStats.zygonDiscEffect = EffectType.Fire;
                            InstanceStats.saturationType = SaturationType.None;
                            InstanceStats.prevType = SaturationType.None;
                        }
                    }
                }
            }
        }


        #endregion


        #region On Status Effect added
        /// <summary>
        /// Feeds element stacks into progress as status effects are applied, before the game adds
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Add))]
        public static class TrackEffectApplication
        {
            // Prefix to track element stacks as they are applied
            [HarmonyPrefix]
            public static void Prefix(float amount, IDamageSource damageSource, StatusEffect __instance)
            {
                // Runs only when the local player's throwable gear is a disc whose target effect
                // is not yet full; that disc's stats take the progress, whatever the damage source
                // is.
                if (Pigeon.Movement.Player.LocalPlayer.ThrowableGear is PhotonDisc disc && __instance.Saturation < 1f)
                {
                    var InstanceStats = ZygonUpgrade.GetStats(disc);

                    // Gated on the boost values rather than the durations; TrackSaturationProgress
                    // still checks the durations.
                    if (InstanceStats.saturationBoost > 0 || InstanceStats.frenzyBoost > 0)
                    {
                        // As a prefix, this reads the saturation before the add. At 0.7 the
                        // remaining room is 3 stacks, so adding 5 counts only 3, and stacks beyond
                        // full never count.
                        float remainingCapacity = 10f * (1f - __instance.Saturation);
                        float actualEffectIncrease = Mathf.Min(amount, remainingCapacity);
                        TrackSaturationProgress(InstanceStats, damageSource, __instance.Type, actualEffectIncrease);
                    }
                }
            }
        }
        #endregion


        #region Saturated Zygon
        /// <summary>
        /// Saturation's boost applies in every running state, waning and frenzy included, while
        /// frenzy's boost is added only while frenzied. Example: boosts 0.2 and 0.3 give 1.5 in
        /// frenzy and 1.2 otherwise.
        /// </summary>
        public static float GetDamageModifier(PluginUpgradeStats stats)
        {
            float modifier = 1f;
            if (stats.saturationDuration > 0)
                modifier += stats.saturationBoost;
            if (stats.frenzyDuration > 0 && stats.saturationType == SaturationType.Frenzied)
                modifier += stats.frenzyBoost;

            return modifier;
        }

        /// <summary>
        /// Applied to every outgoing hit through the player's damage hook, not only to disc hits,
        /// and only while a buff state is running.
        /// </summary>
        private static void ModifyOutgoingDamageZygon(ref DamageCallbackData data, PluginUpgradeStats stats, PhotonDisc disc)
        {
            if (stats.buffTimer >= 0f)
            {
                // If the damage is of the same element as the attuned element of the disc, exit early
                if (data.damageData.effect == disc.GrenadeData.attunedElement)
                {
                    return;
                }

                // Multiplies the damage in place on the ref data, which the player's damage
                // pipeline then uses.
                data.damageData.damage *= GetDamageModifier(stats);
            }
        }

        // Cycles the disc's element while a buff is active
        [HarmonyPatch(typeof(PhotonDisc), nameof(PhotonDisc.ModifyBulletData))]
        public static class ModifyOutgoingDisc
        {
            /// <summary>
            /// Runs for each disc bullet; each call moves the stored element forward by one step.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ref BulletData data, PhotonDisc __instance)
            {
                var InstanceStats = ZygonUpgrade.GetStats(__instance);

                if (InstanceStats.buffTimer >= 0)
                {
                    if (InstanceStats.turboSaturation)
                    {
                        // The cycle covers three values, or four while frenzied with turboFrenzy
                        // also equipped.
                        int count = !InstanceStats.turboFrenzy ? 3 :
                            InstanceStats.saturationType == SaturationType.Frenzied ? 4 : 3;

                        // Steps through integer effect values 1..count: with count 3, 1 goes to 2,
                        // then 3, then back to 1. The stored value starts at Fire and returns to
                        // Fire when the buff ends.
                        InstanceStats.zygonDiscEffect = (EffectType)(((int)InstanceStats.zygonDiscEffect % count) + 1);

                        data.damageEffect = InstanceStats.zygonDiscEffect;
                    }
                    else if (InstanceStats.turboFrenzy && InstanceStats.saturationType == SaturationType.Frenzied)
                    {
                        // Random.Range with ints excludes the upper bound, so this yields 0..3 and
                        // swaps in Unique on about one bullet in four.
                        if (UnityEngine.Random.Range(0, 4) == 0)
                        {
                            data.damageEffect = EffectType.Unique;
                        }
                    }
                }
            }
        }
        #endregion



        /// <summary>
        /// Logs when a running timer has no duration; in that case buffTimer &gt;= -1 is true, so
        /// the buff ends on that frame.
        /// </summary>
        public static bool IsExpired(PluginUpgradeStats stats)
        {
            if (stats.buffDuration == -1)
            {
                Logger.LogError("Expired check ran while buff duration was not set. " +
                "\nbuffTimer should never be set without buffDuration");
            }
            return stats.buffTimer >= stats.buffDuration;
        }
    }

    /// <summary>
    /// Registers Saturated Zygon on the disc gear; _registered is set only after success, so a
    /// failed or thrown attempt is tried again on the next callback.
    /// </summary>
    internal static class RegisterSaturatedZygon
    {
        private static readonly string upgradeName = "Saturated Zygon";

        private static readonly string upgradeDescription = "Apply 10 stacks of <color=#ff6f2a>fire</color>," +
            " <color=#6be6ff>shock</color> and <color=#a8ff2e>acid</color> " +
            "from a single non-disc weapon within 10 seconds to trigger <color=#ccffcc>saturation</color>, increasing <color=#c1ae8a>unattuned</color> damage. " +
            "Killing with element damage adds reduced stacks." +
            "\n\nWhile Zygon Frenzy is equipped, elements no longer stack Saturated Zygon while <color=#ccffcc>saturation</color> or <color=#DC3132>frenzy</color> is active. " +
            "Buffs also remain active during <color=#DC3132>frenzy</color>.";
        private static bool _registered;

        internal static void RegisterUpgrade()
        {
            if (_registered)
                return;
            int id = ZygonPlugin.upgradeID + 1;

            try
            {
                if (!UpgradeHelper.TryCreateGunUpgrade(
                        modID: ZygonPlugin.PLUGIN_GUID,
                        gearApiName: ZygonPlugin.gearApiName,
                        upgradeID: id,
                        name: upgradeName,
                        description: upgradeDescription,
                        rarity: Rarity.Medical,
                        properties: new UpgradeProperty[]
                        {
                        new UpgradeProperty_SaturatedZygon()
                        },
                        pattern: CreatePattern(),
                        flags: Upgrade.UpgradeFlags.DisableDescriptionIcons | Upgrade.UpgradeFlags.Common,
                        icon: ZygonPlugin.SaturatedIcon,
                        ZygonPlugin.Logger,
                        out _
                    ))
                {
                    // TryCreateGunUpgrade reported failure; leaving _registered false allows a
                    // later retry.
                    return;
                }
                _registered = true;
                ZygonPlugin.Logger.LogInfo($"Registered {upgradeName} on gear {ZygonPlugin.gearApiName} " +
                    $"(id={id}).");
            }
            catch (Exception ex)
            {
                ZygonPlugin.Logger.LogError($"Upgrade Registration failed: {ex}");
            }
        }

        // Funny pattern but it looks pretty :]
        public static HexMap CreatePattern()
        {
            // The cells used below have a first index of 0–1 and a second index of 0–3; five cells
            // are enabled, and the last of them has no connections.
            HexMap map = new(2, 4);

            map[1, 0].enabled = true;
            map[1, 0].connections = HexMap.Direction.Down; // disc slot shape

            map[1, 1].enabled = true;
            map[1, 1].connections = HexMap.Direction.Down | HexMap.Direction.DownLeft; // disc slot shape

            map[1, 2].enabled = true;
            map[1, 2].connections = HexMap.Direction.DownLeft; // disc slot shape

            // Disc connection
            map[0, 3].enabled = true;
            map[0, 3].connections = HexMap.Direction.Up; // disc slot shape

            map[0, 2].enabled = true;
            return map;
        }
    }

    /// <summary>
    /// Registers Zygon Frenzy on the same gear with the same retry rule; it differs only in ID,
    /// text, property, pattern and icon.
    /// </summary>
    internal static class RegisterZygonFrenzy
    {
        private static readonly string upgradeName = "Zygon Frenzy";
        private static readonly string upgradeDescription = "Apply 10 stacks of <color=#ff6f2a>fire</color>, <color=#6be6ff>shock</color> " +
            "and <color=#a8ff2e>acid</color> with discs within 10 seconds to trigger <color=#DC3132>frenzy</color>, increasing <color=#c1ae8a>unattuned</color> damage. " +
            "<color=#DC3132>Frenzy</color> cannot retrigger while a Zygon buff is active unless <link=wane><color=#9370db>waning</color></link>." +
            "\n\nWhile Saturated Zygon is equipped, discs no longer stack Zygon Frenzy outside of <color=#9370db>waning</color> and it now gains stacks from kills with element damage.";
        private static bool _registered;

        internal static void RegisterUpgrade()
        {
            if (_registered)
                return;
            int id = ZygonPlugin.upgradeID + 2;

            try
            {
                if (!UpgradeHelper.TryCreateGunUpgrade(
                        modID: ZygonPlugin.PLUGIN_GUID,
                        gearApiName: ZygonPlugin.gearApiName,
                        upgradeID: id,
                        name: upgradeName,
                        description: upgradeDescription,
                        rarity: Rarity.Medical,
                        properties: new UpgradeProperty[]
                        {
                        new UpgradeProperty_ZygonFrenzy()
                        },
                        pattern: CreatePattern(),
                        flags: Upgrade.UpgradeFlags.DisableDescriptionIcons | Upgrade.UpgradeFlags.Common,
                        icon: ZygonPlugin.FrenzyIcon,
                        ZygonPlugin.Logger,
                        out _
                    ))
                {
                    return;
                }
                _registered = true;
                ZygonPlugin.Logger.LogInfo($"Registered {upgradeName} on gear {ZygonPlugin.gearApiName} " +
                    $"(id={id}).");
            }
            catch (Exception ex)
            {
                ZygonPlugin.Logger.LogError($"Upgrade Registration failed: {ex}");
            }
        }

        public static HexMap CreatePattern()
        {
            // Five of the nine cells are enabled; only the last one, at [2, 2], has no
            // connections.
            HexMap map = new(3, 3);

            map[0, 2].enabled = true;
            map[0, 2].connections = HexMap.Direction.Up; // disc slot shape

            map[0, 1].enabled = true;
            map[0, 1].connections = HexMap.Direction.UpRight; // disc slot shape

            map[1, 0].enabled = true;
            map[1, 0].connections = HexMap.Direction.DownRight; // disc slot shape

            map[2, 1].enabled = true;
            map[2, 1].connections = HexMap.Direction.Down; // disc slot shape

            map[2, 2].enabled = true;

            return map;
        }
    }

    /// <summary>
    /// Keeps one stats object per disc without holding the disc alive; ConditionalWeakTable drops
    /// an entry once its disc is garbage collected.
    /// </summary>
    public static class ZygonUpgrade
    {
        private static readonly ConditionalWeakTable<PhotonDisc, PluginUpgradeStats> upgradeStats = new();

        /// <summary>
        /// GetOrCreateValue builds a default PluginUpgradeStats on the first request for a disc, so
        /// this never returns null.
        /// </summary>
        public static PluginUpgradeStats GetStats(PhotonDisc disc) => upgradeStats.GetOrCreateValue(disc);

        public static void ResetPluginStats(PhotonDisc disc)
        {
            // After removal, the next GetStats call for this disc returns a fresh default object.
            upgradeStats.Remove(disc);
        }
    }

    /// <summary>
    /// Mutable per-disc state shared by the hooks, patches and progress tracking; a duration above
    /// zero marks that upgrade as equipped.
    /// </summary>
    public class PluginUpgradeStats
    {
        public float killReduction = 0;

        // Global configs
        public float saturationDuration = 0, frenzyDuration = 0, waningDuration = 0;
        public float saturationBoost = 0, frenzyBoost = 0, frenzySpeed = 0;
        /// <summary>
        /// Window in seconds, counted from an element's first stack, within which all three
        /// elements must be filled.
        /// </summary>
        public float maxStackTimer = 10;
        /// <summary>
        /// -1 means idle for both; buffTimer at 0 or above means a buff state is running, and it is
        /// compared to buffDuration.
        /// </summary>
        public float buffDuration = -1, buffTimer = -1;

        // Disc upgrades
        public bool turboSaturation = false;
        public bool turboFrenzy = false;

        /// <summary>
        /// Last element given to a disc bullet; the cycle advances from this value.
        /// </summary>
        public EffectType zygonDiscEffect = EffectType.Fire;
        public SaturationType saturationType = SaturationType.None;
        /// <summary>
        /// State before the current one; it keeps the saturation flash from replaying when the
        /// state was already Full.
        /// </summary>
        public SaturationType prevType = SaturationType.None;

        public const float vignetteDuration = 0.3f;

        // The callbacks this disc hooked onto its player, kept per disc so each disc removes its own.
        public MutableDamageCallback damageCallback;
        public KillCallback killCallback;
        public RefAction<float> speedDelegate;

        /// <summary>
        /// Outer key is the damage source, inner key the element; it is cleared whenever a full set
        /// is found.
        /// </summary>
        public readonly Dictionary<IDamageSource, Dictionary<EffectType, EffectProgress>> GunZygonProgress = new();

        /// <summary>
        /// Time is when the entry was created or last reset, and Progress counts bars, with 1.0
        /// equal to 10 stacks.
        /// </summary>
        public struct EffectProgress
        {
            public float Time;
            public float Progress;
        }


        // For debugging
        public override string ToString()
        {
            // Progress uses the P1 percent format, so a value of 1.0 prints as 100.0 with a
            // percent sign; the "FullSaturationTimer" label shows maxStackTimer.
            return "PluginUpgradeStats {\n"
                + $"  SaturationType: {saturationType},\n"
                + $"  FullSaturationTimer: {maxStackTimer:F2},\n"
                + $"  BuffDuration: {buffDuration:F2},\n"
                + $"  SaturationDuration: {saturationDuration:F2},\n"
                + $"  FrenzyDuration: {frenzyDuration:F2},\n"
                + $"  WaningDuration: {waningDuration:F2},\n"
                + $"  SaturationBoost: {saturationBoost:F2},\n"
                + $"  FrenzyBoost: {frenzyBoost:F2},\n"
                + $"  BuffTimer: {buffTimer:F2},\n"
                + $"  ZygonDiscEffect: {zygonDiscEffect},\n"
                + $"  GunZygonProgress: {{ {string.Join(", ", GunZygonProgress.Select(source => $"[{source.Key}: {string.Join(", ", source.Value.Select(effect => $"{effect.Key} (Time={effect.Value.Time:F2}, Progress={effect.Value.Progress:P1})"))}]"))} }}\n"
                + "}";
        }
    }

    // Temporary solution to support adding certain keywords that don't exist in vanilla
    internal static partial class UpgradeHelper
    {
        /// <summary>
        /// Registers a keyword in two tables: a description text group under the key, and a
        /// Keywords entry pointing to that text through descriptionID.
        /// </summary>
        internal static void RegisterKeyword(string key, string description)
        {
            // 1. Add TextBlockGroup for description
            var keywordGroup = new TextBlocks.TextBlockGroup(-1)
            {
                blocks = new TextBlocks.TextBlock[]
                {
            new TextBlocks.TextBlock("", key),           // Header block
            new TextBlocks.TextBlock(description, key)   // Paragraph block
                }
            };
            // Indexer assignment replaces any existing entry, so registering the same key again is
            // harmless.
            TextBlocks.strings[key] = keywordGroup;

            // 2. Inject Keywords.Keyword
            var keywordsField = typeof(Keywords).GetField("keywords", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The keywords table is a private static field, so it is read through reflection with
            // a null instance.
            var keywords = (Dictionary<string, Keywords.Keyword>)keywordsField.GetValue(null);

            // The new entry links the key to the text group stored above, by using the same key as
            // its descriptionID.
            keywords[key] = new Keywords.Keyword
            {
                keys = new[] { key },
                color = Color.white,
                colorHex = "#FFFFFF",
                descriptionID = key
            };
        }

        /// <summary>
        /// Yields one frame at a time until the Wwise sound engine is initialized, then resolves
        /// the event name to its numeric ID and hands it to the callback.
        /// </summary>
        internal static IEnumerator LoadSoundAfterWwise(string stringID, Action<uint> onLoaded)
        {
            while (!AkUnitySoundEngine.IsInitialized()) yield return null;
            uint soundID = AkUnitySoundEngine.GetIDFromString(stringID);
            ZygonPlugin.Logger.LogInfo($"Sound Loaded: {soundID}");
            onLoaded?.Invoke(soundID);
        }


        // Accepts any instance of BaseUnityPlugin
        internal static Sprite LoadExternalIcon(string iconName, BaseUnityPlugin pluginInstance)
        {
            // Icons are looked up in the same folder as the plugin's DLL.
            string dllPath = pluginInstance.Info.Location;
            string dllDir = Path.GetDirectoryName(dllPath);
            string fullPath = Path.Combine(dllDir, iconName);

            if (!File.Exists(fullPath))
            {
                // A missing file returns null without logging, while a failed load below is
                // logged.
                return null;
            }

            try
            {
                byte[] imageData = File.ReadAllBytes(fullPath);
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // image's own dimensions.
                var tex = new Texture2D(2, 2);
                tex.LoadImage(imageData);

                // The sprite covers the whole texture, with its pivot at the center.
                return Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f)
                );
            }
            catch (Exception ex)
            {
                ZygonPlugin.Logger.LogError($"Icon Load Failed: {ex.Message}");
                return null;
            }
        }
    }

}
