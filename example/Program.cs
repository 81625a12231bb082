// The host's part: the mod loader creates the plugin and Unity sends it Awake, then the game runs
// frames, loads its keywords, registers upgrades and plays, so that all the plugin does is seen.
using System;
using System.Linq;
using Pigeon.Movement;
using SaturatedZygon;
using UnityEngine;

new GameObject().AddComponent<ZygonPlugin>();
// The frame before Init runs while the sound engine has not started; the frame after Init is the
// one in which the plugin's sound ID can be loaded.
MonoBehaviour.RunFrame(0.5f);
AkUnitySoundEngine.Init();
MonoBehaviour.RunFrame(0.5f);

Keywords.LoadKeywords();
Keywords.TryGetKeyword("wane", out var wane);
Console.WriteLine($"keyword wane: {TextBlocks.strings[wane.descriptionID].blocks[1].text.Replace("\n\n", " ")}");

var player = new Player();
var disc = new PhotonDisc { apiName = "photondisc", Player = player };
// Shock becomes the disc's attuned element: unbuffed throws carry it, and attuned damage gets no
// saturation boost.
disc.GrenadeData.attunedElement = EffectType.Shock;
player.ThrowableGear = disc;
Player.LocalPlayer = player;
// The first registration runs before the disc is in PlayerData.gear, so it logs that no gear has
// the API name; the two repeats show that the upgrades are added only once, which leaves two.
PlayerData.RegisterUpgrades();
PlayerData.gear.Add(disc);
PlayerData.RegisterUpgrades();
PlayerData.RegisterUpgrades();
foreach (var upgrade in disc.upgrades)
{
    var cells = from x in Enumerable.Range(0, upgrade.pattern.width)
                from y in Enumerable.Range(0, upgrade.pattern.height)
                where upgrade.pattern[x, y].enabled
                select $"({x},{y}) {upgrade.pattern[x, y].connections}";
    Console.WriteLine($"upgrade {upgrade.id} {upgrade.name}: {upgrade.rarity}, {upgrade.flags}, icon {upgrade.icon.rect}, pattern {string.Join("; ", cells)}");
    Console.WriteLine($"  {upgrade.description.Replace("\n\n", " ")}");
}
Console.WriteLine($"upgrades on the disc after three registrations: {disc.upgrades.Count}");

disc.equipped.AddRange(disc.upgrades);
disc.OnUpgradesEnabled();
var stats = ZygonUpgrade.GetStats(disc);
PrintHooks("enabled");

// Each target takes at most 10 stacks, so the second Add counts only 3: fire and shock from this
// gun each reach 0.7 + 0.3 = 1.0, and acid starts at 0.6 before the kill adds 0.8 times one plus
// the kill reduction.
var gun = new Gun();
foreach (var element in new[] { EffectType.Fire, EffectType.Shock })
{
    var target = new StatusEffect(element);
    target.Add(7f, gun);
    target.Add(5f, gun);
}
new StatusEffect(EffectType.Acid).Add(6f, gun);
var kill = new KillCallbackData { source = gun };
kill.damageData.effect = EffectType.Acid;
kill.damageData.effectAmount = 8f;
player.OnKillTarget(in kill);
Console.WriteLine($"gun progress (7 + 5 stacks of fire and shock, 6 acid and a kill with 8 acid): {stats}");

// Each step runs frames until its phase is reached; feeding all three elements with the disc as
// source during Waning is what starts Frenzied.
RunUntil(SaturationType.Full);
Play();
RunUntil(SaturationType.Waning);
foreach (var element in new[] { EffectType.Fire, EffectType.Shock, EffectType.Acid }) new StatusEffect(element).Add(10f, disc);
RunUntil(SaturationType.Frenzied);
Play();
RunUntil(SaturationType.Waning);
RunUntil(SaturationType.None);
Console.WriteLine($"idle again, disc element back at {stats.zygonDiscEffect}");
Play();

disc.OnUpgradesDisabled();
PrintHooks("disabled");
Console.WriteLine($"stats after disabling: {ZygonUpgrade.GetStats(disc)}");

// There is no limit on passes, so the phase must be one the cycle reaches; each pass advances time
// by half a second and then ticks the disc's Update.
void RunUntil(SaturationType type)
{
    while (stats.saturationType != type)
    {
        MonoBehaviour.RunFrame(0.5f);
        disc.Update();
    }
    Console.WriteLine($"t={Time.time:F1}s: {type}, buff lasts {stats.buffDuration:F1}s");
}

void Play()
{
    var fire = new DamageCallbackData();
    fire.damageData.damage = 10f;
    fire.damageData.effect = EffectType.Fire;
    var shock = fire;
    shock.damageData.effect = EffectType.Shock;
    player.OnBeforeDamage?.Invoke(ref fire);
    player.OnBeforeDamage?.Invoke(ref shock);
    // The Select is lazy: the four ModifyBulletData calls run only when string.Join enumerates it
    // on the last line, after the speed hook.
    var throws = Enumerable.Range(0, 4).Select(_ =>
    {
        var bullet = new BulletData();
        disc.ModifyBulletData(ref bullet);
        return bullet.damageEffect;
    });
    float speed = 5f;
    player.OnSetMovementSpeed?.Invoke(ref speed);
    Console.WriteLine($"  10 fire damage -> {fire.damageData.damage}, 10 attuned shock damage -> {shock.damageData.damage}");
    Console.WriteLine($"  four thrown discs: {string.Join(", ", throws)}; movement speed 5 -> {speed}");
}

void PrintHooks(string when) => Console.WriteLine(
    $"{when}: damage hooked {player.OnBeforeDamage != null}, kill hooked {player.OnKillTarget != null}, speed hooked {player.OnSetMovementSpeed != null}");
