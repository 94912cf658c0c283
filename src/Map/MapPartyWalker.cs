using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map
{
    // The overworld party. The field's battle sheet (0..3, west-facing) is already a walk cycle,
    // so the members just alternate 2 -> 3 over that road, each behind the one before it.
    //
    // A move with no road to follow gets a hop instead.
    public class MapPartyWalker : MonoBehaviour
    {
        const float FrameWorldSize = 0.25f;        // a battle frame, in units at PPU 32
        const float FrameTiles = 1.65f;            // drawn at this many tiles, 24px of ground over 36
        const float TilesPerSecond = 8.5f;         // the whole party's travel speed
        const float Spacing = 1f;                  // a tile behind each other
        const float StepSeconds = 0.13f;           // one stride
        const float Bob = 0.06f;
        const float HopSeconds = 0.55f;
        const float HopHeight = 1.6f;
        const float ArrivePause = 0.12f;
        const int Order = 160;
        const float RosterCheckSeconds = 0.25f;    // recruiting rebuilds the party, not every frame
        const int IdleFrame = 0;
        const int StrideA = 2, StrideB = 3;
        const float FollowSpeed = 6f;

        MapView view;
        MapTileMap tiles;
        readonly List<SpriteRenderer> members = new List<SpriteRenderer>();
        readonly List<Sprite[]> sheets = new List<Sprite[]>();
        readonly List<SpriteRenderer> shadows = new List<SpriteRenderer>();
        readonly List<Vector3> grounds = new List<Vector3>();
        Sprite shadowSprite;
        string roster;
        float nextRosterCheck;

        public bool IsWalking { get; private set; }
        /// <summary>Where the leader's feet are, for anything that frames the wagon.</summary>
        public Vector3 LeaderPosition { get; private set; }
        public int MemberCount => members.Count;
        /// <summary>Where each fielded member stands — the leader first, in party order. For
        /// whatever has to stand beside them (Tam pulling the cart, Wendall in the scroll box).</summary>
        public System.Collections.Generic.IReadOnlyList<Vector3> MemberGround => grounds;

        public static MapPartyWalker Create(MapView view, MapTileMap tiles)
        {
            // Without a view, tiles or a tile layer there is nothing to attach to, so callers get
            // null.
            if (view == null || tiles == null || tiles.Layer == null) return null;
            var walker = tiles.Layer.gameObject.AddComponent<MapPartyWalker>();
            walker.view = view;
            walker.tiles = tiles;
            walker.BuildMembers();
            return walker;
        }

        /// <summary>
        /// One sprite per recruited member, drawn from the world art rather than a copy of the
        /// player, so recruiting Vex or Wendall puts them on the road too.
        ///
        /// A member is told apart by job AND by look (BigBad's Jole shares the Villager job), and
        /// a recruit — Tam's cart — joins the party later, so the panel is kept and rebuilt when
        /// the roster changes rather than read once at scene start.
        /// </summary>
        void BuildMembers()
        {
            var party = ExpeditionState.Instance?.party?.PartyMembers;
            roster = Roster(party);
            if (party == null) return;

            if (shadowSprite == null) shadowSprite = MakeShadow();
            // The scale stretches a 0.25-unit frame to FrameTiles tiles. For example, with a
            // 1-unit tile: 1.65 × 1 / 0.25 = 6.6.
            float scale = FrameTiles * tiles.Tile / FrameWorldSize;
            // Who travels — the leader and the companions behind them.
            int fielded = ExpeditionState.Instance?.FieldedPartySize ?? 4;
            // The loop stops when the wagon is full, not at the end of the party, so later members
            // past the fielded count are never drawn.
            for (int i = 0; i < party.Count && members.Count < fielded; i++)
            {
                var member = party[i];
                // Members with no job are skipped, and the party index i still names the objects,
                // so names can have gaps.
                if (string.IsNullOrEmpty(member?.currentJob?.jobId)) continue;

                var sheet = PartyArt.BattleSheet(member);
                // Frames 0 through 3 must all exist, because idle and both strides index the sheet
                // directly.
                if (sheet == null || sheet.Length <= 3) continue;

                // A shadow under each, on its own layer so it never changes with the member on it.
                var shadow = new GameObject($"PartyShadow{i}").AddComponent<SpriteRenderer>();
                shadow.transform.SetParent(transform, false);
                shadow.sprite = shadowSprite;
                shadow.sortingOrder = Order - 1;
                shadows.Add(shadow);

                var sr = new GameObject($"PartyMember{i}").AddComponent<SpriteRenderer>();
                sr.transform.SetParent(transform, false);
                sr.transform.localScale = Vector3.one * scale;
                sr.sprite = sheet[IdleFrame];
                sr.flipX = true;
                // The leader starts with the highest order and each later member one less. For
                // example, with 4 fielded the orders are 164, 163, 162 and 161, all above the
                // shadows at 159.
                sr.sortingOrder = Order + (fielded - members.Count);
                members.Add(sr);
                sheets.Add(sheet);
            }
        }

        /// <summary>Job and look together — BigBad's Jole is a Villager who must not reuse Tam's
        /// cart guy's sheet — and how many fit in the wagon, so the panel only trips on a real
        /// change.</summary>
        static string Roster(List<PartyMember> party)
        {
            if (party == null) return string.Empty;
            int fielded = ExpeditionState.Instance?.FieldedPartySize ?? 4;
            // Members are keyed by object identity plus look, not job alone, so two members
            // sharing a job still count as different. The fielded size leads the key so a change
            // in wagon room also triggers a rebuild. A null slot becomes "-", so a roster with
            // gaps still compares stably.
            return fielded + "|" + string.Join(",", party.Select(m =>
                m == null ? "-" : $"{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m)}:{PartyArt.LookKey(m)}"));
        }

        void Update()
        {
            // A rebuild clears the parallel lists that a walk or hop is indexing, so the roster is
            // never checked mid-trip. It is also checked at most every 0.25 s.
            if (IsWalking || Time.unscaledTime < nextRosterCheck) return;
            nextRosterCheck = Time.unscaledTime + RosterCheckSeconds;
            if (Roster(ExpeditionState.Instance?.party?.PartyMembers) != roster) Rebuild();
        }

        void Rebuild()
        {
            foreach (var sr in members) if (sr != null) Destroy(sr.gameObject);
            foreach (var sr in shadows) if (sr != null) Destroy(sr.gameObject);
            members.Clear();
            sheets.Clear();
            shadows.Clear();
            grounds.Clear();
            BuildMembers();

            // They move only when a trip rebuilds their route, so a member standing where the old
            // party sat would look like the new one had been there all along.
            PlaceAtRest(view != null ? view.Map : null);
        }

        Sprite MakeShadow()
        {
            var texture = new Texture2D(32, 12, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[32 * 12];
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f - 16f) / 16f, dy = (y + 0.5f - 6f) / 6f;
                    float d = dx * dx + dy * dy;
                    // Alpha is 90 at the centre and falls to about 45 at the ellipse edge, then is
                    // 0 outside. This gives a soft-edged shadow 32 by 12 pixels.
                    var a = d < 1f ? (byte)(90f * (1f - d * 0.5f)) : (byte)0;
                    pixels[y * 32 + x] = new Color32(0, 0, 0, a);
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            // Pixels per unit is set so the 32-pixel width covers 0.75 of a tile.
            return Sprite.Create(texture, new Rect(0, 0, 32, 12), new Vector2(0.5f, 0.5f), 32f / (0.75f * tiles.Tile));
        }

        /// <summary>Snap the party to where it should be standing. Called whenever the map scene
        /// lays out, which it does after every battle, so walking in never has to guess how the
        /// camera ended up.</summary>
        public void PlaceAtRest(Map map)
        {
            // A walk in progress owns the poses, so a layout during a trip leaves them alone.
            if (IsWalking || members.Count == 0 || map == null) return;

            var trail = TrailInto(map);
            float s = trail.Length;
            for (int i = 0; i < members.Count; i++)
                Pose(i, trail.At(s - i * Spacing), IdleFrame, 0f);
            SortByDepth();
        }

        /// <summary>Where a party arrives: behind the last leg of the line you just walked, so its
        /// feet land in exactly the steps the walk drew.</summary>
        Trail TrailInto(Map map)
        {
            var cells = new List<Vector2>();
            if (map.path == null || map.path.Count == 0)
            {
                // Mid-battle, before any of this ran: start as if walking in along the road.
                var start = tiles.StartCell;
                // Five cells ending on the trailhead give room for up to four followers behind the
                // leader.
                for (int x = start.x - 4; x <= start.x; x++) cells.Add(new Vector2(x, start.y));
                return new Trail(cells);
            }

            var to = map.path[map.path.Count - 1];
            if (map.path.Count >= 2)
            {
                var from = map.path[map.path.Count - 2];
                // With no route, only the two end cells remain, and the trail is a straight line
                // between them.
                var route = tiles.Route(from, to);
                cells.Add(MapTileMap.CellOf(from));
                if (route != null) foreach (var c in route) cells.Add(c);
            }
            else
            {
                // From the opening fight the party sits on the trailhead and walks in.
                cells.AddRange(RoadFromTrailhead(to));
            }
            cells.Add(MapTileMap.CellOf(to));
            return new Trail(cells);
        }

        /// <summary>From the trailhead, through the start of the village road, into a hex.</summary>
        List<Vector2> RoadFromTrailhead(Vector2Int to)
        {
            var cells = new List<Vector2>();
            var route = tiles.StartRoute(to);
            if (route == null)
            {
                var dest = MapTileMap.CellOf(to);
                // Three cells due west of the hex stand in for a road when there is none from the
                // trailhead.
                for (int x = dest.x - 3; x < dest.x; x++) cells.Add(new Vector2(x, dest.y));
                return cells;
            }

            var start = tiles.StartCell;
            for (int x = start.x - 2; x <= start.x; x++) cells.Add(new Vector2(x, start.y));
            foreach (var c in route) cells.Add(c);
            return cells;
        }

        /// <summary>The party is out: freeze it on its last stride. Called as the confirm is
        /// raised, well before the new hex is revealed.</summary>
        public void BeginTrip() { IsWalking = members.Count > 0; }

        /// <summary>Walk the party along where the map says the wagon now is, and wait.</summary>
        public IEnumerator WalkTo(Map map, Vector2Int? from, Vector2Int to)
        {
            // With no one to draw, IsWalking is cleared so a BeginTrip call cannot leave it stuck
            // on.
            if (members.Count == 0) { IsWalking = false; yield break; }
            IsWalking = true;

            var path = from.HasValue ? tiles.Route(from.Value, to) : null;

            // No road that way — a hop, or a hex that is not a neighbour.
            if (from.HasValue && path == null)
            {
                yield return Hop(map, from.Value, to);
            }
            else
            {
                var cells = new List<Vector2>();
                float start;
                if (from.HasValue)
                {
                    // The road into that hex carries them up to the one before it; the rest of
                    // the last leg stays ahead.
                    var prev = PreviousRoad(map, from.Value);
                    cells.AddRange(prev);
                    foreach (var c in path) cells.Add(c);
                    // The last cell of prev is the from cell, so the walk starts with the leader
                    // standing on it and the followers already strung back along the road that led
                    // there, not bunched on one spot.
                    start = new Trail(cells).IndexLength(prev.Count - 1);
                }
                else
                {
                    var start0 = tiles.StartCell;
                    for (int x = start0.x - 4; x <= start0.x; x++) cells.Add(new Vector2(x, start0.y));
                    var toStart = tiles.StartRoute(to);
                    if (toStart != null) foreach (var c in toStart) cells.Add(c);
                    // Index 4 is the trailhead cell itself, the last of the five lead-in cells, so
                    // the followers start on the lead-in behind it.
                    start = new Trail(cells).IndexLength(4);
                }
                cells.Add(MapTileMap.CellOf(to));

                var trail = new Trail(cells);
                float s = start;
                float clock = 0f;
                bool strideA = true;
                while (s < trail.Length)
                {
                    // Capping dt at 0.05 s means a hitch moves the party at most 8.5 × 0.05 ≈ 0.43
                    // tiles in one frame instead of jumping ahead. Unscaled time keeps the walk
                    // going when the game's time scale is changed.
                    float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                    s = Mathf.Min(trail.Length, s + TilesPerSecond * dt);
                    clock += dt;
                    // The clock keeps its remainder past StepSeconds, so strides stay on a fixed
                    // beat however the frames fall.
                    if (clock >= StepSeconds) { clock -= StepSeconds; strideA = !strideA; }

                    // The lift goes from 0 up to Bob and back within each stride. For example,
                    // halfway through a 0.13 s stride it is sin(π/2) × 0.06 = 0.06 tiles.
                    float lift = Mathf.Abs(Mathf.Sin(clock / StepSeconds * Mathf.PI)) * Bob;
                    for (int i = 0; i < members.Count; i++)
                        Pose(i, trail.At(s - i * Spacing), strideA ^ (i % 2 == 1) ? StrideA : StrideB, lift);
                    SortByDepth();
                    view.Scroll?.Follow(LeaderPosition, dt, FollowSpeed);
                    yield return null;
                }
            }

            // Everyone drops to the idle frame on arrival, while the camera keeps catching up
            // during the short pause.
            for (int i = 0; i < members.Count; i++) members[i].sprite = sheets[i][IdleFrame];
            float wait = 0f;
            while (wait < ArrivePause)
            {
                wait += Time.unscaledDeltaTime;
                view.Scroll?.Follow(LeaderPosition, Time.unscaledDeltaTime, FollowSpeed);
                yield return null;
            }

            // IsWalking must be cleared first, or PlaceAtRest returns without doing anything.
            IsWalking = false;
            PlaceAtRest(map);
        }

        /// <summary>The road into a hex, from the hex before it, or, with nothing before it, the
        /// line up from the trailhead that means "walk in".</summary>
        List<Vector2> PreviousRoad(Map map, Vector2Int at)
        {
            var cells = new List<Vector2>();
            // The last visit is used, so a revisited hex takes the road of its latest entry. An
            // index of 0 or -1 falls back to the trailhead.
            int i = map.path.LastIndexOf(at);
            if (i >= 1)
            {
                var prev = map.path[i - 1];
                var route = tiles.Route(prev, at);
                cells.Add(MapTileMap.CellOf(prev));
                if (route != null) foreach (var c in route) cells.Add(c);
            }
            else
            {
                cells.AddRange(RoadFromTrailhead(at));
            }
            cells.Add(MapTileMap.CellOf(at));
            return cells;
        }

        IEnumerator Hop(Map map, Vector2Int from, Vector2Int to)
        {
            var start = MapTileMap.CellOf(from);
            var end = MapTileMap.CellOf(to);
            var starts = new List<Vector2>();
            for (int i = 0; i < members.Count; i++) starts.Add(Vector2.Lerp(start, start - Vector2.right, i * Spacing));

            float elapsed = 0f;
            // Each member leaves 0.08 s after the one ahead, and the loop runs until the last one
            // lands. For example, with four members: 0.55 + 3 × 0.08 = 0.79 s.
            float total = HopSeconds + (members.Count - 1) * 0.08f;
            while (elapsed < total)
            {
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                for (int i = 0; i < members.Count; i++)
                {
                    float k = Mathf.Clamp01((elapsed - i * 0.08f) / HopSeconds);
                    var dest = Vector2.Lerp(end, end - Vector2.right, i * Spacing);
                    var at = Vector2.Lerp(starts[i], dest, k);
                    // The height is 4·h·k·(1−k), which is 0 at take-off and landing and peaks at
                    // 1.6 tiles at k = 0.5.
                    Pose(i, at, k > 0f && k < 1f ? StrideA : IdleFrame, 4f * HopHeight * k * (1f - k));
                }
                SortByDepth();
                view.Scroll?.Follow(LeaderPosition, Time.unscaledDeltaTime, FollowSpeed);
                yield return null;
            }
        }

        /// <summary>Nearer the camera draws over whoever is behind them. The leader walks first, so
        /// the wagon overlaps its own rear, which is what a column of people does.</summary>
        void SortByDepth()
        {
            var order = Enumerable.Range(0, Mathf.Min(members.Count, grounds.Count))
                .OrderByDescending(i => grounds[i].y).ThenByDescending(i => i).ToList();
            // This overrides the build-time order every time the party is posed, so the orders set
            // while building only hold until the first pose.
            for (int i = 0; i < order.Count; i++) members[order[i]].sortingOrder = Order + i;
        }

        void Pose(int i, Vector2 cell, int frame, float liftTiles)
        {
            var world = tiles.CellWorld(cell);
            float tile = tiles.Tile;

            // The line is the last three tiles in, and a fight frame holds its feet clear of the
            // sprite's bottom edge — so the cell's own centre, in any frame, sits on the road.
            float footY = world.y - 0.22f * tile;

            var sr = members[i];
            // The frame is clamped to the sheet, so a short sheet shows its last frame instead of
            // throwing.
            sr.sprite = sheets[i][Mathf.Clamp(frame, 0, sheets[i].Length - 1)];
            float half = FrameTiles * tile * 0.5f;
            sr.transform.position = new Vector3(world.x, footY + half - 0.099f * tile + liftTiles * tile, world.z - 0.2f);
            shadows[i].transform.position = new Vector3(world.x, footY, world.z - 0.15f);

            while (grounds.Count <= i) grounds.Add(world);
            grounds[i] = world;
            if (i == 0) LeaderPosition = world;
        }

        void OnDestroy()
        {
            // The shadow texture was made at runtime and belongs to this component, so it is
            // destroyed along with the sprite.
            if (shadowSprite == null) return;
            Destroy(shadowSprite.texture);
            Destroy(shadowSprite);
        }

        /// <summary>Path positions for the column, so walking around a corner bends cleanly rather
        /// than clipping across it.</summary>
        sealed class Trail
        {
            public float Length { get; }
            public Trail(List<Vector2> points)
            {
                this.points = points;
                float total = 0f;
                lengths.Add(0f);
                for (int i = 1; i < points.Count; i++)
                {
                    total += Vector2.Distance(points[i - 1], points[i]);
                    lengths.Add(total);
                }
                Length = total;
            }

            public Vector2 At(float s)
            {
                if (points.Count == 0) return Vector2.zero;
                // Distances before the start clamp to the first point, and distances past the end
                // clamp to the last point after the loop.
                if (s <= 0f) return points[0];
                for (int i = 1; i < points.Count; i++)
                {
                    if (s > lengths[i]) continue;
                    float seg = lengths[i] - lengths[i - 1];
                    // A zero-length segment returns its end point instead of dividing by zero.
                    float k = seg > 0 ? (s - lengths[i - 1]) / seg : 1f;
                    return Vector2.Lerp(points[i - 1], points[i], k);
                }
                return points[points.Count - 1];
            }

            /// What to credit the column with once it has walked INTO a given cell: that cell's
            /// arc length, so the cart is already standing on it.
            public float IndexLength(int index) => lengths[Mathf.Clamp(index, 0, lengths.Count - 1)];

            readonly List<Vector2> points;
            readonly List<float> lengths = new List<float>();
        }
    }
}
