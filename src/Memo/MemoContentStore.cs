/*
 * Keeps one MemoContent per object id in a static dictionary and counts every real change in
 * Revision. Readers such as MemoDisplay can then compare one number each frame instead of
 * re-reading entries. Snapshot copies the pairs into a new array that a caller can keep iterating
 * while the store changes.
 */
using System.Collections.Generic;
namespace BuriedTreasures.Memo
{
    /// <summary>
    /// What every Memo is for.
    /// </summary>
    internal static class MemoContentStore
    {
        private static readonly Dictionary<int, MemoContent> ByObject = new Dictionary<int, MemoContent>();

        public static int Revision { get; private set; }

        public static MemoContent Get(int objectId)
        {
            return ByObject.TryGetValue(objectId, out MemoContent content) ? content : null;
        }

        /// <summary>Sets, or clears when passed null. A no-op when unchanged.</summary>
        public static void Set(int objectId, MemoContent content)
        {
            ByObject.TryGetValue(objectId, out MemoContent old);

            // Compares by reference: setting the same instance, or null for an absent id, leaves
            // Revision alone.
            if (ReferenceEquals(old, content))
            {
                return;
            }

            if (content == null)
            {
                ByObject.Remove(objectId);
            }
            else
            {
                ByObject[objectId] = content;
            }

            Revision++;
        }

        public static KeyValuePair<int, MemoContent>[] Snapshot()
        {
            KeyValuePair<int, MemoContent>[] copy = new KeyValuePair<int, MemoContent>[ByObject.Count];
            int i = 0;
            foreach (KeyValuePair<int, MemoContent> pair in ByObject)
            {
                copy[i++] = pair;
            }

            return copy;
        }

        public static void Clear()
        {
            // An already empty store does not count as a change.
            if (ByObject.Count == 0)
            {
                return;
            }

            ByObject.Clear();
            Revision++;
        }
    }
}
