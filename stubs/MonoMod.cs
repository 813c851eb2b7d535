// Stand-in for MonoMod.RuntimeDetour, handed on to Lib.Harmony, for the void instance methods that
// the plugin hooks. Once a hook is on a method, every call of it, direct or through reflection, runs
// the hook's delegate with orig, which runs the hook put on before it or else the method's own body,
// and the instance.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Hook>> hooksByMethod = new Dictionary<MethodBase, List<Hook>>();
        // The method whose next call runs its own body, set by the innermost orig.
        [ThreadStatic] private static MethodBase runningOriginal;

        internal readonly MethodBase method;
        internal readonly Delegate hookDelegate;

        public Hook(MethodBase method, Delegate hookDelegate)
        {
            this.method = method;
            this.hookDelegate = hookDelegate;
            if (!hooksByMethod.TryGetValue(method, out var hooks))
            {
                hooksByMethod[method] = hooks = new List<Hook>();
                harmony.Patch(method, new HarmonyMethod(typeof(Hook), nameof(Prefix)));
            }
            hooks.Add(this);
        }

        public void Dispose() => hooksByMethod[method].Remove(this);

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            var hooks = hooksByMethod[__originalMethod];
            if (runningOriginal == __originalMethod || hooks.Count == 0)
            {
                runningOriginal = null;
                return true;
            }
            Run(__originalMethod, hooks.ToArray(), __instance, __args);
            return false;
        }

        private static void Run(MethodBase method, Hook[] hooks, object self, object[] args)
        {
            if (hooks.Length == 0)
            {
                runningOriginal = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }
            var hookDelegate = hooks[^1].hookDelegate;
            var invoke = hookDelegate.GetType().GetMethod("Invoke");
            var orig = Orig(invoke.GetParameters()[0].ParameterType, (origSelf, origArgs) => Run(method, hooks[..^1], origSelf, origArgs));
            invoke.Invoke(hookDelegate, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }.Concat(args).ToArray(), null);
        }

        // A delegate of the orig type that hands its instance and arguments on to next.
        private static Delegate Orig(Type origType, Action<object, object[]> next)
        {
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var args = Expression.NewArrayInit(typeof(object), parameters.Skip(1).Select(p => Expression.Convert(p, typeof(object))));
            var call = Expression.Invoke(Expression.Constant(next), Expression.Convert(parameters[0], typeof(object)), args);
            return Expression.Lambda(origType, call, parameters).Compile();
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly List<Hook> hooks = new List<Hook>();

        public static void Add(MethodBase method, Delegate hookDelegate) => hooks.Add(new Hook(method, hookDelegate));

        // Takes off the last hook on the method with an equal delegate.
        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            var index = hooks.FindLastIndex(hook => hook.method == method && hook.hookDelegate.Equals(hookDelegate));
            if (index < 0)
                return;
            hooks[index].Dispose();
            hooks.RemoveAt(index);
        }
    }
}
