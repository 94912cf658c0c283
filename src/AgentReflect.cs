/*
 * Reads fields and calls methods by name through reflection. It searches public and non-public,
 * instance and static members, starting at the runtime type and going up through its base types.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

internal static class AgentReflect
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static T Field<T>(object target, string name) where T : class
    {
        if (target == null) return null;
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            var field = t.GetField(name, Any);
            // The first type in the chain that declares the name wins. A value that is not a T
            // comes back as null, the same as a missing field.
            if (field != null) return field.GetValue(target) as T;
        }
        return null;
    }

    public static object Call(object target, string method, params object[] args)
    {
        if (target == null) return null;
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            // Overloads are told apart only by parameter count, so the first method with that name
            // and count is invoked. If none is found, MissingMethodException is thrown.
            var found = t.GetMethods(Any).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (found != null) return found.Invoke(target, args);
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    public static PointerEventData LeftClick() => new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
}
