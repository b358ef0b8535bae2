// Runs each test in a fresh copy of the plug-in, its stand-ins, the example host and these tests, so
// every test starts from a new game: the engine's, the loader's and the plug-in's statics are new.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

sealed class Fresh : AssemblyLoadContext
{
    static readonly string[] Own = { "Engine", "BepInEx", "Game", "Coroner", "Emotes", "PlayerMimics", "Example", "Tests" };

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
        var copy = new Fresh().LoadFromAssemblyName(new AssemblyName("Tests")).GetType(type.FullName!)!;
        try { copy.GetMethod(test)!.Invoke(Activator.CreateInstance(copy), null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        return true;
    }
}
