/*
 * Builds MoonSharp coroutines on recycled value and call stacks and takes the stacks back from
 * dead ones. Create runs Init once; Init finds private members by reflection and runs a self-test,
 * and any failure sends every later call to script.CreateCoroutine. TryCreate keeps one child
 * processor per main processor as a template holding the shared empty stacks, shallow-copies it,
 * and gives the copy a pair popped from the idle pool. Release swaps a dead coroutine's stacks for
 * the empty ones and pushes them back when both clear and the pool holds fewer than MaxIdle pairs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using UnityEngine;
using Coroutine = MoonSharp.Interpreter.Coroutine;

/// <summary>
/// Reuses the value and call stacks of finished MoonSharp coroutines.
/// Script.CreateCoroutine builds a child processor of the script's main
/// processor and wraps it in a new Coroutine. Here one child processor per
/// main processor is kept as a template; a new coroutine gets a
/// MemberwiseClone of it with pooled stacks, and anything unexpected falls
/// back to script.CreateCoroutine.
/// </summary>
internal static class LuaCoroutinePool
{
    /// <summary>
    /// At most four stack pairs wait in the pool; beyond that Release and TryCreate drop them for
    /// the garbage collector.
    /// </summary>
    private const int MaxIdle = 4;
    /// <summary>
    /// Outside development players, Emptied inspects only this many slots past the head; e.g. head
    /// 10 in a 1024-slot array checks slots 10 to 73.
    /// </summary>
    private const int TopCheck = 64;
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private static FieldInfo mainProcessor;
    private static FieldInfo valueStack;
    private static FieldInfo callStack;
    private static FieldInfo coroutineProcessor;
    private static FieldInfo valueStorage;
    private static FieldInfo valueHead;
    private static FieldInfo callStorage;
    private static FieldInfo callHead;
    private static ConstructorInfo childProcessor;
    private static ConstructorInfo newCoroutine;
    private static MethodInfo memberwiseClone;
    /// <summary>
    /// Zero-capacity stacks shared by every template and released processor, so those hold no
    /// pooled stack; Release reads a value stack equal to this as a coroutine already released.
    /// </summary>
    private static object emptyValues;
    private static object emptyCalls;
    /// <summary>
    /// Null until the first Create; afterwards true only if Init's lookups and self-test passed.
    /// </summary>
    private static bool? supported;

    /// <summary>
    /// Keyed by main processor, so a template lives only as long as its script's main processor is
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> templates = new ConditionalWeakTable<object, object>();
    private static readonly Stack<(object values, object calls)> idle = new Stack<(object, object)>();

    /// <summary>
    /// Counts of coroutines built on pooled stacks and through script.CreateCoroutine.
    /// </summary>
    public static int Reused { get; private set; }
    public static int Fresh { get; private set; }

    /// <summary>Script.CreateCoroutine, on pooled stacks when some are available.</summary>
    public static Coroutine Create(Script script, DynValue function)
    {
        Coroutine coroutine;
        // Init runs on the first call and its result is stored; a failed TryCreate, for a foreign
        // function or an empty pool, falls through to MoonSharp.
        if ((supported ?? (supported = Init())) == true
            && TryCreate(script, function, out coroutine))
        {
            Reused++;
            return coroutine;
        }
        Fresh++;
        return script.CreateCoroutine(function).Coroutine;
    }

    /// <summary>
    /// Takes the stacks of a dead coroutine's processor, leaving it the shared
    /// empty ones, and keeps them for reuse if they are clean and the pool has room.
    /// </summary>
    public static void Release(Coroutine coroutine)
    {
        // Only dead coroutines give up their stacks, and nothing is taken while the pool is off.
        if (supported != true || coroutine == null || coroutine.State != CoroutineState.Dead)
            return;

        var processor = coroutineProcessor.GetValue(coroutine);
        if (processor == null)
            return;

        var values = valueStack.GetValue(processor);
        var calls = callStack.GetValue(processor);
        // A value stack that is already the shared empty one means this coroutine was released
        // before, so nothing is taken twice.
        if (values == emptyValues)
            return;

        // The stacks are detached before the room and cleanliness checks, so a dead coroutine lets
        // go of them even when they are not pooled.
        valueStack.SetValue(processor, emptyValues);
        callStack.SetValue(processor, emptyCalls);
        if (idle.Count >= MaxIdle)
            return;
        // Both stacks must clear; any value past a head keeps the pair out of the pool.
        if (!Emptied(values, valueStorage, valueHead) || !Emptied(calls, callStorage, callHead))
        {
            Debug.LogWarning("[LuaCoroutinePool] A finished coroutine left values on its stack; not reusing it.");
            return;
        }
        idle.Push((values, calls));
    }

    private static bool TryCreate(Script script, DynValue function, out Coroutine coroutine)
    {
        coroutine = null;
        // Only a function value owned by this same script goes through the pool; anything else
        // returns false so Create uses script.CreateCoroutine.
        if (function.Type != DataType.Function || function.Function.OwnerScript != script)
            return false;

        var main = mainProcessor.GetValue(script);
        object template;
        if (!templates.TryGetValue(main, out template))
        {
            // The first child processor of a main processor becomes its
            // template; its own stacks go to the pool.
            template = childProcessor.Invoke(new[] { main });
            var pair = (valueStack.GetValue(template), callStack.GetValue(template));
            // The template keeps the shared empty stacks, so no clone starts with a stack of its
            // own.
            valueStack.SetValue(template, emptyValues);
            callStack.SetValue(template, emptyCalls);
            templates.Add(main, template);
            if (idle.Count < MaxIdle)
                idle.Push(pair);
        }
        // With an empty pool the template is still kept, and Create falls back.
        if (idle.Count == 0)
            return false;

        // MemberwiseClone makes a shallow copy, so each other field of the new processor holds the
        // template's value; the self-test checks these against a processor from CreateCoroutine.
        var processor = memberwiseClone.Invoke(template, null);
        var (values, calls) = idle.Pop();
        valueStack.SetValue(processor, values);
        callStack.SetValue(processor, calls);
        ((DynValue[])valueStorage.GetValue(values))[0] = DynValue.NewClosure(function.Function);
        valueHead.SetValue(values, 1);
        coroutine = (Coroutine)newCoroutine.Invoke(new[] { processor });
        return true;
    }

    /// <summary>Clears a stack up to its head and checks that the slots past
    /// the head are empty.</summary>
    private static bool Emptied(object stack, FieldInfo storageField, FieldInfo headField)
    {
        // The cast to object[] works for both stacks because their elements are reference types,
        // which Init checks, and such arrays convert covariantly.
        var storage = (object[])storageField.GetValue(stack);
        var head = (int)headField.GetValue(stack);
        // A head outside 0 to the storage length counts as not emptied, and the stack is left as
        // it is.
        if (head < 0 || head > storage.Length)
        {
            return false;
        }
        // Slots below the head are cleared and the head reset to 0 before the slots above are
        // checked.
        Array.Clear(storage, 0, head);
        headField.SetValue(stack, 0);

        // Development players check all of the storage past the head,
        // elsewhere only the first TopCheck slots.
        for (int i = head, end = Debug.isDebugBuild && !Application.isEditor ? storage.Length : Math.Min(storage.Length, head + TopCheck);
             i < end; i++)
        {
            if (storage[i] != null)
                return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Init – every member is looked up and checked, and a self-test compares
    // a pooled coroutine with MoonSharp's own. Any surprise turns the pool off.
    // ------------------------------------------------------------------

    private static bool Init()
    {
        try
        {
            // Each member is looked up by name; a null from any lookup turns the pool off instead
            // of failing later.
            var processorType = typeof(Script).Assembly.GetType("MoonSharp.Interpreter.Execution.VM.Processor");
            if (processorType == null)
                return Unsupported("no Processor type");

            mainProcessor = typeof(Script).GetField("m_MainProcessor", Members);
            valueStack = processorType.GetField("m_ValueStack", Members);
            callStack = processorType.GetField("m_ExecutionStack", Members);
            coroutineProcessor = typeof(Coroutine).GetField("m_Processor", Members);
            childProcessor = processorType.GetConstructor(Members, null, new[] { processorType }, null);
            newCoroutine = typeof(Coroutine).GetConstructor(Members, null, new[] { processorType }, null);
            memberwiseClone = typeof(object).GetMethod("MemberwiseClone", Members);
            if (mainProcessor == null || valueStack == null || callStack == null || coroutineProcessor == null
                || childProcessor == null || newCoroutine == null || memberwiseClone == null)
                return Unsupported("missing members");

            valueStorage = valueStack.FieldType.GetField("m_Storage", Members);
            valueHead = valueStack.FieldType.GetField("m_HeadIdx", Members);
            callStorage = callStack.FieldType.GetField("m_Storage", Members);
            callHead = callStack.FieldType.GetField("m_HeadIdx", Members);
            // The call stack's element type only has to be a reference type, which lets Emptied
            // read its storage as object[].
            if (valueStorage == null || valueHead == null || callStorage == null || callHead == null
                || valueStorage.FieldType != typeof(DynValue[]) || valueHead.FieldType != typeof(int)
                || !callStorage.FieldType.IsArray || callStorage.FieldType.GetElementType().IsValueType
                || callHead.FieldType != typeof(int))
                return Unsupported("unexpected stack layout");

            // Stacks of capacity 0, built through each stack type's constructor with one int
            // argument.
            emptyValues = Activator.CreateInstance(valueStack.FieldType, Members, null, new object[] { 0 }, null);
            emptyCalls = Activator.CreateInstance(callStack.FieldType, Members, null, new object[] { 0 }, null);

            // Set before the self-test; Create's assignment of Init's result then overwrites it.
            supported = true;
            string why;
            var proven = SelfTest(out why);
            // Drops anything the self-test left pooled, so the real pool starts empty.
            idle.Clear();
            return proven || Unsupported(why);
        }
        catch (Exception ex)
        {
            // Any exception from reflection or the self-test also turns the pool off.
            return Unsupported(ex.Message);
        }
    }

    private static bool Unsupported(string why)
    {
        Debug.LogWarning("[LuaCoroutinePool] Off, every coroutine allocates its own stacks: " + why);
        return false;
    }

    private static bool SelfTest(out string why)
    {
        // The test function yields a + 1 and then returns x * 2 and a: resuming with 4 yields 5,
        // resuming with 10 returns 20 and 4, and the state is read after both.
        Func<Coroutine, string> Run = q => string.Format("{0} {1} {2}",
            q.Resume(DynValue.NewNumber(4)), q.Resume(DynValue.NewNumber(10)),
            q.State);

        why = null;
        var script = new Script(CoreModules.Preset_SoftSandbox);
        var function = script.DoString("return function(a) local x = coroutine.yield(a + 1) return x * 2, a end");

        // The first TryCreate on this new script makes the template, pushes its stacks and pops
        // them right back for the pooled coroutine.
        var original = script.CreateCoroutine(function).Coroutine;
        Coroutine pooled;
        if (!TryCreate(script, function, out pooled))
        {
            why = "self-test coroutine not built";
            return false;
        }

        // Every Processor field but the two stacks must match MoonSharp's own
        // coroutine; a reference to the coroutine itself must point to its own.
        var reference = coroutineProcessor.GetValue(original);
        var copy = coroutineProcessor.GetValue(pooled);
        foreach (var field in reference.GetType().GetFields(Members))
        {
            if (field == valueStack || field == callStack)
                continue;
            var want = field.GetValue(reference);
            var got = field.GetValue(copy);
            // Value-type fields compare by Equals and references by identity, except a field
            // holding a Coroutine, which must be original in MoonSharp's processor and pooled in
            // the copy.
            var same = field.FieldType.IsValueType
                ? Equals(want, got)
                : want is Coroutine ? want == original && got == pooled : want == got;
            if (!same)
            {
                why = "self-test: Processor." + field.Name + " differs";
                return false;
            }
        }
        // Coroutine's own fields, other than its processor, must be identical too.
        foreach (var field in typeof(Coroutine).GetFields(Members))
        {
            if (field == coroutineProcessor)
                continue;
            var want = field.GetValue(original);
            var got = field.GetValue(pooled);
            var same = field.FieldType.IsValueType ? Equals(want, got) : want == got;
            if (!same)
            {
                why = "self-test: Coroutine." + field.Name + " differs";
                return false;
            }
        }

        // Both coroutines then get the same resumes and must print the same results and final
        // state.
        var oldRun = Run(original);
        var newRun = Run(pooled);
        if (newRun != oldRun)
        {
            why = "self-test: ran '" + newRun + "', MoonSharp's '" + oldRun + "'";
            return false;
        }
        return true;
    }
}
