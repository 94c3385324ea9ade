// Stand-in for MonoMod's RuntimeDetour.Hook: detours a method to a delegate through Lib.Harmony. A Harmony prefix
// runs the newest hook, whose orig runs the hook before it, and so on down to a reverse-patched copy of the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public partial class Hook : IDisposable
    {
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        static readonly Dictionary<RuntimeMethodHandle, Target> targets = new Dictionary<RuntimeMethodHandle, Target>();
        static ModuleBuilder stubs;

        // One hooked method: its chain of hooks (oldest first) and a way to run the original.
        sealed class Target
        {
            internal MethodBase method;
            internal Func<object[], object> original;
            internal readonly List<Hook> chain = new List<Hook>();
        }

        readonly Target target;
        readonly Func<object[], object> detour;
        readonly Delegate orig;

        public Hook(MethodBase from, Delegate to)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            var invoke = to.GetType().GetMethod("Invoke");
            var parameters = invoke.GetParameters();
            int arguments = (from.IsStatic ? 0 : 1) + from.GetParameters().Length;
            if (parameters.Length != arguments + 1 || !typeof(Delegate).IsAssignableFrom(parameters[0].ParameterType))
                throw new ArgumentException("The detour " + to.GetType() + " does not fit " + from.DeclaringType + "." + from.Name);
            detour = Invoker(Expression.Constant(to), invoke.ReturnType, parameters.Select(p => p.ParameterType).ToArray(),
                (callee, args) => Expression.Invoke(callee, args));
            orig = Relay(parameters[0].ParameterType, CallBelow);
            if (!targets.TryGetValue(from.MethodHandle, out target))
            {
                target = new Target { method = from, original = Original(from) };
                targets.Add(from.MethodHandle, target);
            }
            if (target.chain.Count == 0)
                harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(ReturnType(from) == typeof(void) ? nameof(PrefixVoid) : nameof(Prefix),
                    BindingFlags.Static | BindingFlags.NonPublic)));
            target.chain.Add(this);
        }

        public void Dispose()
        {
            if (!target.chain.Remove(this)) return;
            if (target.chain.Count == 0) harmony.Unpatch(target.method, HarmonyPatchType.Prefix, harmony.Id);
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            __result = Run(__originalMethod, __instance, __args);
            return false;
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            Run(__originalMethod, __instance, __args);
            return false;
        }

        static object Run(MethodBase method, object instance, object[] args)
        {
            var chain = targets[method.MethodHandle].chain;
            return chain[chain.Count - 1].Call(method.IsStatic ? args : args.Prepend(instance).ToArray());
        }

        // Runs this hook's detour with the arguments of the hooked method (the instance first, if any).
        object Call(object[] args) => detour(args.Prepend(orig).ToArray());

        // What this hook's orig does: run the hook added before it, or the original when there is none.
        object CallBelow(object[] args)
        {
            int index = target.chain.IndexOf(this);
            return index > 0 ? target.chain[index - 1].Call(args) : target.original(args);
        }

        static Type ReturnType(MethodBase method) => method is MethodInfo info ? info.ReturnType : typeof(void);

        // A copy of the original method's body, made by Harmony's reverse patch into a static stub of the same shape.
        static Func<object[], object> Original(MethodBase method)
        {
            stubs ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("HookOriginals"), AssemblyBuilderAccess.Run).DefineDynamicModule("HookOriginals");
            var types = (method.IsStatic ? new Type[0] : new[] { method.DeclaringType }).Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
            var type = stubs.DefineType("Original" + targets.Count + "_" + method.Name, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var stub = type.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.Static, ReturnType(method), types);
            var il = stub.GetILGenerator();
            il.Emit(OpCodes.Newobj, typeof(NotImplementedException).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Throw);
            var created = type.CreateType().GetMethod("Invoke");
            Harmony.ReversePatch(method, new HarmonyMethod(created));
            return Invoker(null, created.ReturnType, types, (_, args) => Expression.Call(created, args));
        }

        // A function taking the arguments as an object array and returning the (boxed) result of the call built by make.
        static Func<object[], object> Invoker(Expression callee, Type returnType, Type[] types, Func<Expression, Expression[], Expression> make)
        {
            var args = Expression.Parameter(typeof(object[]), "args");
            var call = make(callee, types.Select((t, i) => (Expression)Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), t)).ToArray());
            Expression body = returnType == typeof(void) ? Expression.Block(call, Expression.Constant(null)) : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<object[], object>>(body, args).Compile();
        }

        // A delegate of the given type that hands its arguments to next.
        static Delegate Relay(Type delegateType, Func<object[], object> next)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}
