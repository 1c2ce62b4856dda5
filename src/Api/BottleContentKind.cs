namespace BuriedTreasures.Api
{
    /// <summary>
    /// What a bottle (or a loot roll) holds; <see cref="None"/> is the empty value.
    /// </summary>
    public enum BottleContentKind
    {
        None,
        Item,
        Note,
        TreasureMap,
        IslandCoordinates,
        Bait,
        MiniBoss,
        Money,
        DripFish,
        Explosion,
        AirRaidFlare,
    }
}
