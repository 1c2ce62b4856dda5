using UnityEngine;

namespace BuriedTreasures.Memo.TreasureMap;

/// <summary>
/// World x/z onto a Memo sheet's ink area, seen from the holder: world +x to their right, world +z up.
/// </summary>
internal sealed class MapProjection
{
    private readonly Rect _area;
    private readonly float _rightSign;
    private readonly float _scale;

    public MapProjection(MemoSheet sheet, Rect world)
    {
        _area = sheet.InkArea;
        _rightSign = sheet.RightSign;
        UpSign = sheet.UpSign;
        // One scale for both axes, the smaller, so all of world fits and the short side is widened.
        _scale = Mathf.Min(_area.width / world.width, _area.height / world.height);
        float width = _area.width / _scale, height = _area.height / _scale;
        WorldWindow = new Rect(world.center.x - width * 0.5f, world.center.y - height * 0.5f, width, height);
    }

    /// <summary>The world rectangle the whole ink area shows: the given one, widened to the ink area's proportions.</summary>
    public Rect WorldWindow { get; }

    /// <summary>The sheet's <see cref="MemoSheet.UpSign"/>.</summary>
    public float UpSign { get; }

    /// <summary>A world point on the sheet, kept at least <paramref name="inset"/> inside the ink area.</summary>
    public Vector2 ToSheet(float x, float z, float inset)
    {
        float right = (x - WorldWindow.xMin) * _scale;
        float up = (z - WorldWindow.yMin) * _scale;
        float sheetX = _rightSign > 0f ? _area.xMin + right : _area.xMax - right;
        float sheetY = UpSign > 0f ? _area.yMin + up : _area.yMax - up;
        return new Vector2(Mathf.Clamp(sheetX, _area.xMin + inset, _area.xMax - inset),
                           Mathf.Clamp(sheetY, _area.yMin + inset, _area.yMax - inset));
    }
}
