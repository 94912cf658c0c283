/*
 * Cuts the value and call stacks of MoonSharp main processors down to fixed sizes and clears what
 * idle scripts leave on them. Shrink runs Init once; Init finds private members by reflection and
 * runs a self-test comparing a shrunk and an untouched script, and any failure makes Shrink and
 * Sweep do nothing. Shrink replaces each stack's storage with a smaller array and records the
 * script by weak reference. Sweep walks those references, drops collected scripts, and for each
 * processor at nesting 0 clears both stacks, adding what it cleared to LeftSlots and LeftTimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Shrinks the value and call stacks of a script's main processor to
/// ValueSlots and CallSlots, after a self-test shows a shrunk script runs like
/// an untouched one. Shrunk scripts are tracked by weak reference; Sweep clears
/// whatever an idle script left on its main stacks and counts it.
/// </summary>
internal static class LuaMainStacks
{
    /// <summary>
    /// Target capacities for the main value and call stacks; Resize only ever makes an array
    /// smaller.
    /// </summary>
    public const int ValueSlots = 8192;
    public const int CallSlots = 2048;

    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// LeftSlots totals the slots Sweep found still set on main stacks; LeftTimes counts, per
    /// sweep, the scripts where any were found.
    /// </summary>
    public static long LeftSlots { get; private set; }
    public static int LeftTimes { get; private set; }
    /// <summary>
    /// Counts entries still held, including ones collected since the last Sweep.
    /// </summary>
    public static int Scripts { get { return scripts.Count; } }

    private static FieldInfo mainProcessor;
    private static FieldInfo valueStack;
    private static FieldInfo callStack;
    private static FieldInfo nesting;
    private static FieldInfo valueStorage;
    private static FieldInfo valueHead;
    private static FieldInfo callStorage;
    private static FieldInfo callHead;
    private static bool? supported;

    // One entry per shrunk script; Sweep drops those that were collected.
    private static readonly List<WeakReference<Script>> scripts = new List<WeakReference<Script>>();

    public static void Shrink(Script script)
    {
        // Calling this twice for one script adds two entries; Sweep then visits the script twice
        // and the second visit finds nothing left.
        if ((supported ?? (supported = Init())) == true)
        {
            ShrinkStacks(script);
            scripts.Add(new WeakReference<Script>(script));
        }
    }

    public static void Sweep()
    {
        if (supported != true)
            return;

        var holding = 0;
        // Live entries move down to index holding and the tail is cut afterwards; e.g. [A,
        // collected, B] becomes [A, B].
        for (var i = 0; i < scripts.Count; i++)
        {
            Script script;
            if (!scripts[i].TryGetTarget(out script))
                continue;

            scripts[holding++] = scripts[i];

            var processor = mainProcessor.GetValue(script);
            // A processor whose nesting counter isn't zero is skipped; only one at nesting 0 has
            // its stacks cleared.
            if ((int)nesting.GetValue(processor) != 0)
                continue;

            // Value and call slots are summed into one count.
            var left = Empty(valueStack.GetValue(processor), valueStorage, valueHead)
                + Empty(callStack.GetValue(processor), callStorage, callHead);
            if (left > 0)
            {
                LeftSlots += left;
                LeftTimes++;
            }
        }
        scripts.RemoveRange(holding, scripts.Count - holding);
    }

    // ------------------------------------------------------------------
    // Shrink
    // ------------------------------------------------------------------

    /// <summary>Cuts the main processor's value and call stacks down to
    /// ValueSlots and CallSlots.</summary>
    private static void ShrinkStacks(Script script)
    {
        var processor = mainProcessor.GetValue(script);
        Resize(valueStack.GetValue(processor), valueStorage, valueHead, ValueSlots);
        Resize(callStack.GetValue(processor), callStorage, callHead, CallSlots);
    }

    private static void Resize(object stack, FieldInfo storageField, FieldInfo headField, int slots)
    {
        var storage = (Array)storageField.GetValue(stack);
        var head = (int)headField.GetValue(stack);
        // Nothing happens when the array already fits the target or the head is past half of it;
        // e.g. with 8192 target slots a head of 100 is copied into a new 8192-slot array, while a
        // head of 5000 leaves the stack alone.
        if (storage.Length <= slots || head > slots / 2)
            return;

        // The new array keeps the old element type, so the typed storage field accepts it.
        var replacement = Array.CreateInstance(storage.GetType().GetElementType(), slots);
        // Only slots below the head are copied; Init requires storage and head to be a stack's
        // only fields, so nothing else needs carrying over.
        Array.Copy(storage, replacement, head);
        storageField.SetValue(stack, replacement);
    }

    // ------------------------------------------------------------------
    // Sweep
    // ------------------------------------------------------------------

    /// <summary>Clears whatever a stack still holds and returns how many
    /// slots that was.</summary>
    private static int Empty(object stack, FieldInfo storageField, FieldInfo headField)
    {
        var head = (int)headField.GetValue(stack);
        // A head of 0 or below reports nothing and leaves the stack untouched.
        if (head <= 0)
            return 0;
        var storage = (Array)storageField.GetValue(stack);
        // Clearing stops at the array length, while the count returned is the head itself.
        Array.Clear(storage, 0, Math.Min(head, storage.Length));
        headField.SetValue(stack, 0);
        return head;
    }

    // ------------------------------------------------------------------
    // Init
    // ------------------------------------------------------------------

    private static bool Init()
    {
        try
        {
            var processorType = typeof(Script).Assembly.GetType("MoonSharp.Interpreter.Execution.VM.Processor");
            if (processorType == null)
                return Unsupported("no Processor type");

            mainProcessor = typeof(Script).GetField("m_MainProcessor", Members);
            valueStack = processorType.GetField("m_ValueStack", Members);
            callStack = processorType.GetField("m_ExecutionStack", Members);
            nesting = processorType.GetField("m_ExecutionNesting", Members);
            // The nesting counter must be an int, since Sweep unboxes it as one.
            if (mainProcessor == null || valueStack == null || callStack == null || nesting == null
                || nesting.FieldType != typeof(int))
                return Unsupported("missing members");

            valueStorage = valueStack.FieldType.GetField("m_Storage", Members);
            valueHead = valueStack.FieldType.GetField("m_HeadIdx", Members);
            callStorage = callStack.FieldType.GetField("m_Storage", Members);
            callHead = callStack.FieldType.GetField("m_HeadIdx", Members);
            // Both storages must be arrays with int heads, as Resize and Empty treat them.
            if (valueStorage == null || valueHead == null || callStorage == null || callHead == null
                || valueStorage.FieldType != typeof(DynValue[]) || valueHead.FieldType != typeof(int)
                || !callStorage.FieldType.IsArray || callHead.FieldType != typeof(int)
                // Storage and head only.
                || valueStack.FieldType.GetFields(Members).Length != 2
                || callStack.FieldType.GetFields(Members).Length != 2)
                return Unsupported("unexpected stack layout");

            string why;
            return SelfTest(out why) || Unsupported(why);
        }
        catch (Exception ex)
        {
            return Unsupported(ex.Message);
        }
    }

    private static bool Unsupported(string why)
    {
        Debug.LogWarning("[LuaMainStacks] Off, every script keeps MoonSharp's 2 MB of stacks: " + why);
        return false;
    }

    private static bool SelfTest(out string why)
    {
        // Each run builds a new script, shrunk before any code runs when small is true, and turns
        // its results into one string.
        Func<bool, string> Run = small =>
        {
            var script = new Script(CoreModules.Preset_SoftSandbox);
            if (small)
                ShrinkStacks(script);
            // The chunk recurses 400 deep, spreads 1000 values through varargs, catches an error
            // with pcall and resumes a wrapped coroutine, returning all of the results.
            var result = script.DoString(@"
local function depth(n) if n == 0 then return 0 end return 1 + depth(n - 1) end
local function total(...) local s = 0 for _, v in ipairs({...}) do s = s + v end return s, select('#', ...) end
local list = {} for i = 1, 1000 do list[i] = i end
local ok, err = pcall(function() local t = nil return t.x end)
local co = coroutine.wrap(function(a) local b = coroutine.yield(a * 2) return a + b end)
local first = co(5)
return depth(400), total(table.unpack(list)), ok, err ~= nil, first, co(7)");
            var values = result.Type == DataType.Tuple ? result.Tuple : new[] { result };
            var text = string.Join(" ", values.Select(v => v.ToPrintString()));
            // A shrunk run also notes storage that isn't ValueSlots long, or a head not back at 0
            // after the chunk returns; either note makes the strings differ.
            if (small)
            {
                var processor = mainProcessor.GetValue(script);
                var stack = valueStack.GetValue(processor);
                if (((Array)valueStorage.GetValue(stack)).Length != ValueSlots)
                    text += " (not resized)";
                if ((int)valueHead.GetValue(stack) != 0
                    || (int)callHead.GetValue(callStack.GetValue(processor)) != 0)
                    text += " (left values on its stacks)";
            }
            return text;
        };

        // The untouched run is the reference; shrinking stays off unless the shrunk run prints
        // exactly the same.
        var original = Run(false);
        var small = Run(true);
        why = small == original ? null
            : "self-test: ran '" + small + "', MoonSharp's '" + original + "'";
        return why == null;
    }
}
