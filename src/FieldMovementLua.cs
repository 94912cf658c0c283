/*
 * Connects a movement definition's Lua script to the floor grid. InvokeGetNextCell passes this
 * object, a wrapped room object and the current cell to the script's GetNextCell function and
 * reads back a cell. Scripts can call IsCellWalkable on the object they receive to query the floor
 * controller.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;

[MoonSharpUserData]
public class FieldMovementLua
{
    private readonly MovementHeader header;

    public FieldMovementLua(MovementHeader def)
    {
        header = def;
    }
    
    public (int, int) InvokeGetNextCell(RoomObjectInstance obj, int px, int py)
    {
        RoomObjectLua objLua = new RoomObjectLua(obj);
        
        DynValue fn = header.Table.Get("GetNextCell");
        DynValue v = header.Script.Call(fn, new[] { 
            DynValue.FromObject(header.Script, this),
            DynValue.FromObject(header.Script, objLua), 
            DynValue.NewNumber(px), 
            DynValue.NewNumber(py)
        });
        
        // GetNextCell must return two numbers; each is cast to int, which truncates toward zero,
        // so 2.7 becomes 2.
        return ((int)v.Tuple[0].Number, (int)v.Tuple[1].Number);
    }

    public bool IsCellWalkable(int x, int y, RoomObjectLua ignore = null)
    {
        HashSet<RoomObjectInstance> ignoreSet = null;
        bool ignoreIsFormation = false;

        if (ignore != null)
        {
            // The floor controller leaves the ignored object out of its occupancy check and is
            // also told whether that object is a formation.
            ignoreSet = new HashSet<RoomObjectInstance> { ignore.instance };
            ignoreIsFormation = ignore.instance.isFormation;
        }
        
        return FloorController.Instance.IsCellWalkable(x, y, ignoreSet, ignoreIsFormation);
    }
}
