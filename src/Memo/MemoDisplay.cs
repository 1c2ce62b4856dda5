/*
 * Each frame, LateUpdate polls MemoContentStore through SyncContent, keyed by the item's ObjectId,
 * and turns the result into a mode with a cached map or text. It then redraws only what went
 * stale: the grid when the map bounds, cell size or island setting change, the marks on a grid
 * redraw, new content or a BuriedItemStore revision change, and the text on new content or a text
 * height change. In map mode the holder dot moves every frame. One lazily created InkMeshBuilder
 * builds all three meshes, which this component owns and destroys. Awake needs the four ink
 * children that MemoModel.Apply adds, or nothing draws.
 */
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using FishNet.Object;
using UnityEngine;
namespace BuriedTreasures.Memo
{
    /// <summary>
    /// Draws a Memo's ink: a treasure map's grid, marks and holder dot, or a
    /// message's text.
    /// </summary>
    internal sealed class MemoDisplay : MonoBehaviour
    {
        private Item _item;
        private MeshFilter _grid;
        private MeshFilter _marks;
        private Transform _playerDot;
        private MeshFilter _textInk;
        private Renderer _gridRenderer;
        private Renderer _marksRenderer;
        private Renderer _playerDotRenderer;
        private Renderer _textRenderer;
        private InkMeshBuilder _ink;
        private Mesh _gridMesh;
        private Mesh _marksMesh;
        private Mesh _textMesh;

        private MemoMode Mode { get; set; }

        private MemoTreasureMap Map { get; set; }

        private string _text = string.Empty;
        /// <summary>
        /// Revision starts at 0 and only grows, so -1 forces the store to be read on the first
        /// spawned frame.
        /// </summary>
        private int _appliedStoreRevision = -1;
        private int _spawnedObjectId = -1;

        // Nothing to look up until the item has been spawned and has an ObjectId.
        private void SyncContent()
        {
            if (!_item.IsSpawned)
            {
                return;
            }

            int objectId = _item.ObjectId;
            // A change to any Memo bumps the shared revision, so a skip needs both the id and the
            // revision to match.
            if (objectId == _spawnedObjectId && _appliedStoreRevision == MemoContentStore.Revision)
            {
                return;
            }

            _spawnedObjectId = objectId;
            _appliedStoreRevision = MemoContentStore.Revision;

            MemoContent content = MemoContentStore.Get(objectId);
            // When another Memo's change bumped the revision, this one's content reference is
            // unchanged and its dirty flags stay as they are.
            if (ReferenceEquals(content, _content))
            {
                return;
            }

            _content = content;
            // New content marks only its own mode's mesh stale. Content of any other type falls to
            // Blank, which needs no redraw because LateUpdate hides every renderer.
            if (content is MemoTreasureMap map)
            {
                Map = map;
                _text = string.Empty;
                Mode = MemoMode.Map;
                _marksDirty = true;
            }
            else if (content is MemoMessage message)
            {
                Map = null;
                _text = message.Text;
                Mode = MemoMode.Text;
                _textDirty = true;
            }
            else
            {
                Mode = MemoMode.Blank;
                Map = null;
                _text = string.Empty;
            }
        }

        private void Awake()
        {
            _item = GetComponent<Item>();
            _grid = FindInk(MemoModel.GridObjectName);
            _marks = FindInk(MemoModel.MarksObjectName);
            _textInk = FindInk(MemoModel.TextObjectName);
            MeshFilter playerDot = FindInk(MemoModel.PlayerDotObjectName);

            // With any part missing, _ready stays false and LateUpdate returns early for the life
            // of this object.
            if (_item == null || _grid == null || _marks == null || _textInk == null || playerDot == null)
            {
                Plugin.Log.LogError(
                    $"[{nameof(Memo)}] A {nameof(Memo)} is missing its ink objects; it won't draw anything.");
                return;
            }

            _playerDot = playerDot.transform;
            _gridRenderer = _grid.GetComponent<Renderer>();
            _playerDotRenderer = playerDot.GetComponent<Renderer>();
            _marksRenderer = _marks.GetComponent<Renderer>();
            _textRenderer = _textInk.GetComponent<Renderer>();

            // Each Memo gets its own meshes. They are marked dynamic because they are rebuilt at
            // runtime, and assigned as sharedMesh so each filter uses that exact instance.
            _gridMesh = new Mesh { name = MemoModel.GridObjectName };
            _gridMesh.MarkDynamic();
            _grid.sharedMesh = _gridMesh;

            _marksMesh = new Mesh { name = "MemoMarks" };
            _marksMesh.MarkDynamic();
            _marks.sharedMesh = _marksMesh;

            _textMesh = new Mesh { name = MemoModel.TextObjectName };
            _textMesh.MarkDynamic();
            _textInk.sharedMesh = _textMesh;

            // Marks, dot and text stay hidden until LateUpdate knows the content.
            _marksRenderer.enabled = false;
            _playerDotRenderer.enabled = false;
            _textRenderer.enabled = false;
            _ready = true;
        }

        private void OnDestroy()
        {
            if (_gridMesh != null)
            {
                Destroy(_gridMesh);
            }

            if (_marksMesh != null)
            {
                Destroy(_marksMesh);
            }

            if (_textMesh != null)
            {
                Destroy(_textMesh);
            }
        }

        private void LateUpdate()
        {
            // Sheet stays null until MemoModel.Apply has run.
            MemoSheet sheet = MemoModel.Sheet;
            if (!_ready || sheet == null)
            {
                return;
            }

            SyncContent();

            if (Mode == MemoMode.Blank)
            {
                _gridRenderer.enabled = false;
                _marksRenderer.enabled = false;
                _playerDotRenderer.enabled = false;
                _textRenderer.enabled = false;
                return;
            }

            if (Mode == MemoMode.Text)
            {
                _gridRenderer.enabled = false;
                _marksRenderer.enabled = false;
                _playerDotRenderer.enabled = false;
                // Redraws on new content, or when the TextHeight setting has moved since the last
                // draw.
                if (_textDirty || !Mathf.Approximately(_drawnTextHeight, Settings.Memos.TextHeight.Value))
                {
                    RedrawText(sheet);
                }
                return;
            }

            _textRenderer.enabled = false;
            _gridRenderer.enabled = true;

            // Bounds and projection are rebuilt every frame; only the comparison below decides
            // whether a mesh is rebuilt.
            Rect world = MapWorld.BoundsForMark(Map, Settings.TreasureMaps.MapZoom.Value);
            MapProjection projection = new MapProjection(sheet, world);
            float cellSize = Settings.TreasureMaps.GridCellSize.Value;
            bool drawIslands = Settings.TreasureMaps.DrawIslands.Value;
            // _gridDrawn forces the first draw even when the bounds equal the initial Rect.zero.
            bool worldChanged = !_gridDrawn || _drawnWorld != world || !Mathf.Approximately(_drawnCellSize, cellSize)
                                            || _drawnDrawIslands != drawIslands;

            if (worldChanged)
            {
                RedrawGrid(sheet, projection, world, cellSize, drawIslands);
            }

            // Marks are projected through the same bounds as the grid, so a grid redraw also
            // redraws them.
            if (worldChanged || _marksDirty || _drawnBuriedRevision != BuriedItemStore.Revision)
            {
                RedrawMark(sheet, projection);
            }

            MovePlayerDot(sheet, projection);
        }

        private InkMeshBuilder Ink(MemoSheet sheet)
        {
            // The builder is created on first use with the sheet passed then, and later calls
            // ignore their argument. Grid, marks and text all go through this one builder, and
            // WriteTo copies its contents into the target mesh.
            return _ink ??= new InkMeshBuilder(sheet);
        }

        private void RedrawGrid(MemoSheet sheet, MapProjection projection, Rect world, float cellSize,
            bool drawIslands)
        {
            MapInk.BuildGrid(Ink(sheet), sheet, projection);
            _ink.WriteTo(_gridMesh);
            _drawnWorld = world;
            _drawnCellSize = cellSize;
            _drawnDrawIslands = drawIslands;
            _gridDrawn = true;
        }

        private void RedrawMark(MemoSheet sheet, MapProjection projection)
        {
            // Flags are recorded before drawing. The marks renderer is shown only when DrawMark
            // reports that it drew a mark.
            _marksDirty = false;
            _drawnBuriedRevision = BuriedItemStore.Revision;

            bool hasMark = MapInk.DrawMark(Ink(sheet), projection, Map);
            _ink.WriteTo(_marksMesh);
            _marksRenderer.enabled = hasMark;
        }

        private void RedrawText(MemoSheet sheet)
        {
            _textDirty = false;
            _drawnTextHeight = Settings.Memos.TextHeight.Value;
            TextInk.Draw(Ink(sheet), sheet, _text);
            _ink.WriteTo(_textMesh);
            // The text renderer is hidden when the text produced no triangles.
            _textRenderer.enabled = !_ink.IsEmpty;
        }

        private void MovePlayerDot(MemoSheet sheet, MapProjection projection)
        {
            Player holder = _item.Holder;
            // The dot follows whoever holds the item and is hidden while nobody does.
            _playerDotRenderer.enabled = holder != null;
            if (holder == null)
            {
                return;
            }

            Vector3 position = holder.Transform.position;
            // The holder's world x and z give the horizontal position passed to the projection.
            // The dot is then set on the paper surface at that point, plus DotLift, like draped
            // ink.
            Vector2 onSheet = projection.ToSheet(position.x, position.z, MapInk.DotRadius);
            _playerDot.localPosition = new Vector3(onSheet.x, onSheet.y, sheet.SurfaceZ(onSheet) + MapInk.DotLift);
        }

        private MeshFilter FindInk(string objectName)
        {
            // Inactive children are included; the first filter whose name matches wins, and null
            // is returned if none does.
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.name == objectName)
                {
                    return filter;
                }
            }

            return null;
        }

        /// <summary>
        /// The last content reference SyncContent applied, compared by reference.
        /// </summary>
        private MemoContent _content;
        /// <summary>
        /// Both start dirty so the first content of each mode gets drawn.
        /// </summary>
        private bool _marksDirty = true;
        private bool _textDirty = true;
        private float _drawnTextHeight = -1f;

        private bool _ready;
        private bool _gridDrawn;

        /// <summary>
        /// The values the grid and marks were last drawn with; while _gridDrawn is false, the first
        /// map frame draws regardless.
        /// </summary>
        private Rect _drawnWorld = Rect.zero;
        private float _drawnCellSize = -1f;
        private bool _drawnDrawIslands;
        private int _drawnBuriedRevision = -1;
    }
}
