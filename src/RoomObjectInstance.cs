using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// One placed field object in a room. Its data is a copy of the catalogue row's defaults, taken at
/// construction and owned afterwards; the row itself is never written.
/// </summary>
public class RoomObjectInstance
{
    /// <summary>The canonical catalogue row. Shared; never mutated.</summary>
    public FieldObjectHeader Header { get; }
    public bool isFormation;
    public string spriteId;
    public string moverId;

    public int x, y;

    private Facing _facing;

    public Vector3Int Cell => new Vector3Int(x, y, 0);

    /// <summary>
    /// -1 means no room has been assigned yet.
    /// </summary>
    public int roomIndex = -1, spawnRoomIndex = -1;

    /// <summary>Mutable per-instance state. Initialised to a copy of the row's defaultData on construction.</summary>
    public Dictionary<string, object> Data { get; set; }

    public RoomObjectInstance(string fieldObjectId)
    {
        // An unknown id leaves Header null. The null checks below then give empty Data and a null
        // hook lookup.
        Header = GameDatabase.Instance.GetFieldObject(fieldObjectId);
        Data = new Dictionary<string, object>();
        // Copies the entries into a new dictionary. Later writes to Data never touch defaultData,
        // though object values inside it stay shared.
        if (Header?.Json?.defaultData != null)
            foreach (var kvp in Header.Json.defaultData) Data[kvp.Key] = kvp.Value;
    }

    /// <summary>The object's script global with this name, or null if the object has no script table.</summary>
    public DynValue GetHookFunction(string hookName) => Header?.Table?.Get(hookName);
}
