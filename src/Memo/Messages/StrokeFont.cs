using System.Collections.Generic;

namespace BuriedTreasures.Memo.Messages
{
    // A hand-drawn-looking single-stroke font. Each glyph is its strokes,
    // each stroke polyline points in a unit box spanning x 0..0.72 and
    // y -0.28..1 (cap height 1, x-height 0.66, descenders to -0.28).
    internal static class StrokeFont
    {
        // How far descenders reach below the baseline.
        public const float DescenderDepth = 0.28f;

        /// <summary>
        /// Returns null for any character without strokes, including space. Callers must check for
        /// null before drawing.
        /// </summary>
        public static float[][] Get(char c) => Glyphs.TryGetValue(c, out float[][] strokes) ? strokes : null;

        /// <summary>
        /// Space counts as renderable even though Get returns null for it. Space is drawn as an
        /// empty advance.
        /// </summary>
        public static bool CanRender(char c) => c == ' ' || Glyphs.ContainsKey(c);

        /// <summary>
        /// Built once, when the type is first used. Lookups are case-sensitive, so 'a' and 'A' are
        /// different glyphs.
        /// </summary>
        private static readonly Dictionary<char, float[][]> Glyphs = Build();

        /// <summary>
        /// Each P holds flattened x, y pairs, drawn as one connected polyline. For example, A's
        /// first stroke is (0,0) to (0.36,1) to (0.72,0). A shape closes only by repeating its
        /// first point, as O, o and the dots do. Every P must have an even number of values.
        /// </summary>
        private static Dictionary<char, float[][]> Build()
        {
            var g = new Dictionary<char, float[][]>();

            // Uppercase: cap height 1, proportional widths.
            g['A'] = New(P(0, 0, .36f, 1, .72f, 0), P(.12f, .34f, .6f, .34f));
            g['B'] = New(P(.05f, 0, .05f, 1, .5f, 1, .68f, .85f, .68f, .65f, .5f, .52f, .05f, .52f), P(.05f, .52f, .55f, .52f, .72f, .37f, .72f, .15f, .55f, 0, .05f, 0));
            g['C'] = New(P(.7f, .82f, .5f, 1, .25f, 1, .05f, .78f, .05f, .22f, .25f, 0, .5f, 0, .7f, .18f));
            g['D'] = New(P(.05f, 0, .05f, 1, .45f, 1, .7f, .72f, .7f, .28f, .45f, 0, .05f, 0));
            g['E'] = New(P(.65f, 1, .05f, 1, .05f, 0, .65f, 0), P(.05f, .5f, .5f, .5f));
            g['F'] = New(P(.68f, 1, .05f, 1, .05f, 0), P(.05f, .5f, .48f, .5f));
            g['G'] = New(P(.7f, .82f, .5f, 1, .25f, 1, .05f, .78f, .05f, .22f, .25f, 0, .5f, 0, .7f, .2f, .7f, .45f, .42f, .45f));
            g['H'] = New(P(.05f, 0, .05f, 1), P(.68f, 0, .68f, 1), P(.05f, .5f, .68f, .5f));
            g['I'] = New(P(.36f, 0, .36f, 1), P(.12f, 1, .6f, 1), P(.12f, 0, .6f, 0));
            g['J'] = New(P(.6f, 1, .6f, .25f, .42f, 0, .2f, 0, .05f, .18f));
            g['K'] = New(P(.05f, 0, .05f, 1), P(.68f, 1, .05f, .48f, .68f, 0));
            g['L'] = New(P(.05f, 1, .05f, 0, .65f, 0));
            g['M'] = New(P(.05f, 0, .05f, 1, .38f, .4f, .7f, 1, .7f, 0));
            g['N'] = New(P(.05f, 0, .05f, 1, .68f, 0, .68f, 1));
            g['O'] = New(P(.3f, 1, .5f, 1, .72f, .7f, .72f, .3f, .5f, 0, .25f, 0, .03f, .3f, .03f, .7f, .25f, 1, .3f, 1));
            g['P'] = New(P(.05f, 0, .05f, 1, .5f, 1, .7f, .82f, .7f, .62f, .5f, .48f, .05f, .48f));
            g['Q'] = New(P(.3f, 1, .5f, 1, .72f, .7f, .72f, .3f, .5f, 0, .25f, 0, .03f, .3f, .03f, .7f, .25f, 1, .3f, 1), P(.45f, .3f, .72f, 0));
            g['R'] = New(P(.05f, 0, .05f, 1, .5f, 1, .7f, .82f, .7f, .62f, .5f, .48f, .05f, .48f), P(.42f, .48f, .7f, 0));
            g['S'] = New(P(.7f, .82f, .48f, 1, .22f, 1, .05f, .82f, .22f, .55f, .5f, .5f, .68f, .32f, .5f, 0, .22f, 0, .05f, .18f));
            g['T'] = New(P(.02f, 1, .7f, 1), P(.36f, 1, .36f, 0));
            g['U'] = New(P(.05f, 1, .05f, .25f, .28f, 0, .45f, 0, .68f, .25f, .68f, 1));
            g['V'] = New(P(.03f, 1, .36f, 0, .7f, 1));
            g['W'] = New(P(.02f, 1, .2f, 0, .36f, .62f, .52f, 0, .7f, 1));
            g['X'] = New(P(.05f, 0, .68f, 1), P(.05f, 1, .68f, 0));
            g['Y'] = New(P(.05f, 1, .36f, .5f, .68f, 1), P(.36f, .5f, .36f, 0));
            g['Z'] = New(P(.05f, 1, .68f, 1, .05f, 0, .68f, 0));

            // Lowercase: x-height 0.66, ascenders to 1, descenders to -0.28.
            g['a'] = New(P(.58f, .5f, .42f, .66f, .2f, .66f, .05f, .5f, .05f, .15f, .2f, 0, .42f, 0, .58f, .14f), P(.58f, .66f, .58f, 0));
            g['b'] = New(P(.1f, 1, .1f, 0), P(.1f, .54f, .34f, .66f, .55f, .5f, .55f, .16f, .34f, 0, .1f, .12f));
            g['c'] = New(P(.6f, .5f, .44f, .66f, .2f, .66f, .05f, .5f, .05f, .16f, .2f, 0, .44f, 0, .6f, .16f));
            g['d'] = New(P(.58f, 1, .58f, 0), P(.58f, .54f, .34f, .66f, .13f, .5f, .13f, .16f, .34f, 0, .58f, .12f));
            g['e'] = New(P(.05f, .33f, .6f, .33f, .6f, .5f, .44f, .66f, .2f, .66f, .05f, .5f, .05f, .16f, .2f, 0, .44f, 0, .6f, .14f));
            g['f'] = New(P(.55f, .88f, .42f, 1, .28f, 1, .22f, .85f, .22f, 0), P(.05f, .62f, .5f, .62f));
            // The tail reaches -0.28, which matches DescenderDepth. Glyphs that go lower than that
            // would fall outside the described box.
            g['g'] = New(P(.58f, .66f, .58f, -.14f, .42f, -.28f, .18f, -.28f, .05f, -.14f), P(.58f, .52f, .4f, .66f, .18f, .52f, .18f, .2f, .4f, .06f, .58f, .18f));
            g['h'] = New(P(.1f, 1, .1f, 0), P(.1f, .5f, .32f, .66f, .55f, .5f, .55f, 0));
            // The dot is a short stroke from 0.82 to 0.92, above the x-height.
            g['i'] = New(P(.36f, .66f, .36f, 0), P(.36f, .82f, .36f, .92f));
            g['j'] = New(P(.5f, .66f, .5f, -.14f, .36f, -.28f, .15f, -.28f, .05f, -.16f), P(.5f, .82f, .5f, .92f));
            g['k'] = New(P(.1f, 1, .1f, 0), P(.55f, .66f, .1f, .28f, .55f, 0));
            g['l'] = New(P(.28f, 1, .28f, .12f, .4f, 0, .5f, .04f));
            g['m'] = New(P(.05f, .66f, .05f, 0), P(.05f, .5f, .22f, .66f, .37f, .5f, .37f, 0), P(.37f, .5f, .53f, .66f, .68f, .5f, .68f, 0));
            g['n'] = New(P(.1f, .66f, .1f, 0), P(.1f, .5f, .32f, .66f, .55f, .5f, .55f, 0));
            g['o'] = New(P(.34f, .66f, .55f, .5f, .55f, .16f, .34f, 0, .13f, .16f, .13f, .5f, .34f, .66f));
            g['p'] = New(P(.1f, .66f, .1f, -.28f), P(.1f, .52f, .34f, .66f, .55f, .5f, .55f, .16f, .34f, 0, .1f, .12f));
            g['q'] = New(P(.58f, .66f, .58f, -.28f), P(.58f, .52f, .34f, .66f, .13f, .5f, .13f, .16f, .34f, 0, .58f, .12f));
            g['r'] = New(P(.12f, .66f, .12f, 0), P(.12f, .48f, .32f, .66f, .55f, .6f));
            g['s'] = New(P(.55f, .55f, .4f, .66f, .2f, .66f, .06f, .55f, .2f, .36f, .42f, .32f, .55f, .2f, .4f, 0, .2f, 0, .06f, .12f));
            g['t'] = New(P(.28f, .9f, .28f, .14f, .42f, 0, .55f, .08f), P(.08f, .62f, .52f, .62f));
            g['u'] = New(P(.1f, .66f, .1f, .16f, .32f, 0, .55f, .16f), P(.55f, .66f, .55f, 0));
            g['v'] = New(P(.06f, .66f, .34f, 0, .62f, .66f));
            g['w'] = New(P(.03f, .66f, .18f, 0, .34f, .44f, .5f, 0, .66f, .66f));
            g['x'] = New(P(.08f, .66f, .58f, 0), P(.08f, 0, .58f, .66f));
            g['y'] = New(P(.08f, .66f, .34f, .12f), P(.62f, .66f, .34f, .12f, .18f, -.2f, .03f, -.26f));
            g['z'] = New(P(.08f, .66f, .58f, .66f, .08f, 0, .58f, 0));

            // Digits: cap height, baseline at y 0.
            g['0'] = New(P(.3f, 1, .5f, 1, .72f, .7f, .72f, .3f, .5f, 0, .25f, 0, .03f, .3f, .03f, .7f, .25f, 1, .3f, 1), P(.18f, .25f, .55f, .75f));
            g['1'] = New(P(.2f, .78f, .42f, 1, .42f, 0), P(.15f, 0, .68f, 0));
            g['2'] = New(P(.05f, .8f, .28f, 1, .5f, 1, .7f, .8f, .7f, .62f, .05f, 0, .7f, 0));
            g['3'] = New(P(.06f, .82f, .3f, 1, .55f, 1, .7f, .85f, .5f, .55f, .3f, .55f), P(.5f, .55f, .72f, .35f, .55f, 0, .28f, 0, .05f, .15f));
            g['4'] = New(P(.55f, 0, .55f, 1, .05f, .32f, .72f, .32f));
            g['5'] = New(P(.65f, 1, .1f, 1, .1f, .55f, .5f, .62f, .72f, .4f, .72f, .2f, .5f, 0, .25f, 0, .05f, .15f));
            g['6'] = New(P(.6f, .85f, .4f, 1, .2f, .85f, .05f, .4f, .05f, .18f, .28f, 0, .5f, 0, .72f, .22f, .55f, .5f, .28f, .5f, .05f, .33f));
            g['7'] = New(P(.05f, 1, .72f, 1, .35f, 0));
            g['8'] = New(P(.4f, .55f, .18f, .68f, .18f, .85f, .4f, 1, .62f, .85f, .62f, .68f, .4f, .55f, .15f, .4f, .15f, .16f, .4f, 0, .66f, .16f, .66f, .4f, .4f, .55f));
            g['9'] = New(P(.18f, .15f, .4f, 0, .62f, .18f, .72f, .6f, .72f, .82f, .5f, 1, .28f, 1, .06f, .78f, .28f, .5f, .55f, .5f, .72f, .62f));

            // Punctuation: small marks on the baseline (some rise to x-height).
            g['.'] = New(P(.32f, 0, .42f, .1f, .52f, 0, .42f, -.09f, .32f, 0));
            g[','] = New(P(.5f, .1f, .42f, 0, .32f, -.18f));
            g['\''] = New(P(.4f, 1, .34f, .75f));
            g['"'] = New(P(.3f, 1, .24f, .75f), P(.52f, 1, .46f, .75f));
            g['!'] = New(P(.36f, 1, .36f, .28f), P(.31f, 0, .41f, .1f, .41f, .02f, .36f, -.03f, .31f, 0));
            g['?'] = New(P(.05f, .78f, .28f, 1, .5f, 1, .68f, .8f, .5f, .55f, .36f, .42f, .36f, .3f), P(.31f, .1f, .41f, .2f, .41f, .12f, .36f, .07f, .31f, .1f));
            g[':'] = New(P(.36f, .66f, .46f, .75f, .46f, .66f, .36f, .6f, .36f, .66f), P(.36f, .28f, .46f, .37f, .46f, .28f, .36f, .22f, .36f, .28f));
            g[';'] = New(P(.4f, .66f, .5f, .75f, .5f, .66f, .4f, .6f, .4f, .66f), P(.5f, .3f, .42f, .2f, .32f, .02f));
            g['-'] = New(P(.12f, .45f, .6f, .45f));
            g['_'] = New(P(0, -.08f, .72f, -.08f));
            g['/'] = New(P(.08f, -.1f, .64f, 1));
            g['\\'] = New(P(.08f, 1, .64f, -.1f));
            g['('] = New(P(.55f, 1, .28f, .72f, .28f, .1f, .55f, -.18f));
            g[')'] = New(P(.2f, 1, .47f, .72f, .47f, .1f, .2f, -.18f));
            g['+'] = New(P(.12f, .45f, .6f, .45f), P(.36f, .2f, .36f, .7f));
            g['='] = New(P(.12f, .58f, .6f, .58f), P(.12f, .32f, .6f, .32f));
            g['*'] = New(P(.36f, 1, .36f, .5f), P(.15f, .88f, .57f, .62f), P(.57f, .88f, .15f, .62f));
            g['&'] = New(P(.7f, 0, .28f, .55f, .28f, .82f, .46f, 1, .62f, .85f, .6f, .62f, .06f, .25f, .06f, .12f, .28f, 0, .5f, 0, .72f, .28f));

            return g;
        }

        /// <summary>
        /// Both helpers only return their params array. This keeps each glyph to a single readable
        /// line.
        /// </summary>
        private static float[][] New(params float[][] strokes) => strokes;
        private static float[] P(params float[] coords) => coords;
    }
}
