/*
 * Exposes one placed room object to Lua scripts: its tile position, its per-object data store, its
 * visual actor, and floor-wide actions such as removing objects, dialogue, shops and recruiting.
 * Object variables live in the instance's Data dictionary, which is also where a generated preview
 * recruit is cached under "_previewRecruit" so that GenerateRecruitPreview, ShowRecruitMenu and
 * FinalizeRecruitPreview all see the same party member. Blocking UI calls wrap a coroutine in
 * BlockBool or BlockNumber, and the coroutine polls once per frame until a UI callback reports the
 * result. Hooks are called with this wrapper as the first argument.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

[MoonSharpUserData]
public class RoomObjectLua : RoomLua {
    public int x {
        get => instance.x;
        set { instance.x = value; }
    }
    public int y {
        get => instance.y;
        set { instance.y = value; }
    }

    [MoonSharpHidden]
    public RoomObjectInstance instance { get; }
    public int roomIndex => instance.roomIndex;

    /// <summary>
    /// Resolved on each access, so it is null whenever no RoomView exists or the view has no actor
    /// for this instance; every visual helper below checks for that.
    /// </summary>
    public RoomObjectActor Actor => RoomView.Instance?.GetActorFor(instance);

    public RoomObjectLua(RoomObjectInstance roomObjectInstance) {
        instance = roomObjectInstance;
        script = roomObjectInstance.Header.Script;
    }

    public void DestroySelf() {
        FloorController.Instance.RemoveObject(instance);
    }

    public DynValue GetObjectVar(string key) {
        var script = instance.Header.Script;
        // A missing key yields Lua nil rather than an error, so scripts can test unset variables
        // with a plain nil check.
        if (!instance.Data.TryGetValue(key, out var raw)) return DynValue.Nil;
        return ConvertToLuaValue(raw, script);
    }

    /// <summary>
    /// Converts stored values recursively: JSON objects and dictionaries become string-keyed
    /// tables, and JSON arrays and other sequences become tables indexed from 1. The check order
    /// matters, because JObject and JArray are enumerable too and would otherwise fall into the
    /// generic sequence branch. For example, a JArray [10, 20] becomes the table {[1]=10, [2]=20}.
    /// </summary>
    private DynValue ConvertToLuaValue(object raw, Script script) {
        // Already a DynValue? Just return it
        if (raw is DynValue dyn) return dyn;

        // primitives
        if (raw is JValue jv) return DynValue.FromObject(script, jv.Value);

        // OBJECT → Table
        if (raw is JObject jo) {
            var t = new Table(script);
            foreach (var prop in jo.Properties())
                t.Set(prop.Name, ConvertToLuaValue(prop.Value, script));
            return DynValue.NewTable(t);
        }

        // ARRAY → Table (1-based)
        if (raw is JArray ja) {
            var t = new Table(script);
            int i = 1;
            foreach (var elem in ja)
                t.Set(i++, ConvertToLuaValue(elem, script));
            return DynValue.NewTable(t);
        }

        // plain C# dictionary?
        if (raw is IDictionary<string, object> dict) {
            var t = new Table(script);
            foreach (var kvp in dict)
                t.Set(kvp.Key, ConvertToLuaValue(kvp.Value, script));
            return DynValue.NewTable(t);
        }
        // other enumerables (lists, arrays, etc.)
        if (raw is System.Collections.IEnumerable seq && !(raw is string)) {
            var t = new Table(script);
            int i = 1;
            foreach (var elem in seq)
                t.Set(i++, ConvertToLuaValue(elem, script));
            return DynValue.NewTable(t);
        }

        // Fallback: raw number, string, bool
        return DynValue.FromObject(script, raw);
    }

    /// <summary>
    /// Stores the CLR form of the Lua value; GetObjectVar converts it back through
    /// ConvertToLuaValue on the next read.
    /// </summary>
    public void SetObjectVar(string key, DynValue value) => instance.Data[key] = value.ToObject();

    public void SetSpriteFrame(int index) {
        RoomObjectActor actor = Actor;
        if (actor != null && actor.animator != null) {
            actor.animator.SetFrame(index);
        }
    }

    static PartyMember PrepareRecruit(string jobId) {
        // Create and return the party member
        return PartyMemberGenerator.CreateRecruitAtCurrentProgress(jobId);
    }

    /// <summary>
    /// Generate (if needed) the preview recruit for this object and return the Lua wrapper.
    /// </summary>
    public DynValue GenerateRecruitPreview() {
        // A jobId that is missing or not a string returns nil and creates no recruit.
        if (GetObjectVar("jobId").Type != DataType.String)
            return DynValue.Nil;
        // A cached recruit is reused, so repeated previews of the same object show the same
        // generated member. Only a non-null result is cached, so a failed generation is retried on
        // the next call.
        if (!instance.Data.TryGetValue("_previewRecruit", out var previewObj) || !(previewObj is PartyMember)) {
            var jobId = GetObjectVar("jobId").String.ToLowerInvariant();
            previewObj = PrepareRecruit(jobId);
            if (previewObj != null)
                instance.Data["_previewRecruit"] = previewObj;
        }
        if (previewObj is PartyMember pm)
            return DynValue.FromObject(
                instance.Header.Script ?? LuaEnvironment.Instance.CoreScript,
                new PartyMemberLua(pm)
            );
        return DynValue.Nil;
    }

    public DynValue ShowRecruitMenu() {
        // Generates a preview if none is cached, then reads the cache again. The result is false
        // when jobId is invalid or generation fails.
        if (!instance.Data.TryGetValue("_previewRecruit", out var existing) || !(existing is PartyMember recruit)) {
            GenerateRecruitPreview();
            if (!instance.Data.TryGetValue("_previewRecruit", out existing) || !(existing is PartyMember regenerated)) {
                return DynValue.NewBoolean(false);
            }
            recruit = regenerated;
        }

        return BlockBool(done => ShowRecruitMenuRoutine(recruit, done));
    }

    /// <summary>
    /// Finishes at once with false when no recruit menu controller exists. Otherwise it yields one
    /// frame at a time until the menu's callback sets the decision, then reports that decision.
    /// </summary>
    IEnumerator ShowRecruitMenuRoutine(PartyMember recruit, System.Action<bool> done) {
        if (RecruitMenuController.Instance == null || recruit == null) {
            done(false);
            yield break;
        }

        bool? decision = null;
        RecruitMenuController.Instance.ShowRecruit(recruit, accepted => decision = accepted);

        while (decision == null) {
            yield return null;
        }

        done(decision.Value);
    }

    /// <summary>
    /// Actually move the preview recruit into the party.
    /// </summary>
    public void FinalizeRecruitPreview() {
        // Ensure there is a preview recruit to finalize
        if (!instance.Data.TryGetValue("_previewRecruit", out var prevObj) || !(prevObj is PartyMember)) {
            return;
        }
        PartyMember recruit = (PartyMember)prevObj;
        // Add it to the party
        ExpeditionState.Instance.AddPartyMember(recruit);
        // Destroy all copies of the prop
        foreach (var copy in FloorController.Instance.roomObjects.ToList()) {
            if (copy != instance && copy.Header.Json.id == "recruit")
                FloorController.Instance.RemoveObject(copy);
        }
        DestroySelf();
    }

    /// <summary>
    /// Unlike FinalizeRecruitPreview, this ignores any cached preview and generates a new member
    /// from jobId, then performs the same cleanup of other recruit objects.
    /// </summary>
    public void RecruitSelf() {
        // Retrieve the recruit configuration
        var jobDv = GetObjectVar("jobId");
        if (jobDv.Type != DataType.String) {
            return;
        }
        string jobId = jobDv.String.ToLowerInvariant();
        PartyMember recruit = PrepareRecruit(jobId);
        if (recruit == null) {
            return;
        }
        // Add them to the party
        ExpeditionState.Instance.AddPartyMember(recruit);
        // Destroy all copies of the prop
        foreach (var copy in FloorController.Instance.roomObjects.ToList()) {
            if (copy != instance && copy.Header.Json.id == "recruit")
                FloorController.Instance.RemoveObject(copy);
        }
        // Destroy the prop
        DestroySelf();
    }

    static void LearnSigil(PartyMember member, string sigilId) {
        if (GameDatabase.Instance.GetPassive(sigilId) != null)
            member.LearnPassive(sigilId);
        else if (GameDatabase.Instance.GetAction(sigilId) != null)
            member.LearnActive(sigilId);
    }

    public DynValue ShowDialogue(string text, Table options = null) {
        List<string> opts = null;
        // Option labels follow the order of the table's Values, and each value is cast to a
        // string. A null table passes null options to the dialogue box.
        if (options != null) {
            opts = options.Values.Select(v => v.CastToString()).ToList();
        }
        // The number returned to Lua is the chosen option's index as reported by the dialogue box,
        // or -1 when no dialogue box exists.
        return BlockNumber(done => DialogueRoutine(text, opts, done));
    }

    public void ShowShopMenu() {
        ShopMenu shopMenu = ShopMenu.Instance;
        if (shopMenu == null) {
            // The true argument lets the search include inactive objects, so a shop menu that is
            // currently hidden can still be found.
            shopMenu = Object.FindObjectOfType<ShopMenu>(true);
        }

        if (shopMenu == null) {
            Debug.LogWarning("[RoomObjectLua] Unable to locate ShopMenu instance when showing shop.");
            return;
        }

        shopMenu.ShowForShop(instance);
    }

    IEnumerator DialogueRoutine(string text, List<string> opts, System.Action<int> done) {
        bool waiting = true; int choice = -1;
        if (DialogueBox.Instance != null)
            DialogueBox.Instance.ShowDialogue(
                text, opts,
                (int idx) => { choice = idx; waiting = false; }
            );
        else { waiting = false; }
        while (waiting) yield return null;
        done(choice);
    }

    public RoomObjectLua GetObjectAt(string id, int x, int y) {
        // Matches on position and header id together and takes only the first match. Each call
        // builds a new wrapper, so two lookups of the same object return distinct Lua values.
        var objInstance = FloorController.Instance.roomObjects
            .FirstOrDefault(o => o.x == x && o.y == y && o.Header.Json.id == id);
        if (objInstance == null) return null;
        return new RoomObjectLua(objInstance);
    }

    public void RemoveObjectAt(string id, int x, int y) {
        var objInstance = FloorController.Instance.roomObjects
            .FirstOrDefault(o => o.x == x && o.y == y && o.Header.Json.id == id);
        // Removes at most one object, the first match, and does nothing when none is found.
        if (objInstance != null) FloorController.Instance.RemoveObject(objInstance);
    }

    public DynValue CallHook(string hookName, params DynValue[] args) {
        DynValue fn = instance.GetHookFunction(hookName);
        if (fn == null || fn.Type != DataType.Function)
            return DynValue.Nil;

        var script = instance.Header.Script;
        // This wrapper is always passed as the first argument, ahead of any caller arguments, so a
        // hook receives its owning object as self.
        var callArgs = new List<DynValue> { DynValue.FromObject(script, this) };
        if (args != null) callArgs.AddRange(args);
        try {
            return script.Call(fn, callArgs.ToArray());
        } catch (ScriptRuntimeException ex) {
            Debug.LogError($"[RoomObjectLua] CallHook {hookName} error: {ex.DecoratedMessage}");
            return DynValue.Nil;
        }
    }

    public void flashColor(float r, float g, float b, float duration = 0.15f) {
        RoomObjectActor actor = Actor;
        if (actor != null)
            actor.FlashColor(new Color(r, g, b), duration);
    }

    public void flashScreen(float r, float g, float b, float alpha = 0.2f, float duration = -1f) => ScreenFlashManager.Instance?.Flash(new Color(r, g, b, alpha), duration);

    public void facePlayerDown() {
        var playerCtrl = Object.FindObjectOfType<RoomPlayerController>();
        if (playerCtrl != null) {
            playerCtrl.Face(Facing.Down);
        }
    }

    public void triggerDamageFx() {
        FloorController.PlayFieldDamageFx();
    }

    public bool isFieldDamageNonLethal() {
        // Comparing with true turns a missing settings object or options block into false.
        return MasterSettings.Instance?.gameplayOptions?.nonLethalFieldDamage == true;
    }

    public int GetFloorStepCount() {
        if (ExpeditionState.Instance != null)
            return ExpeditionState.Instance.floorStepCount;
        return 0;
    }

    public bool areAllEnemiesDead() {
        return FloorController.Instance.AreAllEnemiesDead();
    }

    public bool areAllEnemiesDeadInRoom() {
        int roomIndex = instance.roomIndex;
        // A negative stored room index is resolved from the object's tile through the fog-of-war
        // controller when one is available.
        if (roomIndex < 0 && FogOfWarController.Instance != null) {
            roomIndex = FogOfWarController.Instance.GetRoomIndex(new Vector2Int(instance.x, instance.y));
        }

        if (roomIndex >= 0) {
            return FloorController.Instance.AreAllEnemiesDeadInRoom(roomIndex);
        }

        // When no room index can be found, the check covers every enemy on the floor instead of
        // one room.
        return FloorController.Instance.AreAllEnemiesDead();
    }
}
