// Stand-in for the game: the types and members the plugin calls, and the host's part that the
// example plays (gear list, register upgrades, equip, hit, damage, kill, throw, move). What the
// player would see is written as a console line.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ModFlags { IsClientSide }

[AttributeUsage(AttributeTargets.Class)]
public class MycoMod : Attribute
{
    public MycoMod(string dependencies, ModFlags flags) { }
}

public enum EffectType { None = 0, Fire, Shock, Acid, Unique, Heal }

public enum Rarity { Medical }

public interface IDamageSource { }

// Host: a weapon other than the disc.
public class Gun : IDamageSource { }

public delegate void MutableDamageCallback(ref DamageCallbackData data);
public delegate void KillCallback(in KillCallbackData data);
public delegate void RefAction<T>(ref T value);

public struct DamageData
{
    public float damage;
    public EffectType effect;
    public float effectAmount;
}

public struct DamageCallbackData
{
    public DamageData damageData;
}

public struct KillCallbackData
{
    public DamageData damageData;
    public IDamageSource source;
}

public struct BulletData
{
    public EffectType damageEffect;
}

public static class PlayerData
{
    // The game's gear list: each gear with its API name and the upgrades it offers.
    public static readonly List<Gear> gear = new();
    private static readonly List<Action> registerUpgradesCallbacks = new();

    public static void AddRegisterUpgradesCallback(Action callback) => registerUpgradesCallbacks.Add(callback);

    // Host: the game registers its upgrades, and the mods' with them.
    public static void RegisterUpgrades() => registerUpgradesCallbacks.ForEach(callback => callback());
}

public class Gear
{
    public string apiName;
    public readonly List<Upgrade> upgrades = new();
}

public abstract class UpgradeProperty
{
    // The game applies an equipped upgrade's properties to its gear.
    public abstract void Apply(Gear gear);
}

public class Upgrade
{
    [Flags]
    public enum UpgradeFlags { DisableDescriptionIcons = 1, Common = 2 }

    public string modID;
    public int id;
    public string name, description;
    public Rarity rarity;
    public UpgradeProperty[] properties;
    public HexMap pattern;
    public UpgradeFlags flags;
    public Sprite icon;
}

public class HexMap
{
    [Flags]
    public enum Direction { Up = 1, UpRight = 2, DownRight = 4, Down = 8, DownLeft = 16 }

    public class Cell
    {
        public bool enabled;
        public Direction connections;
    }

    private readonly Cell[,] cells;

    public HexMap(int width, int height)
    {
        cells = new Cell[width, height];
    }

    public int width => cells.GetLength(0);
    public int height => cells.GetLength(1);
    public Cell this[int x, int y] => cells[x, y] ??= new Cell();
}

public static class Keywords
{
    public class Keyword
    {
        public string[] keys;
        public Color color;
        public string colorHex;
        public string descriptionID;
    }

    private static readonly Dictionary<string, Keyword> keywords = new();

    // The game reads its keyword table afresh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadKeywords() => keywords.Clear();

    // Host: how a <link=key> tag in a description finds its keyword.
    public static bool TryGetKeyword(string key, out Keyword keyword) => keywords.TryGetValue(key, out keyword);
}

public static class TextBlocks
{
    public static readonly Dictionary<string, TextBlockGroup> strings = new();

    public class TextBlockGroup
    {
        public TextBlockGroup(int id) { }

        public TextBlock[] blocks;
    }

    public class TextBlock
    {
        public TextBlock(string text, string key)
        {
            this.text = text;
        }

        public string text;
    }
}

public class StatusEffect
{
    private float stacks;

    public StatusEffect(EffectType type)
    {
        Type = type;
    }

    public EffectType Type { get; }

    // Ten stacks fill a target's saturation.
    public float Saturation => stacks / 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Add(float amount, IDamageSource damageSource) => stacks = Math.Min(stacks + amount, 10f);
}

public class GrenadeData
{
    public EffectType attunedElement;
}

public class PhotonDisc : Gear, IDamageSource
{
    public Pigeon.Movement.Player Player;
    public GrenadeData GrenadeData = new();
    // Host: the upgrades the player has put on this disc.
    public readonly List<Upgrade> equipped = new();

    // The game applies the properties of every equipped upgrade.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpgradesEnabled()
    {
        foreach (var upgrade in equipped)
        {
            foreach (var property in upgrade.properties) property.Apply(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpgradesDisabled() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    // A thrown disc carries its attuned element.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBulletData(ref BulletData data) => data.damageEffect = GrenadeData.attunedElement;
}

public static class GameManager
{
    public static void PlaySound(uint id, Vector3 position) => Console.WriteLine($"[sound] {id} at {position}");
}

namespace Pigeon.Movement
{
    public class Player
    {
        public static Player LocalPlayer;
        public Gear ThrowableGear;
        public Vector3 InterpolatedPosition;
        // The game calls these before outgoing damage, on a kill and when it sets the movement speed.
        public MutableDamageCallback OnBeforeDamage;
        public KillCallback OnKillTarget;
        public RefAction<float> OnSetMovementSpeed;

        public void UpdateStackDisplay(Type type, string key, Sprite icon, Color colour, int count, bool timed, float duration = 0f) =>
            Console.WriteLine($"[stack display] {key} x{count} {colour} timed={timed} duration={duration:F2}");

        public void ShowScreenEffect(EffectType effect) => Console.WriteLine($"[screen effect] {effect}");
    }
}
