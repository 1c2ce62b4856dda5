/*
 * Wraps a fixed value read through Value. As a readonly struct, it cannot change after
 * construction.
 */
using BepInEx.Configuration;

namespace BuriedTreasures;

internal readonly struct DevSetting<T>
{
    private readonly T _fixedValue;

    public DevSetting(T fixedValue)
    {
        _fixedValue = fixedValue;
    }

    public T Value => _fixedValue;
}
