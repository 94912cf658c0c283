using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// Lua-facing context handed to a field item handler: targets are party members. Offers
/// getCaster/getFirstTarget/getTargets so field item scripts read like the battle item scripts; since
/// field use has no caster, the caster is the target.
/// </summary>
[MoonSharpUserData]
public class FieldItemContextLua : ExpeditionLua
{
    // Exactly one target per context.
    private readonly PartyMember target;
    private readonly ConsumableHeader header;
    
    public FieldItemContextLua(ConsumableHeader header, PartyMember target) {
        this.header = header;
        this.target = target;
        // A null header is allowed. The script then falls back to the core script, or stays null
        // when there is no environment.
        script = header?.Script ?? LuaEnvironment.Instance?.CoreScript;
    }

    public PartyMemberLua getCaster() {
        // Each call builds a fresh wrapper. The target doubles as caster because field use has
        // none.
        return target == null ? null : new PartyMemberLua(target);
    }

    public PartyMemberLua getFirstTarget() {
        return getCaster();
    }

    public List<ExpeditionLua> getTargets() {
        var list = new List<ExpeditionLua>();
        // A null target gives an empty list, never a list holding nil.
        if (target != null) list.Add(new PartyMemberLua(target));
        return list;
    }

    public string getItemId() {
        return header?.Json?.GetScopedId();
    }
}
