/*
 * Registers field movement assets from the Field Movements folder under the "movement" scope,
 * wrapping each in a MovementHeader.
 */
using MoonSharp.Interpreter;

public class MovementDatabase : LuaAssetDatabase<MovementJson, MovementHeader>
{
    public override string RootPath => "StreamingAssets/Data/Field Movements";

    protected override string Scope => "movement";

    protected override MovementHeader CreateHeader(MovementJson json, Script script, Table table)
    {
        return new MovementHeader(json, script, table);
    }
}
