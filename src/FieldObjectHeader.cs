/*
 * Wraps a field object's JSON and script table and passes its movement-blocking, tile-ignoring and
 * editor-hiding flags straight through from the JSON.
 */
using MoonSharp.Interpreter;
using UnityEngine;

public class FieldObjectHeader : BaseHeader<FieldObjectJson>
{
    public bool BlocksMovement => Json.blocksMovement;
    public bool IgnoreTiles => Json.ignoreTiles;
    public bool HideInEditor => Json.hideInEditor;
    
    public FieldObjectHeader(FieldObjectJson json, Script script, Table table)
        : base(json, script, table)
    {
    }
}
