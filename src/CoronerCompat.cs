using BepInEx.Bootstrap;
using GameNetcodeStuff;

namespace PlayerMimics;

// Optional Coroner support. CoronerBridge touches Coroner's types, so it is only called once the
// loader lists Coroner.
internal static class CoronerCompat
{
    internal static bool Installed => Chainloader.PluginInfos.ContainsKey("com.elitemastereric.coroner");

    internal static void Init()
    {
        if (Installed) CoronerBridge.Init();
    }

    internal static void OnDisguised(string name)
    {
        if (Installed) CoronerBridge.RegisterFor(name);
    }

    internal static void OnKill(MimicDisguise disguise, PlayerControllerB victim)
    {
        if (Installed) CoronerBridge.ReportKill(disguise.Name, victim);
    }
}
