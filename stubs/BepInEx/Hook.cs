// Stand-in for the runtime detour library: a Hook routes calls of a method to a delegate (through Harmony), which gets the original as its first argument.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour.Hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new();
        // Set while the original body is called, so the prefix lets that one call through.
        [ThreadStatic] static bool bypass;

        readonly MethodBase from;
        readonly Delegate to;
        readonly Delegate orig;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
            // orig is a delegate of the type of to's first parameter that calls CallOriginal with its arguments.
            var invoke = to.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void)) call = Expression.Convert(call, invoke.ReturnType);
            orig = Expression.Lambda(invoke.DeclaringType, call, ps).Compile();

            hooks[from] = this;
            bool returns = from is MethodInfo m && m.ReturnType != typeof(void);
            harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(returns ? nameof(Prefix) : nameof(PrefixVoid), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        object CallOriginal(object[] args)
        {
            bypass = true;
            try
            {
                return from.IsStatic
                    ? from.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null)
                    : from.Invoke(args[0], BindingFlags.DoNotWrapExceptions, null, args[1..], null);
            }
            finally { bypass = false; }
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (bypass || !hooks.TryGetValue(__originalMethod, out var hook))
            {
                bypass = false;
                return true;
            }
            var args = new List<object> { hook.orig };
            if (!__originalMethod.IsStatic) args.Add(__instance);
            args.AddRange(__args);
            __result = hook.to.Method.Invoke(hook.to.Target, BindingFlags.DoNotWrapExceptions, null, args.ToArray(), null);
            return false;
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }
    }
}
