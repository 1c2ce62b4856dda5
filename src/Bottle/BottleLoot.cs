using System.Collections.Generic;
using BuriedTreasures.Api;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// What's in each broken bottle, if that was decided elsewhere. Host only, keyed by the
    /// bottle's network object id.
    ///
    /// A bottle without one rolls Settings.Loot.Bottle on the spot.
    /// </summary>
    internal static class BottleLoot
    {
        /// <summary>
        /// An entry lives until the bottle breaks (Take), despawns (Forget) or everything is
        /// cleared.
        /// </summary>
        private static readonly Dictionary<int, BottleContent> Explicit = new Dictionary<int, BottleContent>();
        public static void Set(int objectId, BottleContent content)
        {
            Explicit[objectId] = content;
        }
        /// <summary>Takes (and forgets) what was set for this bottle, or null if ordinary rules apply.</summary>
        public static BottleContent Take(int objectId)
        {
            // A missing id leaves content null, which means the loot is rolled on the spot.
            Explicit.TryGetValue(objectId, out BottleContent content);
            Explicit.Remove(objectId);
            return content;
        }
        public static void Forget(int objectId)
        {
            Explicit.Remove(objectId);
        }
        public static void ClearAll()
        {
            Explicit.Clear();
        }
    }
}
