// The start: does the host's part and no more. It builds the stand-in game world, loads the
// plug-in the way BepInEx does, runs frames, then hands each line of standard input to the game
// console. End of input destroys the plug-in. "-batchmode" starts a headless dedicated server.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class StandInHost
{
    public const float FrameSeconds = 1f / 60f;
    public static Terminal Console;
    public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

    /// <summary>The game's world: session, scene, zones, camera, local player and one object of each patched kind.</summary>
    public static void CreateWorld(bool batchMode)
    {
        Application.isBatchMode = batchMode;
        var net = new GameObject("_NetworkManager");
        net.AddComponent<ZNet>().m_isDedicated = batchMode;
        net.AddComponent<ZNetScene>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("Heightmap").AddComponent<Heightmap>();
        if (batchMode) return;

        Console = new GameObject("Console").AddComponent<Terminal>();
        Terminal.m_terminalInitialized = true;
        new GameObject("_GameMain").AddComponent<EnvMan>();
        new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
        var cameraObject = new GameObject("Main Camera");
        cameraObject.AddComponent<GameCamera>();
        Camera.main = cameraObject.AddComponent<Camera>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

        Spawn<ArmorStand>(); Spawn<ItemStand>(); Spawn<PrivateArea>(); Spawn<TeleportWorld>(); Spawn<VisEquipment>();
        Spawn<Smelter>(); Spawn<Fireplace>(); Spawn<CookingStation>(); Spawn<CraftingStation>(); Spawn<StationExtension>();
        var light = new GameObject("LightLod");
        light.AddComponent<Light>();
        light.AddComponent<LightLod>();
        Spawn<LightFlicker>(); Spawn<SmokeRenderer>(); Spawn<Windmill>(); Spawn<Vagon>(); Spawn<EffectFade>();
        Spawn<MaterialFader>(); Spawn<ZSFX>(); Spawn<LineConnect>(); Spawn<Piece>(); Spawn<ItemDrop>(); Spawn<Door>();
    }

    private static T Spawn<T>() where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>Starts each plug-in of the assembly as the loader does: its info goes into PluginInfos, then it is added to a GameObject (Awake runs).</summary>
    public static void LoadPlugins(System.Reflection.Assembly assembly)
    {
        var manager = new GameObject("BepInEx_Manager");
        foreach (var type in assembly.GetTypes())
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
            var info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            info.Instance = plugin;
            Plugins.Add(plugin);
        }
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(FrameSeconds);
    }

    /// <summary>Destroys every plug-in (OnDestroy runs), then the world.</summary>
    public static void Stop()
    {
        foreach (var plugin in Plugins)
        {
            Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
            UnityEngine.Object.Destroy(plugin.gameObject);
        }
        Plugins.Clear();
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(go);
        Terminal.m_terminalInitialized = false;
        Player.m_localPlayer = null;
        Camera.main = null;
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        StandInHost.CreateWorld(Array.IndexOf(args, "-batchmode") >= 0);
        StandInHost.LoadPlugins(typeof(RalsaLia.Launch).Assembly);
        StandInHost.RunFrames(120);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (StandInHost.Console != null) StandInHost.Console.TryRunCommand(line);
            StandInHost.RunFrames(60);
        }
        StandInHost.Stop();
    }
}
