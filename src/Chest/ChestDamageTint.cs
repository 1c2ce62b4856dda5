/*
 * Reddens a chest's metal fittings as its creature loses health. On start it clones the material
 * of the metal submesh. It reads that material's palette texture back from the GPU into a static
 * pixel cache shared by all chests, and gives the clone its own copy of the palette. Refresh then
 * rewrites only the gold and band palette cells, shifting hue toward zero and saturation toward
 * full according to the health fraction. It runs on HP changes and difficulty changes, and
 * ChestHpScaler calls it after changing max HP. OnDestroy removes both subscriptions and destroys
 * the per-chest material and texture.
 */
using System;
using BuriedTreasures.Items;
using UnityEngine;

namespace BuriedTreasures.Chest
{
    internal sealed class ChestDamageTint : MonoBehaviour
    {
        /// <summary>
        /// Must match the metal submesh index that ChestModel gives the mesh.
        /// </summary>
        private const int MetalSubmesh = 1;
        private static readonly int ColorsId = Shader.PropertyToID("_Colors");

        /// <summary>
        /// Cache keyed by the source texture, so the GPU readback runs once per palette rather than
        /// once per chest.
        /// </summary>
        private static Texture _paletteSource;
        private static Color32[] _palettePixels;
        private static int _paletteWidth;
        private static int _paletteHeight;
        private static bool _paletteLinear;

        private Creature _creature;
        private Material _metal;
        private Texture2D _texture;
        private Vector2Int[] _cells;
        private Color32[] _baseColors;
        /// <summary>
        /// Negative, so the first Refresh always writes the cells.
        /// </summary>
        private float _shownFraction = -1f;
        private ServerSettings _serverSettings;

        private void Start()
        {
            _creature = GetComponentInParent<Creature>();
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            Material[] materials = meshRenderer != null ? meshRenderer.sharedMaterials : null;
            // Without a creature or a material in the metal slot there is nothing to tint, so the
            // component disables itself.
            if (_creature == null || materials == null || materials.Length <= MetalSubmesh || materials[MetalSubmesh] == null)
            {
                enabled = false;
                return;
            }

            Material source = materials[MetalSubmesh];
            if (!source.HasProperty(ColorsId) || !TryReadPalette(source.GetTexture(ColorsId)))
            {
                enabled = false;
                return;
            }

            // Cell reads the static palette size, so it has to run after TryReadPalette has filled
            // that size in.
            _cells = new[] { Cell(ChestModel.GoldUv), Cell(ChestModel.BandUv) };
            _baseColors = new Color32[_cells.Length];
            for (int i = 0; i < _cells.Length; i++)
            {
                // GetPixels32 returns rows one after another, so cell (x, y) sits at index y *
                // width + x.
                _baseColors[i] = _palettePixels[_cells[i].y * _paletteWidth + _cells[i].x];
            }

            // Point filtering and clamping make each cell render exactly its own colour, with no
            // blending into its neighbours; the linear flag matches the source texture.
            _texture = new Texture2D(_paletteWidth, _paletteHeight, TextureFormat.RGBA32, false, _paletteLinear)
            {
                name = "Chest Fittings Palette",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            _texture.SetPixels32(_palettePixels);

            // A per-chest clone, so tinting one chest does not change other renderers that share
            // the item material.
            _metal = new Material(source) { name = source.name + " (Chest Fittings)" };
            _metal.SetTexture(ColorsId, _texture);

            Material[] replaced = materials;
            // The renderer only uses the clone once the array is assigned back through the
            // sharedMaterials setter.
            replaced[MetalSubmesh] = _metal;
            meshRenderer.sharedMaterials = replaced;

            _creature._hp.OnChange += OnHpChange;
            _serverSettings = ServerSettings.Instance;
            if (_serverSettings != null)
            {
                _serverSettings._difficulty.OnChange += OnDifficultyChange;
            }

            Refresh();
        }

        private void OnHpChange(int previous, int next, bool asServer)
        {
            Refresh();
        }

        private void OnDifficultyChange(byte previous, byte next, bool asServer)
        {
            Refresh();
        }

        internal void Refresh()
        {
            if (_texture == null)
            {
                return;
            }

            int max = _creature.MaxHp;
            // A max of zero or less counts as full health; otherwise the fraction is clamped to
            // 0..1.
            float fraction = max > 0 ? Mathf.Clamp01(_creature._hp.Value / (float)max) : 1f;
            // Changes smaller than 0.2% are skipped, so small HP ticks do not upload the texture
            // again.
            if (Mathf.Abs(fraction - _shownFraction) < 0.002f)
            {
                return;
            }

            _shownFraction = fraction;
            for (int i = 0; i < _cells.Length; i++)
            {
                _texture.SetPixel(_cells[i].x, _cells[i].y, Damaged(_baseColors[i], fraction));
            }

            // Uploads the edited cells to the GPU; false skips updating mipmaps, since the texture
            // was created without any.
            _texture.Apply(false);
        }

        private static Color Damaged(Color32 baseColor, float healthFraction)
        {
            Color.RGBToHSV(baseColor, out float hue, out float saturation, out float value);
            // At full health hue and saturation are unchanged; at half health a hue of 0.12
            // becomes 0.06 and saturation moves halfway to 1; at zero health the hue is 0 and
            // saturation is full, while brightness is always kept.
            Color tinted = Color.HSVToRGB(hue * healthFraction, Mathf.Lerp(1f, saturation, healthFraction), value);
            tinted.a = baseColor.a / 255f;
            return tinted;
        }

        private static Vector2Int Cell(Vector2 uv)
        {
            // Floors and clamps so that a uv of 1.0 still lands in the last cell; for example,
            // uv.x 0.5 on a 16-wide palette gives column 8.
            return new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt(uv.x * _paletteWidth), 0, _paletteWidth - 1),
                Mathf.Clamp(Mathf.FloorToInt(uv.y * _paletteHeight), 0, _paletteHeight - 1));
        }

        private static bool TryReadPalette(Texture source)
        {
            if (source == null)
            {
                return false;
            }

            // The same texture read earlier is served from the cache.
            if (source == _paletteSource && _palettePixels != null)
            {
                return true;
            }

            int width = source.width;
            int height = source.height;
            // A texture with isDataSRGB false holds linear data, and the copy and the readback use
            // the same colour space.
            bool linear = !source.isDataSRGB;

            // The pixels are copied through a temporary render texture with Blit and read back
            // with ReadPixels, instead of being read from the source texture directly.
            RenderTexture copy = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D read = new Texture2D(width, height, TextureFormat.RGBA32, false, linear);
            try
            {
                Graphics.Blit(source, copy);
                RenderTexture.active = copy;
                read.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                read.Apply(false);

                _palettePixels = read.GetPixels32();
                _paletteWidth = width;
                _paletteHeight = height;
                _paletteLinear = linear;
                _paletteSource = source;
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"[Chest] Couldn't read the item palette, so chests won't redden with damage: {error}");
                return false;
            }
            finally
            {
                // Restores the previously active render texture and frees the temporary objects,
                // whether the read succeeded or failed.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);
                Destroy(read);
            }
        }

        private void OnDestroy()
        {
            if (_creature != null)
            {
                _creature._hp.OnChange -= OnHpChange;
            }

            if (_serverSettings != null)
            {
                _serverSettings._difficulty.OnChange -= OnDifficultyChange;
            }

            if (_metal != null)
            {
                Destroy(_metal);
            }

            if (_texture != null)
            {
                Destroy(_texture);
            }
        }
    }
}
