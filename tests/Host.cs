using System;
using System.IO;
using System.Linq;
using Pigeon.Movement;
using SaturatedZygon;
using UnityEngine;
using Xunit;

// The tests share static state (time, the local player, the plugin's callbacks).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaturatedZygon.Tests
{
    // Plays the host once for the whole run, as the loader and the game start the plugin.
    internal static class Host
    {
        internal static ZygonPlugin Plugin;
        internal static readonly string LoadLog, SoundLog;
        internal static readonly uint SoundBeforeInit;
        internal const int Saturated = 19998501, Frenzy = 19998502;
        internal static readonly Gear DiscGear = new() { apiName = "photondisc" };
        internal static readonly string RegisterWithoutGearLog;

        static Host()
        {
            LoadLog = Capture(() => Plugin = new GameObject().AddComponent<ZygonPlugin>());
            MonoBehaviour.RunFrame(0.5f);
            SoundBeforeInit = ZygonPlugin.Ice_Shard_Sound;
            AkUnitySoundEngine.Init();
            SoundLog = Capture(() => MonoBehaviour.RunFrame(0.5f));
            // Upgrades are registered once before the disc is in the gear list, then twice after.
            RegisterWithoutGearLog = Capture(PlayerData.RegisterUpgrades);
            PlayerData.gear.Add(DiscGear);
            PlayerData.RegisterUpgrades();
            PlayerData.RegisterUpgrades();
        }

        // A fresh local player holding a fresh disc attuned to shock, these upgrades equipped and enabled.
        internal static PhotonDisc Equip(params int[] upgradeIds)
        {
            var player = new Player();
            var disc = new PhotonDisc { Player = player };
            disc.GrenadeData.attunedElement = EffectType.Shock;
            player.ThrowableGear = disc;
            Player.LocalPlayer = player;
            disc.equipped.AddRange(DiscGear.upgrades.Where(upgrade => upgradeIds.Contains(upgrade.id)));
            disc.OnUpgradesEnabled();
            return disc;
        }

        // 10 damage of this element dealt by the disc's player.
        internal static float Damage(PhotonDisc disc, EffectType effect)
        {
            var data = new DamageCallbackData();
            data.damageData.damage = 10f;
            data.damageData.effect = effect;
            disc.Player.OnBeforeDamage?.Invoke(ref data);
            return data.damageData.damage;
        }

        // One frame of 0.5 s in which the disc updates, or as many as fill these seconds.
        internal static void Frame(PhotonDisc disc)
        {
            MonoBehaviour.RunFrame(0.5f);
            disc.Update();
        }

        internal static void Frames(PhotonDisc disc, float seconds)
        {
            for (float time = 0f; time < seconds; time += 0.5f) Frame(disc);
        }

        // Ten stacks of fire, shock and acid from this source, each on a fresh target.
        internal static void Saturate(IDamageSource source)
        {
            foreach (var element in new[] { EffectType.Fire, EffectType.Shock, EffectType.Acid })
            {
                new StatusEffect(element).Add(10f, source);
            }
        }

        // The element a disc thrown now carries.
        internal static EffectType Throw(PhotonDisc disc)
        {
            var data = new BulletData();
            disc.ModifyBulletData(ref data);
            return data.damageEffect;
        }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
