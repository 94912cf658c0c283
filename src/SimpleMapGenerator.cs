/*
 * Builds procedural room layouts as a grid of floor and wall flags plus a list of field objects to
 * spawn, and paints such a grid onto Unity tilemaps. Each generator fills a GeneratedMap's floors,
 * picks exits, sets the player spawn and places objects, drawing every random choice from
 * ExpeditionRNG, so results follow that generator's state. Generate and GenerateBar finish with
 * EnsureClearPaths, which strips crates from the shortest floor route between the spawn and each
 * exit or key object. The floors array is indexed [x, y] with y growing downward, while objects
 * and playerSpawn store y negated to match tilemap rows, so code moving between the two flips the
 * sign. BuildTilemap and BuildCollisionTilemap read a finished map and place cached one-colour
 * tiles at (x, -y).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Tilemaps;

public static class SimpleMapGenerator
{
    /// <summary>
    /// Four orthogonal steps used by both searches; there are no diagonal moves, so two floors
    /// touching only at a corner are not connected.
    /// </summary>
    static readonly Vector2Int[] Neighbours =
    {
        new Vector2Int(1,0), new Vector2Int(-1,0),
        new Vector2Int(0,1), new Vector2Int(0,-1)
    };

    /// <summary>
    /// Result of a generator. floors is width by height and indexed [x, y]; exits hold grid
    /// coordinates, while playerSpawn and each object's y are negated, e.g. grid tile (3,5) is
    /// stored on an object as x 3, y -5.
    /// </summary>
    public class GeneratedMap
    {
        public int width;
        public int height;
        public bool[,] floors;
        public List<Vector2Int> exits = new List<Vector2Int>();
        public Vector2Int playerSpawn;
        public List<FieldObjectSpawnJson> objects = new List<FieldObjectSpawnJson>();
        public UnityEngine.Color floorColor = UnityEngine.Color.blue;
        public UnityEngine.Color wallColor = UnityEngine.Color.black;
    }

    /// <summary>
    /// Breadth-first flood from start across floor tiles, stopping as soon as end is dequeued. The
    /// start tile is marked without a floor check, but end is only reached if it is floor or equals
    /// start. Tiles are marked on enqueue, so each enters the queue at most once.
    /// </summary>
    static bool PathExists(bool[,] floors, Vector2Int start, Vector2Int end)
    {
        int w = floors.GetLength(0);
        int h = floors.GetLength(1);
        var visited = new bool[w, h];
        var q = new Queue<Vector2Int>();
        q.Enqueue(start);
        visited[start.x, start.y] = true;
        while (q.Count > 0)
        {
            var cur = q.Dequeue();
            if (cur == end) return true;
            foreach (var d in Neighbours)
            {
                int nx = cur.x + d.x;
                int ny = cur.y + d.y;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                if (visited[nx, ny]) continue;
                if (!floors[nx, ny]) continue;
                visited[nx, ny] = true;
                q.Enqueue(new Vector2Int(nx, ny));
            }
        }
        return false;
    }
    /// <summary>
    /// Carves an L-shaped corridor: it closes the x gap one tile at a time, then the y gap, setting
    /// each tile it passes to floor. From (1,4) to (8,8) it floors (1,4) through (8,4), then (8,5)
    /// through (8,8). Both points must lie inside the array.
    /// </summary>
    static void CarvePath(bool[,] floors, Vector2Int from, Vector2Int to)
    {
        var current = from;
        while (current != to)
        {
            floors[current.x, current.y] = true;

            if (current.x < to.x) current.x++;
            else if (current.x > to.x) current.x--;
            else if (current.y < to.y) current.y++;
            else if (current.y > to.y) current.y--;
        }

        // The loop stops on arriving at the destination before marking it, so the destination is
        // floored here.
        floors[to.x, to.y] = true;
    }
    /// <summary>
    /// True when pos is on or orthogonally beside a reserved tile, that is Manhattan distance at
    /// most 1; a diagonal neighbour is at distance 2 and does not count.
    /// </summary>
    static bool IsNear(HashSet<Vector2Int> reserved, Vector2Int pos)
    {
        foreach (var r in reserved)
        {
            if (Mathf.Abs(r.x - pos.x) + Mathf.Abs(r.y - pos.y) <= 1)
                return true;
        }

        return false;
    }
    
    /// <summary>
    /// Same breadth-first search as PathExists, but it records each tile's parent so the route can
    /// be rebuilt. Because the search is breadth-first, the list is a shortest route in steps,
    /// running from start to end inclusive; null means end is not reachable over floors.
    /// </summary>
    static List<Vector2Int> FindPath(bool[,] floors, Vector2Int start, Vector2Int end)
    {
        int w = floors.GetLength(0);
        int h = floors.GetLength(1);

        var visited = new bool[w, h];
        var parent = new Dictionary<Vector2Int, Vector2Int>();
        var q = new Queue<Vector2Int>();

        q.Enqueue(start);
        visited[start.x, start.y] = true;

        while (q.Count > 0)
        {
            var cur = q.Dequeue();

            if (cur == end)
            {
                // reconstruct path
                var path = new List<Vector2Int>();
                var step = cur;

                // Walks parent links back from the end; every tile on the route other than start
                // got a parent when it was enqueued.
                while (step != start)
                {
                    path.Add(step);
                    step = parent[step];
                }

                path.Add(start);
                // The list was built end-first, so reversing puts start at index 0 and the target
                // last.
                path.Reverse();
                return path;
            }

            foreach (var d in Neighbours)
            {
                int nx = cur.x + d.x;
                int ny = cur.y + d.y;

                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                if (visited[nx, ny]) continue;
                if (!floors[nx, ny]) continue;

                visited[nx, ny] = true;
                var next = new Vector2Int(nx, ny);
                parent[next] = cur;
                q.Enqueue(next);
            }
        }

        return null; // no path found
    }
    /// <summary>
    /// Crates are objects, not walls, so FindPath ignores them; this removes any crate lying on the
    /// one chosen shortest route from spawn to each exit, formation spawner or recruit, and leaves
    /// every other crate in place.
    /// </summary>
    static void EnsureClearPaths(GeneratedMap map)
    {
        // playerSpawn keeps y negated, so it is flipped back to a grid tile for the search; e.g.
        // (7,-7) becomes (7,7).
        var spawn = new Vector2Int(
            map.playerSpawn.x,
            -map.playerSpawn.y
            );

        var targets = new List<Vector2Int>(map.exits);

        MapGenerationDebugLogger.Log(
            $"Ensuring clear paths from spawn {spawn} to {targets.Count} exit/object targets."
            );

        foreach (var obj in map.objects)
        {
            if (obj.fieldObjectId == "formation_spawner" || obj.fieldObjectId == "recruit")
            {
                // Object y is stored negated, so it is flipped back to grid form just like the
                // spawn.
                targets.Add(new Vector2Int(obj.x, -obj.y));
                MapGenerationDebugLogger.Log(
                    $"Tracking path target for {obj.fieldObjectId} at ({obj.x},{obj.y})"
                    );
            }
        }

        foreach (var target in targets)
        {
            var path = FindPath(map.floors, spawn, target);

            // An unreachable target is only logged; no floor is carved here, so that target stays
            // cut off.
            if (path == null)
            {
                MapGenerationDebugLogger.Log(
                    $"No valid path found from {spawn} to {target}; skipping crate clearance."
                    );
                continue;
            }

            int removed = 0;

            // Skip spawn and target tiles
            for (int i = 1; i < path.Count - 1; i++)
            {
                var p = path[i];

                int before = map.objects.Count;

                // Crates are matched against the negated path y, undoing the flip made when the
                // targets were collected.
                map.objects.RemoveAll(o =>
                    o.fieldObjectId == "crate" &&
                    o.x == p.x &&
                    o.y == -p.y
                );

                removed += before - map.objects.Count;
            }

            MapGenerationDebugLogger.Log(
                $"Path from {spawn} to {target} length {path.Count}, crates cleared: {removed}."
                );

        }
    }

    /// <summary>
    /// Cavern generator for expedition rooms. Order matters: the walk must finish before exits test
    /// connectivity, and exits, connectors, spawn and squads must be in connectorPositions before
    /// crates are placed, since crates are kept one tile clear of them.
    /// </summary>
    public static GeneratedMap Generate(int width = 16, int height = 16, int roomNumber = 1)
    {
        var map = new GeneratedMap
        {
            width = width,
            height = height,
            floors = new bool[width, height]
        };

        MapGenerationDebugLogger.StartSession(
            "SimpleMapGenerator.Generate",
            width,
            height,
            roomNumber
            );
        FormationPools.ResetUniqueAct1();

        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                map.floors[x, y] = false;

        var walker = new Vector2Int(width / 2, height / 2);

        // Create large cavern via random walk
        int iterations = width * height * 2;

        MapGenerationDebugLogger.Log(
            $"Random walk starting at {walker} for {iterations} iterations."
            );

        // The walk starts at the centre and runs width*height*2 steps, 512 on a 16x16 map,
        // flooring each tile before moving. Clamping to 1..size-2 keeps it off the outer ring, so
        // the border stays wall except where exits are opened later.
        for (int i = 0; i < iterations; i++)
        {
            map.floors[walker.x, walker.y] = true;

            switch (ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 0, 4))
            {
                case 0: walker.x = Mathf.Clamp(walker.x + 1, 1, width - 2); break;
                case 1: walker.x = Mathf.Clamp(walker.x - 1, 1, width - 2); break;
                case 2: walker.y = Mathf.Clamp(walker.y + 1, 1, height - 2); break;
                case 3: walker.y = Mathf.Clamp(walker.y - 1, 1, height - 2); break;
            }
        }

        // Decide how many exits
        var exitCounts = new[] { 4 };
        // exitCounts has a single entry, so any valid index gives an exitCount of 4.
        int exitCount = exitCounts[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 0, exitCounts.Length)];
        MapGenerationDebugLogger.Log($"Exit count selected: {exitCount}");

        var chosenExits = new HashSet<Vector2Int>();
        var connectorPositions = new HashSet<Vector2Int>();

        // Candidates are drawn until the set holds that many distinct tiles; a repeat adds nothing
        // and the loop draws again. Side 0 picks row 0, side 1 the last row, side 2 the last
        // column and any other value column 0.
        while (chosenExits.Count < exitCount)
        {
            int side = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 0, 4);
            Vector2Int candidate = side switch
            {
                0 => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1), 0),
                1 => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1), height - 1),
                2 => new Vector2Int(width - 1, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)),
                _ => new Vector2Int(0, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1))
            };
            chosenExits.Add(candidate);
            MapGenerationDebugLogger.Log($"Exit candidate chosen on side {side}: {candidate}");
        }
        
        var mapCenter = new Vector2Int(width / 2, height / 2);

        foreach (var exit in chosenExits)
        {
            // Ensure exit tile
            map.floors[exit.x, exit.y] = true;

            // Create exactly one interior connector tile
            Vector2Int connector =
                exit.x == 0          ? new Vector2Int(1, exit.y) :
                exit.x == width - 1  ? new Vector2Int(width - 2, exit.y) :
                exit.y == 0          ? new Vector2Int(exit.x, 1) :
                /* top wall */        new Vector2Int(exit.x, height - 2);

            // The connector is the tile one step inward from the exit, e.g. exit (0,5) gives (1,5)
            // and exit (9,15) on a 16-high map gives (9,14).
            map.floors[connector.x, connector.y] = true;
            // Both exit and connector go into connectorPositions so crates stay off them and off
            // their neighbours.
            connectorPositions.Add(exit);
            connectorPositions.Add(connector);

            // Check path BEFORE carving
            bool pathExists = PathExists(map.floors, mapCenter, exit);
            MapGenerationDebugLogger.Log(
                $"Exit {exit} with inside {connector}, path to center exists: {pathExists}"
                );

            // Carve if needed
            if (!pathExists)
                CarvePath(map.floors, connector, mapCenter);

            // map.exits stores the grid tile, while the matching door object below takes the
            // negated y.
            map.exits.Add(exit);

            map.objects.Add(new FieldObjectSpawnJson
            {
                x = exit.x,
                y = -exit.y,
                fieldObjectId = "exit",
                fieldSprite  = "door",
                fieldMovement = ""
            });
        }
        
        // Spawn is ((w-1)/2, -(h-1)/2), e.g. (7,-7) on 16x16, one tile up and left of mapCenter
        // (8,8); its grid form is added for the crate spacing check.
        map.playerSpawn = new Vector2Int((width - 1) / 2, -(height - 1) / 2);
        connectorPositions.Add(new Vector2Int(map.playerSpawn.x, -map.playerSpawn.y));
        MapGenerationDebugLogger.Log(
            $"Player spawn set to {map.playerSpawn} (tilemap oriented)."
            );
        
        // Room 1 gets one squad; any other room number gets three.
        int enemyCount = roomNumber == 1 ? 1 : 3;
        MapGenerationDebugLogger.Log($"Spawning {enemyCount} enemy formations.");

        for (int i = 0; i < enemyCount; i++)
        {
            Vector2Int pos;
            // Rejection sampling: positions are redrawn until the tile is floor, holds no object
            // and is not the spawn; occupancy compares an object's y with the negated candidate y.
            do
            {
                pos = new Vector2Int(
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1),
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)
                );
            }
            // Squads only need an empty floor tile other than the spawn. Unlike crates, they may
            // sit next to an exit or the spawn.
            while (!map.floors[pos.x, pos.y]
                   || map.objects.Exists(o => o.x == pos.x && o.y == -pos.y)
                   || pos == new Vector2Int(map.playerSpawn.x, -map.playerSpawn.y));

            var formationChoice = FormationPools.GetRandomAct1Formation(roomNumber);
            var formationId = formationChoice.formationId;
            MapGenerationDebugLogger.Log($"Enemy {i + 1} chosen formation {formationId} at {pos}.");

            // The spawner's data holds a one-entry "formations" list carrying the chosen formation
            // id with its exp and jp values.
            var obj = new FieldObjectSpawnJson
            {
                x = pos.x,
                y = -pos.y,
                fieldObjectId = "formation_spawner",
                fieldSprite = "soldier",
                fieldMovement = "chaser",
                data = new Dictionary<string, object>
                {
                    ["formations"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            { "fieldObjectId", formationId },
                            { "exp", formationChoice.exp },
                            { "jp",  formationChoice.jp }
                        }
                    }
                }
            };

            map.objects.Add(obj);
            // Squad tiles join connectorPositions, so crates are kept off them and off the tiles
            // beside them.
            connectorPositions.Add(pos);
        }
        
        // Crate count comes from NextInt with bounds 2 and 6 on the map stream.
        int crateCount = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 2, 6);
        MapGenerationDebugLogger.Log($"Spawning {crateCount} crate decorations.");
        for (int i = 0; i < crateCount; i++)
        {
            Vector2Int pos;
            do
            {
                pos = new Vector2Int(
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1),
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)
                );
            }
            // Crates also reject any tile on or beside an exit, connector, the spawn or a squad,
            // and are redrawn until a tile passes all three tests.
            while (!map.floors[pos.x, pos.y]
                   || map.objects.Exists(o => o.x == pos.x && o.y == -pos.y)
                   || IsNear(connectorPositions, pos));

            var crate = new FieldObjectSpawnJson
            {
                x = pos.x,
                y = -pos.y, // keep using your tilemap-style inversion
                fieldObjectId = "crate",
                fieldSprite = "crate",
                fieldMovement = "", // static
                data = null         // no scripted behavior
            };

            map.objects.Add(crate);
            MapGenerationDebugLogger.Log($"Crate decoration placed at {pos}.");

        }
        // Runs after every crate exists, so any crate sitting on a route to an exit or squad is
        // seen and removed.
        EnsureClearPaths(map);
        MapGenerationDebugLogger.LogMapSummary(map, "Simple map generation complete");
        return map;
    }

    /// <summary>
    /// Fixed room: the border ring is wall, the whole interior is floor, and a single exit opens in
    /// the middle of row height-1; the floor colour is brown instead of the default blue.
    /// </summary>
    public static GeneratedMap GenerateBar(int width = 16, int height = 16)
    {
        var map = new GeneratedMap
        {
            width = width,
            height = height,
            floors = new bool[width, height],
            floorColor = new UnityEngine.Color(0.45f, 0.27f, 0.18f)
        };
        MapGenerationDebugLogger.StartSession("SimpleMapGenerator.GenerateBar", width, height);

        // Fill with floors
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                map.floors[x, y] = x > 0 && y > 0 && x < width - 1 && y < height - 1;

        // Bar exit at bottom center
        var exit = new Vector2Int(width / 2, height - 1);
        // The exit lies in the border ring, so it is floored explicitly; the tile inside it is
        // already interior floor, so no connector or carving is needed.
        map.floors[exit.x, exit.y] = true;
        map.exits.Add(exit);
        MapGenerationDebugLogger.Log($"Bar exit placed at {exit}.");

        // The door uses id "bar_exit" rather than "exit", with y negated like every other object.
        map.objects.Add(new FieldObjectSpawnJson
        {
            x = exit.x,
            y = -exit.y,
            fieldObjectId = "bar_exit",
            fieldSprite = "door",
            fieldMovement = ""
        });
        
        // Player spawn center
        map.playerSpawn = new Vector2Int((width - 1) / 2, -(height - 1) / 2);

        var reserved = new HashSet<Vector2Int>();
        reserved.Add(exit);
        reserved.Add(new Vector2Int(exit.x, exit.y - 1)); // inside above exit
        reserved.Add(new Vector2Int(map.playerSpawn.x, -map.playerSpawn.y));

        // No spawners or recruits are placed, so the exit is the only path target checked here.
        EnsureClearPaths(map);
        
        
        MapGenerationDebugLogger.LogMapSummary(map, "Bar map generation complete");
        return map;
    }

    /// <summary>
    /// Recruit room: open interior, four border exits, one enemy squad and, when the job list
    /// allows, two recruit candidates with different jobs. Placement here tests exact membership in
    /// reserved rather than IsNear, so objects may sit right beside exits, connectors or the spawn.
    /// </summary>
    public static GeneratedMap GenerateRecruitMap(int width = 16, int height = 16)
        {
            var map = new GeneratedMap
            {
                width = width,
                height = height,
                floors = new bool[width, height]
            };

            // Reset unique pool
            FormationPools.ResetUniqueAct1();
            MapGenerationDebugLogger.StartSession("SimpleMapGenerator.GenerateRecruitMap", width, height);

            // --- Fill interior with floors ---
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    map.floors[x, y] = x > 0 && y > 0 && x < width - 1 && y < height - 1;

            // --- Choose 4 random exits on the outer walls ---
            int exitCount = 4;

            HashSet<Vector2Int> exits = new HashSet<Vector2Int>();
            MapGenerationDebugLogger.Log($"Recruit map exit count: {exitCount}");

            // Same side-based draw as Generate, repeated until four distinct exit tiles exist.
            while (exits.Count < exitCount)
            {
                int side = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 0, 4);
                Vector2Int candidate = side switch
                {
                    0 => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1), 0),
                    1 => new Vector2Int(ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1), height - 1),
                    2 => new Vector2Int(width - 1, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)),
                    _ => new Vector2Int(0, ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1))
                };
                exits.Add(candidate);
                MapGenerationDebugLogger.Log($"Recruit map exit candidate side {side}: {candidate}");
            }
            
            var mapCenter = new Vector2Int(width / 2, height / 2);

            // reserved tiles MUST be defined before this loop
            HashSet<Vector2Int> reserved = new HashSet<Vector2Int>();

            foreach (var exit in exits)
            {
                // Ensure exit tile
                map.floors[exit.x, exit.y] = true;

                // Create single interior connector tile
                Vector2Int connector =
                    exit.x == 0         ? new Vector2Int(1, exit.y) :
                    exit.x == width - 1 ? new Vector2Int(width - 2, exit.y) :
                    exit.y == 0         ? new Vector2Int(exit.x, 1) :
                    /* top wall */       new Vector2Int(exit.x, height - 2);

                // Connector is the inward neighbour of the exit, chosen the same way as in
                // Generate.
                map.floors[connector.x, connector.y] = true;

                bool pathExists = PathExists(map.floors, mapCenter, exit);
                MapGenerationDebugLogger.Log(
                    $"Recruit map exit {exit} inside {connector}, path to center exists: {pathExists}"
                    );

                // Carve only if exit blocks path
                if (!pathExists)
                    CarvePath(map.floors, connector, mapCenter);

                map.exits.Add(exit);
                map.objects.Add(new FieldObjectSpawnJson
                {
                    x = exit.x,
                    y = -exit.y,
                    fieldObjectId = "exit",
                    fieldSprite  = "door",
                    fieldMovement = ""
                });
                    
                // Exit and connector are reserved so the squad and recruits cannot land on them.
                reserved.Add(exit);
                reserved.Add(connector);
            }

            // --- Player spawn center ---
            map.playerSpawn = new Vector2Int(width / 2, -height / 2);
            // Spawn here is (w/2, -h/2), e.g. (8,-8) on 16x16, which matches mapCenter, unlike the
            // (w-1)/2 used by the other two generators.
            reserved.Add(new Vector2Int(map.playerSpawn.x, -map.playerSpawn.y));
            MapGenerationDebugLogger.Log($"Recruit map player spawn set to {map.playerSpawn}.");

            // --- Spawn enemy formation ---
            Vector2Int epos;
            do
            {
                epos = new Vector2Int(
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1),
                    ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)
                );
            }
            // Redrawn until the tile is floor, unoccupied (objects compared on negated y) and not
            // in reserved.
            while (!map.floors[epos.x, epos.y]
                   || map.objects.Exists(o => o.x == epos.x && o.y == -epos.y)
                   || reserved.Contains(epos));

            // Draws with room number 1, since this generator takes no room number.
            var enemyFormation =
                FormationPools.GetRandomAct1Formation(1);
            MapGenerationDebugLogger.Log(
                $"Recruit map enemy formation {enemyFormation.formationId} at {epos}."
                );

            map.objects.Add(new FieldObjectSpawnJson
            {
                x = epos.x,
                y = -epos.y,
                fieldObjectId = "formation_spawner",
                fieldSprite="soldier",
                fieldMovement = "chaser",
                data = new Dictionary<string, object>
                {
                    ["formations"] = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            { "fieldObjectId", enemyFormation.formationId },
                            { "exp", enemyFormation.exp },
                            { "jp",  enemyFormation.jp }
                        }
                    }
                }
            });

            // Reserving the squad tile keeps both recruits off it.
            reserved.Add(epos);
            
            // --- Spawn 1–2 recruit candidates ---
            var allJobs = new List<JobJson>(GameDatabase.Instance.GetAll<JobJson>());
            // The leader is PartyMembers[0], so the party must have at least one member.
            // Lower-casing both sides makes the removal case-insensitive, e.g. "Knight" and
            // "knight" both drop.
            string leaderJob = ExpeditionState.Instance.party.PartyMembers[0].currentJob.jobId.ToLowerInvariant();
            allJobs.RemoveAll(j => j.id.ToLowerInvariant() == leaderJob);

            // With fewer than two jobs left, no recruit is placed at all, not even one.
            if (allJobs.Count >= 2)
            {
                var jobA = allJobs[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, allJobs.Count)];
                // Removing jobA before the second draw makes jobB a different job.
                allJobs.Remove(jobA);

                var jobB = allJobs[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, allJobs.Count)];

                Vector2Int r1;
                do
                {
                    r1 = new Vector2Int(
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1),
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)
                    );
                }
                while (!map.floors[r1.x, r1.y]
                       || map.objects.Exists(o => o.x == r1.x && o.y == -r1.y)
                       || reserved.Contains(r1));

                // r1 is reserved before r2 is drawn, so the second candidate cannot share its
                // tile.
                reserved.Add(r1);
                MapGenerationDebugLogger.Log($"Recruit candidate A {jobA.id} placed at {r1}.");

                Vector2Int r2;
                do
                {
                    r2 = new Vector2Int(
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, width - 1),
                        ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Map, 1, height - 1)
                    );
                }
                while (!map.floors[r2.x, r2.y]
                       || map.objects.Exists(o => o.x == r2.x && o.y == -r2.y)
                       || reserved.Contains(r2)
                       || r2 == r1);

                reserved.Add(r2);
                MapGenerationDebugLogger.Log($"Recruit candidate B {jobB.id} placed at {r2}.");
                
                // --- Place recruit candidates as field objects ---
                map.objects.Add(new FieldObjectSpawnJson
                {
                    x = r1.x,
                    y = -r1.y,
                    fieldObjectId = "recruit",
                    fieldSprite = jobA.id,   // sprite equals job ID
                    fieldMovement = "",
                    data = new Dictionary<string, object>
                    {
                        { "jobId", jobA.id }
                    }
                });

                // Each recruit uses its job id both as the sprite name and as the "jobId" data
                // entry.
                map.objects.Add(new FieldObjectSpawnJson
                {
                    x = r2.x,
                    y = -r2.y,
                    fieldObjectId = "recruit",
                    fieldSprite = jobB.id,
                    fieldMovement = "",
                    data = new Dictionary<string, object>
                    {
                        { "jobId", jobB.id }
                    }
                });
          
            }

            MapGenerationDebugLogger.LogMapSummary(map, "Recruit map generation complete");
            return map;
        }


    /// <summary>
    /// Paints every grid cell, using the floor-colour tile for floor and the wall-colour tile
    /// otherwise, at cell (x, -y) so grid row 0 becomes the top row. A null map or tilemap leaves
    /// everything unchanged.
    /// </summary>
    public static void BuildTilemap(GeneratedMap map, Tilemap target)
    {
        if (map == null || target == null)
            return;

        // Cache tiles once
        Tile floorTile = CreateColorTile(map.floorColor);
        Tile wallTile  = CreateColorTile(map.wallColor);

        for (int x = 0; x < map.width; x++)
        {
            for (int y = 0; y < map.height; y++)
            {
                var tile = map.floors[x, y] ? floorTile : wallTile;
                target.SetTile(new Vector3Int(x, -y, 0), tile);
            }
        }
    }
    /// <summary>
    /// Tiles keyed by colour are kept for all later calls, so maps that share a colour share one
    /// Tile, texture and sprite.
    /// </summary>
    static readonly Dictionary<Color, Tile> colorTileCache = new Dictionary<Color, Tile>();

    /// <summary>
    /// Returns the cached tile for a colour or builds one: a 1x1 point-filtered texture wrapped in
    /// a sprite with a centred pivot and one pixel per unit, so the sprite spans one unit.
    /// </summary>
    public static Tile CreateColorTile(Color color)
    {
        if (colorTileCache.TryGetValue(color, out var cached))
            return cached;

        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, color);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        // Apply uploads the SetPixel change to the texture; without it the new pixel colour would
        // not be shown.
        tex.Apply();

        var sprite = Sprite.Create(
            tex,
            new Rect(0, 0, 1, 1),
            Vector2.one * 0.5f,
            1f
            );

        var tile = ScriptableObject.CreateInstance<Tile>();
        tile.sprite = sprite;

        colorTileCache[color] = tile;
        return tile;
    }
    
    /// <summary>
    /// Places the wall tile only on non-floor cells; floor cells are not touched, so any tile
    /// already there stays in the target.
    /// </summary>
    public static void BuildCollisionTilemap(GeneratedMap map, Tilemap target)
    {
        if (map == null || target == null)
            return;

        Tile wallTile = CreateColorTile(map.wallColor);

        for (int x = 0; x < map.width; x++)
        {
            for (int y = 0; y < map.height; y++)
            {
                if (!map.floors[x, y])
                {
                    target.SetTile(new Vector3Int(x, -y, 0), wallTile);
                }
            }
        }
    }

}
