using System;
using BuriedTreasures.Bottle;
using BuriedTreasures.Items;
using FishNet;
using UnityEngine;

namespace BuriedTreasures.Api
{
    /// <summary>
    /// What a bottle spawned through
    /// <see cref="BottleApi.SpawnBottle(UnityEngine.Vector3,BuriedTreasures.Api.BottleContent)"/>
    /// holds. Create it with the factory methods below.
    /// </summary>
    public readonly struct BottleContent
    {
        /// <summary>
        /// 255 is the same value BuriedItem.IsLootRoll checks for.
        /// </summary>
        private const byte NoGameItem = 255;

        /// <summary>
        /// The optional arguments default to zero, Dollars and false, so factories for other kinds
        /// leave those fields at harmless values.
        /// </summary>
        private BottleContent(
            BottleContentKind kind, byte gameItemId, string text, byte islandNumber, string islandName,
            int moneyAmount = 0, Currency moneyCurrency = Currency.Dollars, bool tiny = false)
        {
            Kind = kind;
            GameItemId = gameItemId;
            Text = text;
            IslandNumber = islandNumber;
            IslandName = islandName;
            MoneyAmount = moneyAmount;
            MoneyCurrency = moneyCurrency;
            Tiny = tiny;
        }

        public BottleContentKind Kind { get; }

        /// <summary>
        /// The game item id a <see cref="BottleContentKind.Item"/> holds. Ignored for every other
        /// kind.
        /// </summary>
        public byte GameItemId { get; }

        /// <summary>
        /// The message a <see cref="BottleContentKind.Note"/> carries; null lets the mod roll a
        /// line instead. Ignored for every other kind.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// The 1-based island number a <see cref="BottleContentKind.IslandCoordinates"/> points
        /// at. Ignored for every other kind.
        /// </summary>
        public byte IslandNumber { get; }

        /// <summary>
        /// The name of that island. Ignored for every other kind.
        /// </summary>
        public string IslandName { get; }

        /// <summary>
        /// The cash a <see cref="BottleContentKind.Money"/> pays in <see cref="MoneyCurrency"/>;
        /// 0 lets the mod scale the amount instead. Ignored for every other kind.
        /// </summary>
        public int MoneyAmount { get; }

        public Currency MoneyCurrency { get; }

        /// <summary>
        /// True for a tiny <see cref="BottleContentKind.DripFish"/>, false for any.
        /// Ignored for every other kind.
        /// </summary>
        public bool Tiny { get; }

        /// <summary>A specific game item, by its id.</summary>
        public static BottleContent Item(byte gameItemId) =>
            new BottleContent(BottleContentKind.Item, gameItemId, null, 0, null);

        /// <summary>
        /// A note: <paramref name="text"/> when given, else a rolled line.
        /// </summary>
        public static BottleContent Note(string text = null) =>
            new BottleContent(BottleContentKind.Note, NoGameItem,
                string.IsNullOrEmpty(text) ? null : text, 0, null);

        /// <summary>A treasure map.</summary>
        public static BottleContent TreasureMap() =>
            new BottleContent(BottleContentKind.TreasureMap, NoGameItem, null, 0, null);

        /// <summary>
        /// Coordinates of an island, numbered from 1.
        /// </summary>
        public static BottleContent IslandCoordinates(byte islandNumber, string islandName)
        {
            // 0 is the only byte value below 1. It is rejected, so a stored island number is
            // always 1 to 255.
            if (islandNumber < 1)
                throw new ArgumentOutOfRangeException(nameof(islandNumber),
                    "Islands are counted from 1.");
            return new BottleContent(BottleContentKind.IslandCoordinates, NoGameItem,
                null, islandNumber, islandName);
        }

        /// <summary>Random bait.</summary>
        public static BottleContent RandomBait() =>
            new BottleContent(BottleContentKind.Bait, NoGameItem, null, 0, null);

        /// <summary>A mini boss.</summary>
        public static BottleContent MiniBoss() =>
            new BottleContent(BottleContentKind.MiniBoss, NoGameItem, null, 0, null);

        /// <summary>
        /// Dollars, with the amount scaled by the mod.
        /// </summary>
        public static BottleContent Dollars() =>
            new BottleContent(BottleContentKind.Money, NoGameItem, null, 0, null);

        /// <summary>
        /// A given amount must be at least 1. 0 is reserved for "scaled by the mod" in the
        /// parameterless overload.
        /// </summary>
        public static BottleContent Dollars(int dollars) => Paid(dollars, Currency.Dollars);

        /// <summary>
        /// Euros, with the amount scaled by the mod.
        /// </summary>
        public static BottleContent Euros() =>
            new BottleContent(BottleContentKind.Money, NoGameItem, null, 0,
                null, 0, Currency.Euro);

        public static BottleContent Euros(int euros) => Paid(euros, Currency.Euro);

        /// <summary>
        /// A <c>DripFish</c>; <paramref name="tiny"/> picks a tiny one.
        /// </summary>
        public static BottleContent DripFish(bool tiny = false) =>
            new BottleContent(BottleContentKind.DripFish, NoGameItem, null, 0, null,
                0, Currency.Dollars, tiny);

        /// <summary>An explosion.</summary>
        public static BottleContent Explosion() =>
            new BottleContent(BottleContentKind.Explosion, NoGameItem, null, 0, null);

        /// <summary>An air raid flare.</summary>
        public static BottleContent AirRaidFlare() =>
            new BottleContent(BottleContentKind.AirRaidFlare, NoGameItem, null, 0, null);

        private static BottleContent Paid(int amount, Currency currency)
        {
            // Because this throws below 1, a stored MoneyAmount is either 0 (scaled) or positive.
            if (amount < 1)
                throw new ArgumentOutOfRangeException(nameof(amount), "Pay at least 1.");
            return new BottleContent(BottleContentKind.Money, NoGameItem, null, 0,
                null, amount, currency);
        }

        /// <summary>False only for <see cref="None"/>.</summary>
        internal bool HasValue => Kind != BottleContentKind.None;

        public override string ToString()
        {
            // Each kind's text shows only the fields that kind uses. Other kinds print just the
            // enum name.
            if (Kind == BottleContentKind.Item) return $"Item {GameItemId}";
            if (Kind == BottleContentKind.IslandCoordinates) return $"IslandCoordinates to island {IslandNumber} ('{IslandName}')";
            if (Kind == BottleContentKind.Money)
                return (MoneyCurrency == Currency.Euro ? "Euros" : "Dollars")
                       + (MoneyAmount > 0 ? $" {MoneyAmount}" : " (scaled to islands)");
            if (Kind == BottleContentKind.DripFish) return Tiny ? "TinyDripFish" : "AnyDripFish";
            return Kind.ToString();
        }

        /// <summary>
        /// None is internal, so outside callers can only build contents through the factories.
        /// </summary>
        internal static readonly BottleContent None =
            new BottleContent(BottleContentKind.None, NoGameItem, null, 0, null);
    }

    public static class BottleApi
    {
        /// <summary>
        /// True once the bottle item prefab is registered.
        /// </summary>
        public static bool IsReady => CustomItemRegistry.Bottle.Prefab != null;

        /// <summary>
        /// Drops a message in a bottle at the given world position, host-only, with contents
        /// rolled from the loot table like every bottle the mod ships.
        /// </summary>
        public static Item SpawnBottle(Vector3 worldPosition) => SpawnAt(worldPosition);

        /// <summary>
        /// Same as <see cref="SpawnBottle(UnityEngine.Vector3)"/>, with the given contents.
        /// Throws if <paramref name="contents"/> is the empty value.
        /// </summary>
        public static Item SpawnBottle(Vector3 worldPosition, BottleContent contents)
        {
            // This check runs before anything spawns, so bad input never leaves a bottle in the
            // world.
            if (!contents.HasValue)
                throw new ArgumentException(
                    $"Empty bottle contents. Create them with {nameof(BottleContent)}.Item/Note/TreasureMap, " +
                    $"or call {nameof(SpawnBottle)}({nameof(worldPosition)}) to roll the loot table.",
                    nameof(contents));

            // Contents are keyed by the spawned ObjectId after the spawn. A null spawn records
            // nothing.
            var spawned = SpawnAt(worldPosition);
            if (spawned != null)
                BottleLoot.Set(spawned.ObjectId, contents);
            return spawned;
        }

        private static Item SpawnAt(Vector3 worldPosition)
        {
            // The host check comes first, so a client gets this warning even before the item is
            // registered.
            if (!InstanceFinder.IsServerStarted)
            {
                Plugin.Log.LogWarning("[Api] SpawnBottle must be called on the host.");
                return null;
            }

            if (!IsReady)
            {
                Plugin.Log.LogWarning("[Api] SpawnBottle refused: the bottle item isn't registered yet.");
                return null;
            }

            // The configured spawn height is passed along with the position.
            return LooseItemSpawner.Spawn(
                CustomItemRegistry.Bottle.Prefab, worldPosition, Quaternion.identity,
                Settings.Api.SpawnHeight.Value, "Api");
        }
    }
}
