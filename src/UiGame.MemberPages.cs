/*
 * Builds the MoonSharp tables that the party member pages read: item and gear detail cards, stat
 * and equipment previews, inventory lists, equip candidates, passives and abilities. Each builder
 * reads the live PartyMember, ExpeditionState and GameDatabase and copies values into fresh Lua
 * tables with 1-based array indices. The API tables (items, status, equip, passives, abilities)
 * expose C# delegates to scripts; the ones that change state recalculate derived stats where
 * needed and fire BAG_CHANGED or PARTY_CHANGED so open pages refresh. Coroutines run on a lazily
 * created persistent runner object, and the usingItem flag blocks a second consumable use while
 * one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Game logic as plain C# over the real engine types, exposed to UI pages.
///
/// Previews deliberately avoid inventory/party mutation. They copy the member into a
/// temporary PartyMember and let the derived stat systems resolve that projection.
/// </summary>
public static partial class UiGame
{
    /// <summary>
    /// Builds the detail card for one equipment id, or returns null when the id is empty or does
    /// not resolve to EquipmentJson. The member is used only to resolve active action descriptions.
    /// </summary>
    static Table GearTable(Script s, string id, PartyMember who)
    {
        EquipmentJson j = string.IsNullOrEmpty(id) ? null : GameDatabase.Instance.Get(id) as EquipmentJson; if (j == null) return null;
        var db = GameDatabase.Instance; Table o = new Table(s); o["id"] = id; o["name"] = j.displayName ?? id;
        // The text is left blank when ShopItemTooltipHelper reports that the description only
        // repeats what the item grants.
        o["kind"] = ItemKind(j) ?? ""; o["text"] = string.IsNullOrWhiteSpace(j.description) || ShopItemTooltipHelper.DescriptionRepeatsGrant(j) ? "" : KeywordGlossary.Highlight(j.description.Trim());
        // Weapon power is shown as a range, e.g. power 10 with variance 2 gives min 8 and max 12.
        if (j is WeaponJson w) { Table p = new Table(s); p["min"] = w.weaponPower - w.weaponPowerVariance; p["max"] = w.weaponPower + w.weaponPowerVariance; p["charge"] = w.chargeTime; o["power"] = p; }
        Table st = new Table(s); int i = 1;
        // Null modifiers are skipped; the counter only advances on rows actually written, so the
        // Lua array has no gaps.
        foreach (StatModifierJson mod in j.statModifiers ?? new List<StatModifierJson>()) if (mod != null)
        {
            // The label falls back from derived stat names to core stat names and finally to the
            // raw stat id.
            bool pct = mod.type == "percent"; DerivedStatJson d = db.GetDerivedStat(mod.stat); CoreStatJson c = db.GetCoreStat(mod.stat);
            Table e = new Table(s); e["id"] = mod.stat ?? ""; e["name"] = d?.shortName ?? d?.displayName ?? c?.shortName ?? c?.displayName ?? mod.stat ?? "";
            // Percent modifiers are stored as fractions and scaled for display, e.g. 0.15 becomes
            // 15.
            e["value"] = pct ? mod.value * 100f : mod.value; e["percent"] = pct; st[i++] = e;
        }
        o["stats"] = st;
        Table pa = new Table(s); i = 1;
        // Unknown passive ids are still listed, with the id as name and empty text, unlike the
        // action lists below, which skip unknown ids.
        foreach (string pid in j.passives ?? new List<string>())
        { PassiveHeader h = db.GetPassive(pid); Table e = new Table(s); e["id"] = pid; e["name"] = h?.Json.displayName ?? pid; e["kind"] = "Passive"; e["text"] = h == null ? "" : KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<PassiveJson>(h, new PassiveLua(new PassiveInstance { passiveId = pid })) ?? ""); pa[i++] = e; }
        o["passives"] = pa;
        Table h2 = new Table(s); i = 1;
        foreach (string aid in j.chanceOnHitActions ?? new List<string>())
        { ActionHeader ah = db.GetAction(aid); if (ah == null) continue; Table e = new Table(s); e["id"] = aid; e["name"] = ah.Json.displayName ?? aid; e["text"] = KeywordGlossary.Highlight(ah.Json.description ?? ""); h2[i++] = e; }
        o["onHit"] = h2;
        // One ActionInstance per grant; no battle context is passed to the description.
        Table ac = new Table(s); i = 1;
        // Unknown action ids are skipped; otherwise the kind is Skill for abilities and Spell for
        // everything else.
        foreach (string aid in j.actives ?? new List<string>())
        { ActionHeader ah = db.GetAction(aid); if (ah == null) continue; ActionInstance ai = ActionInstance.FromAbilityForDescription(ah, who);
            Table e = new Table(s); e["id"] = aid; e["name"] = ah.Json.displayName ?? aid; e["kind"] = ah.Type == ActionType.Ability ? "Skill" : "Spell"; e["text"] = KeywordGlossary.Highlight(ai?.GetDescription(null) ?? ah.Json.description ?? ""); ac[i++] = e; }
        o["actions"] = ac; return o;
    }

    /// <summary>Return one temporary projection. No mutation. Gear/passive rows always return
    /// the complete derived board once recalculated.</summary>
    static Table PreviewTable(Script s, PartyMember m, string kind, string a, string b)
    {
        // A null member yields an empty table. The live member is recalculated first so its values
        // are current before it is copied into the scratch member q, which takes every change.
        Table r = new Table(s); if (m == null) return r;
        m.RecalculateDerivedStats(); PartyMember q = new PartyMember(); m.CopyTo(q); string mode = "none";
        bool touched = false;
        switch (kind)
        {
            case "stat":
                if (string.IsNullOrEmpty(a)) break;
                // Even without unspent points the scratch member still gets +1, so the player can
                // look at the effect; that case is marked "look" and its changes "touched" instead
                // of up or down.
                string stat = a.ToLowerInvariant(); bool spend = m.UnspentStatPoints > 0;
                q.SetBaseStat(stat, q.GetBaseStat(stat) + 1f); q.RecalculateDerivedStats();
                // When a point can be spent, the core Lua script's onStatUp hook (if it is a
                // function) gets the live member, the projection and the stat name, so scripted
                // side effects of a stat gain appear in the preview.
                if (spend) { Script coreScript = LuaEnvironment.Instance.CoreScript; DynValue onStatUp = coreScript.Globals.Get("core").Table.Get("onStatUp"); if (onStatUp.Type == DataType.Function) coreScript.Call(onStatUp, new PartyMemberLua(m), new PartyMemberLua(q), DynValue.NewString(stat)); mode = "spend"; }
                else { mode = "look"; touched = true; }
                Table core = new Table(s); core["id"] = stat; core["before"] = m.GetBaseStat(stat); core["after"] = q.GetBaseStat(stat); core["change"] = touched ? "touched" : "up"; r["core"] = core; break;
            case "equip":
                if (string.IsNullOrEmpty(a)) break;
                // An empty item id previews an emptied slot. Unrecognised slot names leave q
                // unchanged but still report mode "equip".
                string e = string.IsNullOrEmpty(b) ? null : b;
                switch (a.ToLowerInvariant()) { case "mainhand": case "weapon": q.Mainhand = e; break; case "offhand": q.Offhand = e; break; case "chest": q.Chest = e; break; case "relica": q.RelicA = e; break; case "relicb": q.RelicB = e; break; }
                mode = "equip"; break;
            // The passive must be known to both members. The preview flips its active state,
            // except that a passive granted by equipment that is currently active stays active.
            case "passive": if (!string.IsNullOrEmpty(a) && q.AllKnownPassives.TryGetValue(a, out PassiveInstance pv) && m.AllKnownPassives.TryGetValue(a, out PassiveInstance mv)) { bool grant = m.GetEquipmentPassiveInstances().Any(x => x.passiveId == a); bool next = !mv.isActive; if (!next && grant) next = mv.isActive; pv.isActive = next; mode = "passive"; } break;
        }
        // Recalculation here covers every branch, including the equip and passive cases, which set
        // fields without recalculating.
        q.RecalculateDerivedStats(); r["mode"] = mode; r["derived"] = DerivedRows(s, m, q, touched);
        // Current HP is rounded up and current MP rounded down; only the maxima are compared.
        r["hp"] = Vital(s, m, q, "maxhp", Mathf.CeilToInt(m.CurrHP), touched); r["mp"] = Vital(s, m, q, "maxmp", Mathf.FloorToInt(m.CurrMP), touched); return r;
    }
    /// <summary>
    /// Change is "same" when the maxima are approximately equal, "touched" in look mode, otherwise
    /// "up" or "down".
    /// </summary>
    static Table Vital(Script s, PartyMember before, PartyMember after, string key, int current, bool touchedOnly)
    { float b = before.GetFinalStat(key), x = after.GetFinalStat(key); return new Table(s){["current"]=current,["before"]=Mathf.RoundToInt(b),["max"]=Mathf.RoundToInt(x),["change"]=Mathf.Approximately(x,b)?"same":touchedOnly?"touched":x>b?"up":"down"}; }
    static Table DerivedRows(Script s, PartyMember before, PartyMember after, bool touchedOnly)
    {
        Table t = new Table(s); int i = 1;
        // Only derived stats flagged for the status screen are listed, ordered by long name or,
        // failing that, display name.
        foreach (DerivedStatJson d in GameDatabase.Instance.DerivedStatDb.All.Where(x => x.showOnStatusScreen).OrderBy(x => x.longName ?? x.displayName))
        {
            string id = d.id.ToLowerInvariant(); float was = before.GetFinalStat(id), now = after.GetFinalStat(id);
            // A value counts as hidden when it equals the stat's hideValue or zero.
            bool wasHidden = Mathf.Approximately(was, d.hideValue) || Mathf.Approximately(was, 0f);
            bool nowHidden = Mathf.Approximately(now, d.hideValue) || Mathf.Approximately(now, 0f);
            // A row is dropped only when hidden on both sides, so a stat going from 0 to 5 still
            // appears.
            if (wasHidden && nowHidden) continue;
            Table r = new Table(s); r["id"] = id; r["name"] = d.longName ?? d.displayName ?? id; r["short"] = d.shortName ?? d.displayName ?? id; r["tooltip"] = "stat:" + id;
            r["before"]=was; r["after"]=now; r["text"]=FormatNumber(was); r["afterText"]=FormatNumber(now); r["change"]=Mathf.Approximately(now,was)?"same":touchedOnly?"touched":now>was?"up":"down"; t[i++] = r;
        } return t;
    }
    static void ListsToTop(UiScreen screen)
    {
        // Starts the scroll reset on the persistent runner, since the static class cannot host
        // coroutines itself.
        if (screen != null) Runner.StartCoroutine(ListsToTopRoutine(screen));
    }

    /// <summary>Layout settles over several frames after a screen opens.</summary>
    static System.Collections.IEnumerator ListsToTopRoutine(UiScreen screen)
    {
        // Runs for up to 120 frames, stopping early once the screen is destroyed.
        for (int frame = 0; frame < 120 && screen != null; frame++)
        {
            // Collapsed means the screen itself or any active ScrollRect under it has not yet been
            // laid out.
            bool collapsed = ScrollRectTop.IsCollapsed(screen.transform)
                || screen.GetComponentsInChildren<ScrollRect>(false).Any(sr => ScrollRectTop.IsCollapsed(sr.transform));
            foreach (ScrollRect scrollRect in screen.GetComponentsInChildren<ScrollRect>(false)) ScrollRectTop.ScrollToTop(scrollRect);
            // The loop makes at least two passes (frames 0 and 1) and stops at the first one after
            // that with nothing collapsed.
            if (!collapsed && frame > 0) break;
            yield return null;
        }

        // After scrolling, the hovered frame is brought back into view when it belongs to this
        // screen.
        if (screen != null && FieldCursorNavigator.HasInstance && FieldCursorNavigator.Instance.CurrentHover is UiFrame hover && hover != null
            && hover.transform.IsChildOf(screen.transform)) hover.GetComponentInParent<UiScrollKeeper>()?.Reveal(hover.Rect);
    }

    static MonoBehaviour Runner { get {
        // Created on first use and kept across scene loads, so coroutines started here are not
        // stopped by scene changes.
        if (runner == null) { GameObject go = new GameObject("UiPagesRunner"); UnityEngine.Object.DontDestroyOnLoad(go); runner = go.AddComponent<PagesRunner>(); }
        return runner; } }
    static Table ItemsApi(Script s) => new Table(s)
    {
        ["Consumables"]=(Func<Table>)(() => { Table r=new Table(s); Inventory inv=ExpeditionState.Instance?.Inventory; if(inv==null)return r; int i=1; PartyMember p=Members.FirstOrDefault();
            // Empty slots and ids that do not resolve to consumables are skipped.
            foreach(InventorySlot slot in inv.GetAll().Where(x=>x!=null && x.count>0))
            { var h=GameDatabase.Instance.GetHeader<ConsumableJson,ConsumableHeader>(slot.itemId); if(h==null)continue; Table o=ItemTable(s,h.Json); o["id"]=slot.itemId; o["count"]=slot.count; o["usable"]=h.HasFieldEffect; o["text"]=KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<ConsumableJson>(h,new FieldItemContextLua(h,p)) ?? ""); o["tooltip"]="item:"+slot.itemId; r[i++]=o; } return r; }),
        ["Gear"]=(Func<Table>)(() => { Table r=new Table(s); Inventory inv=ExpeditionState.Instance?.Inventory; if(inv==null)return r; int i=1;
            // The slot field is the item id's prefix before the first colon, e.g. "weapon:x" gives
            // "weapon", or empty when there is no colon.
            foreach(InventorySlot slot in inv.GetAll().Where(x=>x!=null && x.count>0)) if(GameDatabase.Instance.Get(slot.itemId) is EquipmentJson e){ Table o=ItemTable(s,e); o["id"]=slot.itemId; o["count"]=slot.count; o["slot"]=slot.itemId.Contains(':')?slot.itemId.Substring(0,slot.itemId.IndexOf(':')):""; o["subType"]=e.subType??""; o["tooltip"]="item:"+slot.itemId; r[i++]=o; } return r; }),
        ["Keys"]=(Func<Table>)(() => { Table r=new Table(s); ExpeditionState st=ExpeditionState.Instance; if(st==null)return r; int i=1;
            // Charges is -1 for key items without a charge counter, otherwise the counter's
            // current value.
            foreach(KeyItemJson k in st.GetOwnedKeyItems()){ Table o=ItemTable(s,k); bool hasCounter=!string.IsNullOrWhiteSpace(k.chargeCounter); o["charges"]=hasCounter?st.GetCounter(k.chargeCounter):-1; o["text"]=KeywordGlossary.Highlight(k.description ?? ""); r[i++]=o; } return r; }),
        ["Targets"]=(Func<Table>)(() => { Table r=new Table(s); List<PartyMember> all=Members; int n=Math.Min(all.Count,Math.Max(4,ExpeditionState.Instance?.FieldedPartySize ?? 4)); for(int i=0;i<n;i++) r[i+1]=MemberTable(s,all[i],i+1); return r; }),
        ["Busy"]=(Func<bool>)(()=>usingItem),
        ["Use"]=(Func<string,int,bool>)((id,target) => { PartyMember p=Member(target); ConsumableHeader h=GameDatabase.Instance.GetHeader<ConsumableJson,ConsumableHeader>(id); if(p==null||h==null||!ConsumablesPanelManager.CanApply(h)||usingItem)return false; Runner.StartCoroutine(UseRoutine(h,id,p)); return true; })
    };
    /// <summary>
    /// Holds usingItem for the whole validation and apply sequence; the finally block clears it
    /// even when the routine ends early or is stopped.
    /// </summary>
    static System.Collections.IEnumerator UseRoutine(ConsumableHeader header,string id,PartyMember target)
    {
        usingItem=true;
        // Validation reports through a callback. On failure an error sound plays and the routine
        // exits before the change events below.
        try{ bool valid=true; yield return ConsumablesPanelManager.ValidateUse(header,target,v=>valid=v); if(!valid||!ConsumablesPanelManager.CanApply(header)){UiSounds.Error();yield break;} yield return ConsumablesPanelManager.ApplyUse(header,id,target); }
        finally{usingItem=false;}
        // Both events fire only after a completed use, since the bag count and the member may both
        // have changed.
        UiHost.FireAll("BAG_CHANGED"); UiHost.FireAll("PARTY_CHANGED");
    }
    static Table StatusApi(Script s) => new Table(s)
    { ["Spend"]=(Func<int,string,bool>)((i,stat)=>{ PartyMember m=Member(i); if(m==null||!PartyRules.SpendStatPoint(m,stat))return false; UiHost.FireAll("PARTY_CHANGED"); return true; }) };
    static Table EquipApi(Script s) => new Table(s)
    {
        ["Slots"]=(Func<int,Table>)(i=>{ Table r=new Table(s); PartyMember m=Member(i); if(m==null)return r; int n=1;
            // One row per entry in SlotOrder. An id that does not resolve to equipment is reported
            // as empty but keeps its raw id.
            foreach((string slot,Func<PartyMember,string> get) in SlotOrder){ string id=get(m); EquipmentJson e=string.IsNullOrEmpty(id)?null:GameDatabase.Instance.Get(id) as EquipmentJson; Table o=new Table(s); o["slot"]=slot; o["id"]=id??""; o["empty"]=e==null; o["name"]=e?.displayName??""; o["icon"]=e!=null?"item:"+(e.iconId??e.id):""; o["tooltip"]=e!=null?"item:"+id:""; r[n++]=o; } return r; }),
        ["Candidates"]=(Func<int,string,Table>)((i,slot)=>CandidatesTable(s,Member(i),slot)),
        ["Equip"]=(Func<int,string,string,bool>)((i,slot,id)=>{ PartyMember m=Member(i); EquipmentJson item=string.IsNullOrEmpty(id)?null:GameDatabase.Instance.Get(id) as EquipmentJson; if(m==null||item==null||!UnequippedEquipmentEntry.Apply(m,slot,item))return false; m.RecalculateDerivedStats(); UiHost.FireAll("BAG_CHANGED"); UiHost.FireAll("PARTY_CHANGED"); EquipLesson.OnEquipped(m,item.GetScopedId()); return true; }),
        ["Remove"]=(Func<int,string,bool>)((i,slot)=>{ PartyMember m=Member(i); if(m==null||string.IsNullOrEmpty(SlotItem(m,slot))||!UnequippedEquipmentEntry.Apply(m,slot,null))return false; m.RecalculateDerivedStats(); UiHost.FireAll("BAG_CHANGED"); UiHost.FireAll("PARTY_CHANGED"); return true; })
    };
    static string SlotItem(PartyMember m, string slot)
    {
        // Case-insensitive, with "weapon" as an alias for mainhand; a null or unknown slot returns
        // null.
        switch ((slot ?? "").ToLowerInvariant())
        {
            case "mainhand": case "weapon": return m.Mainhand;
            case "offhand": return m.Offhand;
            case "chest": return m.Chest;
            case "relica": return m.RelicA;
            case "relicb": return m.RelicB;
        }
        return null;
    }
    static Table CandidatesTable(Script s, PartyMember m, string slot)
    {
        // Rows come in a fixed order: a Remove row, then the worn item, then inventory matches.
        Table t = new Table(s); if (m == null || string.IsNullOrEmpty(slot)) return t; int n=1; string slotLower = slot.ToLowerInvariant();
        string equipped=SlotItem(m,slot);
        if(!string.IsNullOrEmpty(equipped))
        {
            Table remove=new Table(s); remove["candidate"]=true; remove["remove"]=true; remove["slot"]=slot; remove["id"]=""; remove["name"]="Remove";
            t[n++]=remove;
            // The worn item is listed only when its id still resolves to equipment, though the
            // Remove row is added either way.
            if(GameDatabase.Instance.Get(equipped) is EquipmentJson current)
            { Table r=ItemTable(s,current); r["candidate"]=true; r["worn"]=true; r["slot"]=slot; r["id"]=equipped; r["count"]=1; r["tooltip"]="item:"+equipped; t[n++]=r; }
        }
        List<string> scopes=new List<string>();
        // Scopes widen with active passives: dual_wield lets weapons into the offhand,
        // shield_mastery lets offhand items into the main hand.
        if (slotLower=="offhand") { scopes.Add("offhand"); if (m.HasActivePassive("dual_wield")) scopes.Add("weapon"); }
        else if (slotLower=="relica"||slotLower=="relicb") scopes.Add("relic");
        else if (slotLower=="mainhand"||slotLower=="weapon")
        { scopes.Add("weapon"); if (m.HasActivePassive("shield_mastery")) scopes.Add("offhand"); }
        else scopes.Add(slotLower);
        Inventory inv=ExpeditionState.Instance?.Inventory; if(inv==null)return t;
        // Inventory items are filtered by scope and sorted by display name, then by id, so
        // duplicate names keep a stable order.
        foreach((EquipmentJson item,int count,string id) in inv.GetAll().Where(x=>x!=null&&x.count>0).Select(x=>(GameDatabase.Instance.Get(x.itemId) as EquipmentJson,x.count,x.itemId)).Where(x=>x.Item1!=null).Where(x=>scopes.Contains(x.Item1.scope)).OrderBy(x=>x.Item1.displayName).ThenBy(x=>x.itemId).ToList())
        { Table r=ItemTable(s,item); r["candidate"]=true; r["slot"]=slot; r["id"]=id; r["count"]=count; r["tooltip"]="item:"+id; t[n++]=r; }
        return t;
    }
    static bool IsShield(EquipmentJson item) => item.tags != null && item.tags.Any(tag => string.Equals(tag, "shield", StringComparison.OrdinalIgnoreCase));
    static Table PassivesApi(Script s)
    {
        return new Table(s){
            ["List"]=(Func<int,Table>)(i=>{ Table r=new Table(s); PartyMember m=Member(i); if(m==null) return r; int n=1;
                // Hidden passives are excluded; sorting uses the display name, or the id when that
                // is empty.
                foreach(PassiveHeader h in m.AllKnownPassives.Values.Select(v=>v.GetHeader()).Where(h=>h!=null && !h.Json.hidden).OrderBy(h=>string.IsNullOrEmpty(h.Json.displayName)?h.Json.id:h.Json.displayName))
                { Table o=PassiveListEntry.Row(s,m,h); RegisterMethod(o,"Toggle",(Func<bool>)(()=>PassiveListEntry.Toggle(m,h))); r[n++]=o; }
                return r; }),
            ["Toggle"]=(Func<int,string,bool>)((i,id)=>{ PartyMember m=Member(i); PassiveInstance p=m!=null?m.GetAllLearnedPassives().FirstOrDefault(x=>x.passiveId==id && x.GetHeader()?.Json.hidden!=true):null;
                if(p==null||!PassiveListEntry.Toggle(m,p)) return false; UiHost.FireAll("PARTY_CHANGED"); return true; }),
        };
    }
    static Table AbilitiesApi(Script s) => new Table(s){["List"]=(Func<int,Table>)(i=>{ Table r=new Table(s); PartyMember m=Member(i); if(m==null)return r; int n=1; var seen=new HashSet<string>();
        // Learned, non-temporary actions come first and their ids are recorded in seen.
        foreach(ActionMember action in m.GetAllLearnedActions().Where(ac=>ac.learned && !ac.isTemporary)) if(action.Source is ActionHeader h && !h.Json.hideFromActionScreen){ r[n++]=AbilityRow(s,h,m,false); seen.Add(action.actionId); }
        // Gear-granted actions already listed as learned are skipped, so each ability appears
        // once.
        foreach(ActionMember action in m.GetEquipmentActionMembers().Where(ac=>!seen.Contains(ac.actionId))) if(action.Source is ActionHeader h && !h.Json.hideFromActionScreen) r[n++]=AbilityRow(s,h,m,true); return r; })};
    static Table AbilityRow(Script s, ActionHeader header, PartyMember m, bool fromGear)
    {
        // The row starts from the sigil table for the action when SigilTable returns one,
        // otherwise from an empty table.
        ActionInstance action=ActionInstance.FromAbility(header,m); Table t=SigilTable(s,header.Json.id) ?? new Table(s); float cost=action.GetCost(); ResourceType type=action.CostType();
        // A positive HP cost is floored to an integer while other costs stay fractional; any
        // non-HP resource is labelled MP.
        t["id"]=header.Json.id; t["name"]=header.Json.displayName; t["kind"]=action.Type==ActionType.Spell?"Spell":"Skill"; t["cost"]=cost>0f?type==ResourceType.HP?Mathf.FloorToInt(cost):cost:0f; t["costType"]=type==ResourceType.HP?"HP":"MP"; t["charge"]=LuaCombatRules.GetChargeDisplay(m,action); t["fromGear"]=fromGear; t["text"]=KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<ActionJson>(header,new ActionLua(action)) ?? ""); return t;
    }
}
