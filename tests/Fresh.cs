// Runs each test in a fresh copy of the plug-in, its stand-ins, the example host and these tests, so
// every test starts from a new game: the engine's, the loader's and the plug-in's statics are new.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

sealed class Fresh : AssemblyLoadContext
{
    static readonly string[] Own = { "Engine", "BepInEx", "Game", "Coroner", "Emotes", "PlayerMimics", "Example", "Tests" };

    static Fresh current;
    static bool looksHere;

    // Finding a type by name (AccessTools.TypeByName) searches every loaded assembly, the earlier
    // tests' copies first; this makes it look in the running test's copy first.
    static bool TypeHere(string name, ref Type __result)
    {
        foreach (var assembly in current.Assemblies)
            if (assembly.GetType(name, false) is { } type) { __result = type; return false; }
        return true;
    }

    protected override Assembly Load(AssemblyName name) =>
        Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

    /// <summary>
    /// Called first in a test: outside a fresh copy it runs the same test in one and returns true;
    /// inside it returns false, and the test goes on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool Elsewhere([CallerMemberName] string test = "")
    {
        var type = new StackFrame(1).GetMethod()!.DeclaringType!;
        if (GetLoadContext(type.Assembly) != Default) return false;
        current = new Fresh();
        if (!looksHere) { looksHere = true; new Harmony("tests.fresh").Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName)), new HarmonyMethod(typeof(Fresh), nameof(TypeHere))); }
        var copy = current.LoadFromAssemblyName(new AssemblyName("Tests")).GetType(type.FullName!)!;
        try { copy.GetMethod(test)!.Invoke(Activator.CreateInstance(copy), null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        return true;
    }
}
