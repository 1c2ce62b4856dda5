namespace BuriedTreasures.Digging
{
    /// <summary>What struck the ground.</summary>
    public enum DigSource
    {
        Shovel,
        Shot,
        Swing,
        Punch,
    }
}
