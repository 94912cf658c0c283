/*
 * Picks a terrain painter from the run's progress and uses it to paint map tiles. ForRun turns the
 * expedition state into a Kind, For builds a new concrete painter for that Kind, and that
 * painter's DrawGround and DrawScenery write into a MapTileMap.PixelCanvas. Each constructor also
 * sets the road, footprint and plinth colours that the painter carries. All variation comes from
 * Hash of the coordinates passed in, with no random source, so checkerboards, tufts, cobble tones
 * and scenery picks are fixed per coordinate. Inside every draw method the call order matters,
 * because each later Fill or Ellipse paints over what came before.
 */
using UnityEngine;

namespace Map
{
    /// <summary>A biome painter: the 40px ground tile under every cell, the scenery on THIS cell's own
    /// plot, and the biome's road, footprint and plinth palette. Every painter fills the whole 40px
    /// tile, so the ground reads edge to edge.</summary>
    public abstract class MapBiome
    {
        /// <summary>This biome's road-tile palette — EDGE, LOCKED, WALKED, OPEN.</summary>
        public Color32 RoadEdge;
        public Color32 RoadLocked;
        public Color32 RoadWalked;
        public Color32 RoadOpen;
        /// <summary>The claimed-footprint stamp colour — each biome's road tint, deepened so it reads on
        /// the ground tile.</summary>
        public Color32 Footprint;

        // The board the wares stand on.
        public Color32 PlinthEdge;     // the thin dark border
        public Color32 PlinthRim;      // the sunlit top edge
        public Color32 PlinthTop;      // the board behind the model

        /// <summary>The map's atlas: which act shows which terrain — or Rift wherever the player has
        /// stepped outside the act progression.</summary>
        public enum Kind { Grassland, Works, Ruins, Rift }

        /// <summary>
        /// Each concrete painter returns its own Kind here, matching the case in For that builds
        /// it.
        /// </summary>
        public abstract Kind Id { get; }

        /// <summary>The 40px ground tile at tile coordinate (c, r); px is its bottom-left pixel.</summary>
        public abstract void DrawGround(MapTileMap.PixelCanvas g, Vector2Int px, int c, int r);

        /// <summary>The scenery for the plot at THIS cell. Deterministic from the cell alone, so every
        /// redraw renders the same.</summary>
        public abstract void DrawScenery(MapTileMap.PixelCanvas g, Vector2Int px, Vector2Int cell);

        /// <summary>
        /// Maps a run to a terrain Kind: a null state counts as act 1, being in the Rift counts as
        /// act 4, and otherwise the current act is used.
        /// </summary>
        public static Kind ForRun(ExpeditionState state)
        {
            // Rift.InRift is reached only when state is non-null, so a null state never reaches it
            // and goes straight to act 1.
            int act = state == null ? 1 : Rift.InRift(state) ? 4 : state.CurrentAct;
            // The clamp folds out-of-range acts into the ends: act 0 or a negative act gives
            // Grassland, and act 7 clamps to 4 and gives Rift.
            switch (Mathf.Clamp(act, 1, 4))
            {
                case 2: return Kind.Works;
                case 3: return Kind.Ruins;
                case 4: return Kind.Rift;
                default: return Kind.Grassland;
            }
        }

        /// <summary>
        /// Returns a new painter on each call, so palettes set in a constructor are never shared
        /// between calls; any Kind without its own case, Grassland included, falls to the default
        /// Grassland.
        /// </summary>
        public static MapBiome For(Kind kind)
        {
            switch (kind)
            {
                case Kind.Works: return new Works();
                case Kind.Ruins: return new Ruins();
                case Kind.Rift: return new RiftSpace();
                default: return new Grassland();
            }
        }

        /// <summary>
        /// Every pixel offset in the painters goes through this, so the literal numbers in the draw
        /// methods are passed to MapTileMap.S rather than used as raw pixels.
        /// </summary>
        protected static int S(float v) { return MapTileMap.S(v); }

        /// <summary>
        /// The only source of variation for every biome: ground and scenery choices come from this
        /// value for the coordinates given.
        /// </summary>
        protected static uint Hash(int c, int r) { return MapTileMap.Hash(c, r); }

        /// <summary>A vertical-diamond crystal spire from (cx, top) to (cx, bottom) — the Rift's scenery.</summary>
        protected static void Diamond(MapTileMap.PixelCanvas g, int cx, int top, int bottom, int halfWidth, Color32 color)
        {
            // The Max keeps the division below from being by zero when bottom equals top; in that
            // case the loop runs no rows at all.
            int h = Mathf.Max(1, bottom - top);
            for (int y = top; y < bottom; y++)
            {
                // The row centre as a fraction of the height, from just above 0 at the top row to
                // just below 1 at the bottom row.
                float half = (y - top + 0.5f) / h;
                // A tent profile that peaks at mid-height: with top 0, bottom 10 and halfWidth 6,
                // row 0 gives 0.05, so 6 × 0.1 = 0.6, which rounds to 1, and row 4 gives 0.45, so
                // 6 × 0.9 = 5.4, which rounds to 5.
                int hw = Mathf.RoundToInt(halfWidth * (1f - Mathf.Abs(half * 2f - 1f)));
                // The Max on the right edge keeps each row at least one pixel wide, so a row whose
                // half-width rounds to 0 still draws a single column at cx.
                g.Fill(cx - hw, y, cx + Mathf.Max(1, hw), y + 1, color);
            }
        }

        /// <summary>
        /// Green grass with scattered tufts, and the occasional tree or rock on a plot.
        /// </summary>
        private sealed class Grassland : MapBiome
        {
            private static readonly Color32 GrassA = new Color32(92, 150, 70, 255);
            private static readonly Color32 GrassB = new Color32(86, 142, 66, 255);
            private static readonly Color32 Tuft = new Color32(70, 120, 52, 255);
            private static readonly Color32 Trunk = new Color32(92, 62, 36, 255);
            private static readonly Color32 Canopy = new Color32(40, 98, 46, 255);
            private static readonly Color32 CanopyLight = new Color32(58, 124, 58, 255);
            private static readonly Color32 Rock = new Color32(126, 122, 112, 255);
            private static readonly Color32 RockLight = new Color32(160, 156, 146, 255);

            public override Kind Id { get { return Kind.Grassland; } }

            /// <summary>
            /// Sets the palette that the base class exposes; ground and scenery colours stay in the
            /// static fields above.
            /// </summary>
            public Grassland()
            {
                RoadEdge = new Color32(122, 96, 62, 255);
                RoadLocked = new Color32(176, 146, 102, 255);
                RoadWalked = new Color32(214, 178, 120, 255);
                RoadOpen = new Color32(234, 210, 156, 255);
                Footprint = new Color32(150, 116, 72, 255);
                PlinthEdge = new Color32(98, 92, 84, 255);
                PlinthRim = new Color32(158, 152, 140, 255);
                PlinthTop = new Color32(140, 134, 122, 255);
            }

            public override void DrawGround(MapTileMap.PixelCanvas g, Vector2Int px, int c, int r)
            {
                int m = 40;
                // The expression c + r & 1 parses as (c + r) & 1, which alternates the two greens
                // in a checkerboard; negative sums still alternate, because & reads the low bit of
                // the two's-complement value.
                g.Fill(px.x, px.y, px.x + m, px.y + m, (c + r & 1) != 0 ? GrassA : GrassB);
                uint h = Hash(c, r);
                for (int i = 0; i < 3; i++)
                {
                    // Each tuft reads a different slice of the hash (x shifts by 0, 3 and 6 bits,
                    // y by 2, 6 and 10), and the modulo plus the S(4) offset keep the tuft's
                    // corner inside the tile, away from its edges.
                    int x = px.x + (int)((h >> i * 3) % (uint)(m - S(8))) + S(4);
                    int y = px.y + (int)((h >> i * 4 + 2) % (uint)(m - S(8))) + S(4);
                    g.Fill(x, y, x + Mathf.Max(1, S(2)), y + S(4), Tuft);
                }
            }

            public override void DrawScenery(MapTileMap.PixelCanvas g, Vector2Int px, Vector2Int cell)
            {
                // The roll runs from 0 to 99, so the thresholds below act as percentages: 22 tree,
                // 5 rock, and 73 out of 100 plots left bare.
                uint roll = Hash(cell.x, cell.y) % 100u;
                // The trunk is drawn before the canopy so the ellipses cover its upper end, and
                // the lighter ellipse comes last as a highlight inside the canopy.
                if (roll < 22)
                {
                    // A tree with a round canopy.
                    g.Fill(px.x + S(18), px.y + S(26), px.x + S(22), px.y + S(36), Trunk);
                    g.Ellipse(px.x + S(6), px.y + S(4), px.x + S(34), px.y + S(30), Canopy);
                    g.Ellipse(px.x + S(10), px.y + S(6), px.x + S(26), px.y + S(20), CanopyLight);
                }
                else if (roll < 27)
                {
                    g.Ellipse(px.x + S(8), px.y + S(14), px.x + S(33), px.y + S(33), Rock);
                    g.Ellipse(px.x + S(13), px.y + S(14), px.x + S(25), px.y + S(23), RockLight);
                }
            }
        }

        /// <summary>
        /// Brick paving with mortar courses, and the occasional grate, crate, barrel or standpipe
        /// on a plot.
        /// </summary>
        private sealed class Works : MapBiome
        {
            private static readonly Color32 BrickA = new Color32(126, 86, 68, 255);
            private static readonly Color32 BrickB = new Color32(118, 80, 64, 255);
            private static readonly Color32 BrickLight = new Color32(138, 96, 76, 255);
            private static readonly Color32 Mortar = new Color32(86, 58, 48, 255);
            private static readonly Color32 GrateBack = new Color32(46, 36, 34, 255);
            private static readonly Color32 GrateBar = new Color32(102, 84, 74, 255);
            private static readonly Color32 Wood = new Color32(150, 104, 60, 255);
            private static readonly Color32 WoodDark = new Color32(96, 64, 36, 255);
            private static readonly Color32 WoodLight = new Color32(176, 130, 80, 255);
            private static readonly Color32 Rust = new Color32(150, 74, 44, 255);
            private static readonly Color32 RustDark = new Color32(90, 48, 30, 255);
            private static readonly Color32 RustLight = new Color32(184, 104, 62, 255);
            private static readonly Color32 Pipe = new Color32(124, 120, 114, 255);
            private static readonly Color32 PipeLight = new Color32(170, 166, 158, 255);
            private static readonly Color32 PipeDark = new Color32(72, 68, 64, 255);
            private static readonly Color32 Valve = new Color32(186, 54, 42, 255);

            public override Kind Id { get { return Kind.Works; } }

            public Works()
            {
                RoadEdge = new Color32(62, 50, 48, 255);
                RoadLocked = new Color32(148, 136, 122, 255);
                RoadWalked = new Color32(196, 182, 160, 255);
                RoadOpen = new Color32(228, 216, 192, 255);
                Footprint = new Color32(116, 100, 86, 255);
                PlinthEdge = new Color32(50, 44, 44, 255);
                PlinthRim = new Color32(140, 132, 124, 255);
                PlinthTop = new Color32(110, 102, 96, 255);
            }

            public override void DrawGround(MapTileMap.PixelCanvas g, Vector2Int px, int c, int r)
            {
                int m = 40, h = m / 2, t = Mathf.Max(1, S(2));
                uint hash = Hash(c, r);
                g.Fill(px.x, px.y, px.x + m, px.y + m, (c + r & 1) != 0 ? BrickA : BrickB);
                // The low three bits are zero for one hash in eight, and only those tiles get a
                // lighter inset brick in the quarter at px.
                if ((hash & 7u) == 0u)
                    g.Fill(px.x + S(2), px.y + S(2), px.x + h - S(2), px.y + h - S(2), BrickLight);
                // Mortar courses, with the vertical joints staggered like brickwork.
                g.Fill(px.x, px.y, px.x + m, px.y + t, Mortar);
                g.Fill(px.x, px.y + h, px.x + m, px.y + h + t, Mortar);
                // The vertical joint sits at the left edge in the px.y half and at the middle in
                // the other half, which offsets the joints between the two courses.
                g.Fill(px.x, px.y, px.x + t, px.y + h, Mortar);
                g.Fill(px.x + h, px.y + h, px.x + h + t, px.y + m, Mortar);
            }

            public override void DrawScenery(MapTileMap.PixelCanvas g, Vector2Int px, Vector2Int cell)
            {
                // Thresholds as percentages: 9 grate, 7 crate, 5 barrel, 4 standpipe, and 75 bare
                // plots.
                uint roll = Hash(cell.x, cell.y) % 100u;
                if (roll < 9)
                {
                    // A storm-drain grate.
                    g.Fill(px.x + S(7), px.y + S(9), px.x + S(33), px.y + S(31), GrateBack);
                    // Bars start at offset S(10) and step by S(5) while below S(31), each S(2)
                    // wide, all inside the dark backing drawn just before.
                    for (int x = S(10); x < S(31); x += S(5))
                        g.Fill(px.x + x, px.y + S(11), px.x + x + S(2), px.y + S(29), GrateBar);
                }
                else if (roll < 16)
                {
                    // A supply crate.
                    g.Fill(px.x + S(8), px.y + S(8), px.x + S(32), px.y + S(32), WoodDark);
                    g.Fill(px.x + S(10), px.y + S(10), px.x + S(30), px.y + S(30), Wood);
                    g.Fill(px.x + S(10), px.y + S(19), px.x + S(30), px.y + S(21), WoodDark);
                    g.Fill(px.x + S(19), px.y + S(10), px.x + S(21), px.y + S(30), WoodDark);
                    g.Fill(px.x + S(11), px.y + S(11), px.x + S(18), px.y + S(13), WoodLight);
                }
                else if (roll < 21)
                {
                    // A rusted barrel.
                    g.Fill(px.x + S(12), px.y + S(10), px.x + S(28), px.y + S(34), Rust);
                    g.Fill(px.x + S(12), px.y + S(15), px.x + S(28), px.y + S(17), RustDark);
                    g.Fill(px.x + S(12), px.y + S(27), px.x + S(28), px.y + S(29), RustDark);
                    g.Fill(px.x + S(14), px.y + S(10), px.x + S(17), px.y + S(34), RustLight);
                    g.Ellipse(px.x + S(12), px.y + S(6), px.x + S(28), px.y + S(14), RustLight);
                    g.Ellipse(px.x + S(15), px.y + S(8), px.x + S(25), px.y + S(12), RustDark);
                }
                else if (roll < 25)
                {
                    // A standpipe with a red valve wheel.
                    g.Fill(px.x + S(16), px.y + S(6), px.x + S(24), px.y + S(36), Pipe);
                    g.Fill(px.x + S(16), px.y + S(6), px.x + S(18), px.y + S(36), PipeLight);
                    g.Fill(px.x + S(22), px.y + S(6), px.x + S(24), px.y + S(36), PipeDark);
                    g.Fill(px.x + S(14), px.y + S(30), px.x + S(26), px.y + S(34), PipeDark);
                    g.Ellipse(px.x + S(11), px.y + S(9), px.x + S(29), px.y + S(23), Valve);
                    g.Ellipse(px.x + S(15), px.y + S(13), px.x + S(25), px.y + S(19), Pipe);
                }
            }
        }

        /// <summary>
        /// Dark cobbles split into four stones per tile, with the occasional headstone, rubble
        /// pile, dead tree or brazier.
        /// </summary>
        private sealed class Ruins : MapBiome
        {
            private static readonly Color32 Gap = new Color32(34, 40, 54, 255);
            private static readonly Color32 CobbleA = new Color32(56, 64, 82, 255);
            private static readonly Color32 CobbleB = new Color32(50, 58, 76, 255);
            private static readonly Color32 CobbleC = new Color32(62, 70, 90, 255);
            private static readonly Color32 Stone = new Color32(128, 134, 148, 255);
            private static readonly Color32 StoneDark = new Color32(86, 92, 108, 255);
            private static readonly Color32 Mound = new Color32(40, 46, 60, 255);
            private static readonly Color32 DeadWood = new Color32(70, 60, 62, 255);
            private static readonly Color32 Iron = new Color32(40, 40, 48, 255);
            private static readonly Color32 Flame = new Color32(84, 150, 255, 255);
            private static readonly Color32 FlameCore = new Color32(196, 232, 255, 255);

            public override Kind Id { get { return Kind.Ruins; } }

            public Ruins()
            {
                RoadEdge = new Color32(30, 34, 46, 255);
                RoadLocked = new Color32(100, 106, 122, 255);
                RoadWalked = new Color32(150, 156, 172, 255);
                RoadOpen = new Color32(198, 206, 222, 255);
                Footprint = new Color32(82, 88, 104, 255);
                PlinthEdge = new Color32(26, 30, 42, 255);
                PlinthRim = new Color32(124, 130, 146, 255);
                PlinthTop = new Color32(98, 104, 120, 255);
            }

            public override void DrawGround(MapTileMap.PixelCanvas g, Vector2Int px, int c, int r)
            {
                int m = 40, h = m / 2;
                uint hash = Hash(c, r);
                // The gap colour goes down first and is left showing only between the four stones
                // and at their clipped corners.
                g.Fill(px.x, px.y, px.x + m, px.y + m, Gap);
                for (int q = 0; q < 4; q++)
                {
                    // The two low bits of q pick the quadrant: q 0 is at px, q 1 is h across, q 2
                    // is h along y, and q 3 is offset by h in both.
                    int x = px.x + (q & 1) * h, y = px.y + (q >> 1) * h;
                    // Each quadrant shifts the hash by a further 2 bits and takes the result mod 3
                    // to choose one of three cobble tones, so neighbouring stones in a tile can
                    // differ.
                    Color32 stone = (hash >> q * 2) % 3u == 0u ? CobbleA : (hash >> q * 2) % 3u == 1u ? CobbleB : CobbleC;
                    // Together with the next Fill, this gives two overlapping rectangles, one
                    // inset (2, 1) and the other (1, 2), which leave each stone's corners clipped.
                    g.Fill(x + S(2), y + S(1), x + h - S(2), y + h - S(1), stone);
                    g.Fill(x + S(1), y + S(2), x + h - S(1), y + h - S(2), stone);
                }
            }

            public override void DrawScenery(MapTileMap.PixelCanvas g, Vector2Int px, Vector2Int cell)
            {
                // Thresholds as percentages: 10 headstone, 6 rubble, 5 dead tree, 3 brazier, and
                // 76 bare plots.
                uint roll = Hash(cell.x, cell.y) % 100u;
                if (roll < 10)
                {
                    // A headstone with a cross, on its mound.
                    g.Ellipse(px.x + S(7), px.y + S(28), px.x + S(33), px.y + S(37), Mound);
                    g.Fill(px.x + S(13), px.y + S(14), px.x + S(27), px.y + S(33), Stone);
                    g.Ellipse(px.x + S(13), px.y + S(7), px.x + S(27), px.y + S(21), Stone);
                    g.Fill(px.x + S(23), px.y + S(14), px.x + S(27), px.y + S(33), StoneDark);
                    g.Fill(px.x + S(19), px.y + S(15), px.x + S(21), px.y + S(25), StoneDark);
                    g.Fill(px.x + S(16), px.y + S(18), px.x + S(24), px.y + S(20), StoneDark);
                }
                else if (roll < 16)
                {
                    // A rubble pile.
                    g.Fill(px.x + S(8), px.y + S(30), px.x + S(32), px.y + S(36), StoneDark);
                    g.Fill(px.x + S(12), px.y + S(12), px.x + S(28), px.y + S(31), Stone);
                    g.Fill(px.x + S(20), px.y + S(7), px.x + S(28), px.y + S(12), Stone);
                    g.Fill(px.x + S(24), px.y + S(7), px.x + S(28), px.y + S(31), StoneDark);
                    g.Fill(px.x + S(16), px.y + S(14), px.x + S(18), px.y + S(29), StoneDark);
                }
                else if (roll < 21)
                {
                    // A dead tree, bare and black.
                    g.Fill(px.x + S(18), px.y + S(12), px.x + S(22), px.y + S(36), DeadWood);
                    g.Fill(px.x + S(10), px.y + S(14), px.x + S(18), px.y + S(17), DeadWood);
                    g.Fill(px.x + S(9), px.y + S(8), px.x + S(12), px.y + S(15), DeadWood);
                    g.Fill(px.x + S(22), px.y + S(19), px.x + S(30), px.y + S(22), DeadWood);
                    g.Fill(px.x + S(28), px.y + S(12), px.x + S(31), px.y + S(20), DeadWood);
                    g.Fill(px.x + S(16), px.y + S(5), px.x + S(19), px.y + S(13), DeadWood);
                }
                else if (roll < 24)
                {
                    // A brazier with a spectral flame.
                    g.Fill(px.x + S(18), px.y + S(26), px.x + S(22), px.y + S(36), Iron);
                    g.Fill(px.x + S(11), px.y + S(22), px.x + S(29), px.y + S(27), Iron);
                    g.Ellipse(px.x + S(13), px.y + S(6), px.x + S(27), px.y + S(25), Flame);
                    g.Ellipse(px.x + S(17), px.y + S(13), px.x + S(23), px.y + S(24), FlameCore);
                }
            }
        }

        /// <summary>
        /// Deep space, toned in large regions and sprinkled with stars, with the occasional crystal
        /// cluster, floating slab or star fleck.
        /// </summary>
        private sealed class RiftSpace : MapBiome
        {
            private static readonly Color32 SpaceA = new Color32(18, 16, 40, 255);
            private static readonly Color32 SpaceB = new Color32(22, 16, 45, 255);
            private static readonly Color32 SpaceC = new Color32(16, 19, 43, 255);
            private static readonly Color32 Star = new Color32(232, 232, 255, 255);
            private static readonly Color32 StarDim = new Color32(120, 124, 186, 255);
            private static readonly Color32 RockTone = new Color32(72, 64, 94, 255);
            private static readonly Color32 RockTop = new Color32(104, 96, 130, 255);
            private static readonly Color32 Shadow = new Color32(10, 10, 26, 255);
            private static readonly Color32 Crystal = new Color32(70, 170, 255, 255);
            private static readonly Color32 CrystalLight = new Color32(184, 232, 255, 255);
            private static readonly Color32 CrystalDark = new Color32(32, 92, 184, 255);

            public override Kind Id { get { return Kind.Rift; } }

            public RiftSpace()
            {
                RoadEdge = new Color32(24, 48, 112, 255);
                RoadLocked = new Color32(52, 92, 168, 255);
                RoadWalked = new Color32(110, 180, 242, 255);
                RoadOpen = new Color32(172, 226, 255, 255);
                Footprint = new Color32(66, 124, 204, 255);
                PlinthEdge = new Color32(22, 36, 88, 255);
                PlinthRim = new Color32(120, 170, 232, 255);
                PlinthTop = new Color32(62, 92, 154, 255);
            }

            public override void DrawGround(MapTileMap.PixelCanvas g, Vector2Int px, int c, int r)
            {
                // Space is big, not busy: one flat tone per 5×4-tile region, with a few static stars.
                int m = 40;
                // Floor of a float division puts negative tiles in their own region: c = -1 gives
                // -1, where integer division would give 0 and stretch region 0 to nine columns.
                uint region = Hash(Mathf.FloorToInt(c / 5f), Mathf.FloorToInt(r / 4f)) % 5u;
                // Region values 0 and 1 get their own tones and 2, 3 and 4 share SpaceA, so three
                // regions in five use the base tone.
                g.Fill(px.x, px.y, px.x + m, px.y + m, region == 0u ? SpaceB : region == 1u ? SpaceC : SpaceA);
                uint hash = Hash(c, r);
                // Zero, one or two stars per tile, chosen by the tile's own hash and not by the
                // region's hash.
                int count = (int)(hash % 3u);
                int t = Mathf.Max(1, S(2));
                for (int i = 0; i < count; i++)
                {
                    // Star positions carry no inset, but the modulo by m - t keeps a t-wide square
                    // fully inside the 40px tile.
                    int x = px.x + (int)((hash >> i * 5 + 2) % (uint)(m - t));
                    int y = px.y + (int)((hash >> i * 4 + 7) % (uint)(m - t));
                    // Since >> binds looser than +, this tests bit i + 11 of the hash, giving a
                    // bright or a dim star for each star in turn.
                    g.Fill(x, y, x + t, y + t, (hash >> i + 11 & 1u) != 0u ? Star : StarDim);
                }
            }

            public override void DrawScenery(MapTileMap.PixelCanvas g, Vector2Int px, Vector2Int cell)
            {
                // Thresholds as percentages: 8 crystal cluster, 7 floating slab, 7 star fleck, and
                // 78 bare plots.
                uint roll = Hash(cell.x, cell.y) % 100u;
                if (roll < 8)
                {
                    // A luminous crystal cluster.
                    Diamond(g, px.x + S(20), px.y + S(4), px.y + S(36), S(7), CrystalDark);
                    Diamond(g, px.x + S(20), px.y + S(6), px.y + S(34), S(5), Crystal);
                    Diamond(g, px.x + S(11), px.y + S(16), px.y + S(36), S(5), CrystalDark);
                    Diamond(g, px.x + S(30), px.y + S(14), px.y + S(36), S(5), Crystal);
                    Diamond(g, px.x + S(18), px.y + S(10), px.y + S(22), S(2), CrystalLight);
                }
                else if (roll < 15)
                {
                    // A floating stone slab with a crystal spire rising out of it.
                    g.Ellipse(px.x + S(11), px.y + S(30), px.x + S(29), px.y + S(36), Shadow);
                    g.Ellipse(px.x + S(7), px.y + S(10), px.x + S(33), px.y + S(27), RockTone);
                    g.Ellipse(px.x + S(10), px.y + S(10), px.x + S(28), px.y + S(19), RockTop);
                    Diamond(g, px.x + S(16), px.y + S(4), px.y + S(14), S(3), Crystal);
                }
                else if (roll < 22)
                {
                    // A lone star fleck.
                    int cx = px.x + S(20), cy = px.y + S(20), arm = S(6), t = Mathf.Max(1, S(2));
                    // The two bars are centred by t / 2 with integer division, so for t = 1 each
                    // bar starts at the centre line, and for t = 2 it starts one pixel before it.
                    g.Fill(cx - arm, cy - t / 2, cx + arm, cy - t / 2 + t, StarDim);
                    g.Fill(cx - t / 2, cy - arm, cx - t / 2 + t, cy + arm, StarDim);
                    // The bright square spans 2t on each axis and is drawn last, so it covers the
                    // crossing of the dim arms.
                    g.Fill(cx - t, cy - t, cx + t, cy + t, Star);
                }
            }
        }
    }
}
