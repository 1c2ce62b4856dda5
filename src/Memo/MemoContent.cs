namespace BuriedTreasures.Memo
{
    /// <summary>
    /// What a Memo's surface is for.
    /// </summary>
    internal enum MemoMode
    {
        Blank,
        Map,
        Text,
        Coordinates,
    }

    /// <summary>Everything needed to draw one Memo.</summary>
    internal abstract class MemoContent
    {
        /// <summary>
        /// Derived from Mode, so subclasses only need to say which mode they are.
        /// </summary>
        public bool IsTreasureMap => Mode == MemoMode.Map;
        public abstract MemoMode Mode { get; }

        protected MemoContent()
        {
        }
    }
}
