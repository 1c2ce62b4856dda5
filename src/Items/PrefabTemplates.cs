/*
 * Lazily creates a single inactive GameObject that survives scene loads, and hands out its
 * transform as a parent for template objects.
 */
using UnityEngine;

namespace BuriedTreasures.Items;

internal static class PrefabTemplates
{
    private static Transform? _holder;

    public static Transform Holder
    {
        get
        {
            // Unity's null check is also true for a destroyed object, so the holder is rebuilt if
            // it was destroyed.
            if (_holder == null)
            {
                var go = new GameObject("BuriedTreasures.PrefabTemplates");
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
                _holder = go.transform;
            }

            return _holder;
        }
    }
}
