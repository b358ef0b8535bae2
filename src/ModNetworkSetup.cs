/*
 * Creates a network prefab entirely in code and spawns one instance of it on the host. Install
 * first invokes the assembly's non-public static methods marked RuntimeInitializeOnLoadMethod. It
 * then detours GameNetworkManager.Start to build and register the prefab, and StartOfRound.Awake
 * to spawn it. Registration must happen before spawning, and while prefab is still null Spawn does
 * nothing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using Unity.Netcode;
using UnityEngine;

namespace PlayerMimics;

/// <summary>
/// Wires the mod NetworkBehaviour into Netcode with no asset bundle, so the
/// mod data travels host-to-client.
/// </summary>
internal static class ModNetworkSetup
{
    /// <summary>
    /// Netcode pairs the prefab across peers by this hash, so the host and every client must build
    /// it with the same value.
    /// </summary>
    private const uint PrefabId = 0x79AA1AC9; // stable across sessions and versions

    private static GameObject prefab;
    private static Hook registerHook;
    private static Hook spawnHook;

    internal static void Install()
    {
        // Run every static [RuntimeInitializeOnLoadMethod] of this assembly.
        foreach (Type type in LoadableTypes())
        foreach (MethodInfo m in type.GetMethods(
            BindingFlags.NonPublic | BindingFlags.Static))
        {
            if (m.GetCustomAttributes(
                typeof(RuntimeInitializeOnLoadMethodAttribute), inherit: false).Length > 0)
                m.Invoke(null, null);
        }

        registerHook = new Hook(
            typeof(GameNetworkManager).GetMethod("Start",
                BindingFlags.Instance | BindingFlags.NonPublic),
            (Action<Action<GameNetworkManager>, GameNetworkManager>)Register);
        spawnHook = new Hook(
            typeof(StartOfRound).GetMethod("Awake",
                BindingFlags.Instance | BindingFlags.NonPublic),
            (Action<Action<StartOfRound>, StartOfRound>)Spawn);
    }

    private static Type[] LoadableTypes()
    {
        // If some types fail to load, the ones that did load are still scanned.
        try { return Assembly.GetExecutingAssembly().GetTypes(); }
        catch (ReflectionTypeLoadException e)
        { return Array.FindAll(e.Types, t => t != null); }
    }

    private static void Register(Action<GameNetworkManager> orig, GameNetworkManager self)
    {
        orig(self);

        prefab = new GameObject("ModNetwork");
        prefab.hideFlags = HideFlags.HideAndDontSave;
        NetworkObject no = prefab.AddComponent<NetworkObject>();
        no.GlobalObjectIdHash = PrefabId;
        prefab.AddComponent<ModNetwork>();

        NetworkManager.Singleton.AddNetworkPrefab(prefab);
    }

    private static void Spawn(Action<StartOfRound> orig, StartOfRound self)
    {
        orig(self);
        // Only the server spawns the object, and Netcode then creates it on connected clients.
        if (prefab != null && NetworkManager.Singleton.IsServer)
            UnityEngine.Object.Instantiate(prefab).GetComponent<NetworkObject>().Spawn();
    }
}
