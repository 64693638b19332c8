/*
 * Loads as a game plugin that binds five config entries in Awake and checks for a hotkey in Update
 * each frame. When the hotkey fires, the game window is focused, no input field is active, and
 * game data, a local planet and a player exist, Update calls PowerGridConnector.Run. Any exception
 * from that run is logged as an error and reported through Tip. Tip carries result messages on
 * screen and obeys the ShowResult setting. The three small types at the end hold connection
 * points, planned towers and grouped nodes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace AutoConnectPower
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("DSPGAME.exe")]
    public sealed partial class AutoConnectPowerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Talbeza.dsp.AutoConnectPower";
        public const string PluginName = "AutoConnectPower";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set in Awake and kept static so Tip and other static code can log without a plugin
        /// instance.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<TowerMode> TowerModeConfig;
        internal static ConfigEntry<PlacementMode> PlacementModeConfig;
        internal static ConfigEntry<bool> AutoFoundation;
        internal static ConfigEntry<bool> ShowResult;
        internal static ConfigEntry<KeyboardShortcut> Hotkey;

        void Awake()
        {
            Log = Logger;
            TowerModeConfig = Config.Bind("General", "TowerMode", TowerMode.Alternate,
                "连接塔类型。TeslaOnly = 只使用电力感应塔；Alternate = 长距离连接时交替使用无线输电塔与电力感应塔。");
            PlacementModeConfig = Config.Bind("General", "PlacementMode", PlacementMode.Ghost,
                "落成方式。Ghost = 只生成未建造虚影（默认），由建造无人机或玩家补材料建造；Direct = 直接从背包消耗材料并建成。");
            AutoFoundation = Config.Bind("General", "AutoFoundation", true,
                "连接塔落点在水面/熔岩等液体表面时自动铺地基（3×3 格，消耗地基物品和沙土；已是地基的格不重复消耗）。默认开启。地面上的塔不铺地基；液体表面塔地基材料/沙土不足时会被跳过。");
            ShowResult = Config.Bind("General", "ShowResult", true,
                "在屏幕右下角显示执行结果提示。");
            Hotkey = Config.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt),
                "自动连接电网快捷键（默认 Alt+C，留空/None 关闭）。格式示例：C + LeftAlt；也可以只写一个键，如 F8。");
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载，快捷键 {Hotkey.Value}。");
        }

        void Update()
        {
            // Hotkey stays null until Awake binds it, so an early Update returns here.
            if (Hotkey == null || !IsHotkeyDown(Hotkey.Value)) return;
            // Ignores the key while the window is unfocused or while VFInput reports GUI or text
            // input.
            if (!Application.isFocused || VFInput.onGUI || VFInput.inputing) return;
            if (GameMain.data == null || GameMain.localPlanet == null || GameMain.mainPlayer == null) return;
            try { PowerGridConnector.Run(); }
            catch (Exception e) { Logger.LogError("自动连接电网失败：" + e); Tip("自动连接电网失败，请查看 BepInEx 日志"); }
        }

        static bool IsHotkeyDown(KeyboardShortcut shortcut)
        {
            // A MainKey of None is how an empty shortcut setting turns the feature off.
            if (shortcut.MainKey == KeyCode.None) return false;
            // GetKeyDown is true only on the frame the key goes down, so holding it triggers one
            // run; modifiers use GetKey because they are held. Keys outside Modifiers are not
            // checked, so extra held keys still match.
            if (!Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        internal static void Tip(string message)
        {
            if (message == null) return;
            // While ShowResult is still unbound, tips are shown.
            if (ShowResult != null && !ShowResult.Value) return;
            if (GameMain.data == null || GameMain.mainPlayer == null) return;
            try
            {
                UIRealtimeTip.Popup(message, true, 0);
            }
            catch (Exception e)
            {
                // If the popup throws, the message still reaches the log.
                Log.LogInfo(message);
                Log.LogWarning("UIRealtimeTip 提示失败: " + e);
            }
        }
    }

    internal readonly struct ConnNode
    {
        public readonly Vector3 Dir;
        public readonly float Connect;
        public readonly float Cover;
        public readonly bool IsGhost;

        public ConnNode(Vector3 dir, float connect, float cover, bool isGhost = false)
        {
            Dir = dir;
            Connect = connect;
            Cover = cover;
            IsGhost = isGhost;
        }
    }

    internal sealed class PlannedTower
    {
        public int ProtoId;
        public Vector3 Dir;
        public float Connect;
        public float Cover;
        public bool Skip;
        public int HashId = -1;
    }

    internal sealed class PowerComponent
    {
        public int NetworkId;
        public readonly List<ConnNode> Nodes = new List<ConnNode>();
    }
}
