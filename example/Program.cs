// 示例：做宿主游戏的那一部分——搭场景，像 BepInEx 那样加载插件，跑帧，读玩家一行一条的命令。
using BepInEx;
using BepInEx.Bootstrap;
using MoreUIPanel;
using Photon.Pun;
using RandomValuablePrice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Valuables made by spawn, in spawn order; list prints from here, so valuables created any
    /// other way are not listed.
    /// </summary>
    private static readonly List<ValuableObject> Items = new List<ValuableObject>();
    private static BaseUnityPlugin _plugin;
    private static PhysGrabber _grabber;
    /// <summary>
    /// Unscaled time before which no command is taken from the queue, while frames keep running; it
    /// starts at zero, so commands are taken at once.
    /// </summary>
    private static float _waitUntil;

    private static void Main(string[] args)
    {
        // Sets the culture of the main thread, where Run parses numbers and formats prices, so 1.5
        // is read and printed with a dot whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        PhotonNetwork.NickName = args.Length > 0 ? args[0] : "玩家";
        // ViewID 1 is registered here, so a spawn that asks for 1 is refused as taken.
        new GameObject("PunManager").AddComponent<PunManager>().gameObject.AddComponent<PhotonView>().ViewID = 1;
        new GameObject("RunManager").AddComponent<RunManager>().levelCurrent = new Level { name = "Level - Manor" };
        new GameObject("GameDirector").AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        _grabber = new GameObject("Player").AddComponent<PhysGrabber>();
        // 像加载器那样：装了 MoreUIPanel（它的程序集在）就先加载它，软依赖排在前面
        var hudPlugin = Type.GetType("MoreUIPanel.MoreUIPanelPlugin, MoreUIPanel");
        // Type.GetType gives null when the assembly cannot be found, and the program then runs
        // without the HUD plugin.
        if (hudPlugin != null) Chainloader.LoadPlugin(hudPlugin);
        // The plugin's Awake runs inside LoadPlugin, after the scene objects above exist; the
        // component is kept so that set can reach its Config and shutdown can destroy it.
        _plugin = Chainloader.LoadPlugin(typeof(RandomValueMod));
        // 另一个插件订阅公开事件
        RandomValueAPI.OnItemRandomized += (vo, oldPrice, newPrice) =>
            Console.WriteLine($"[API] {vo.name}: {oldPrice:F0} → {newPrice:F0}");

        var input = new ConcurrentQueue<string>();
        // Console reading blocks, so it runs on its own thread and hands trimmed lines over
        // through the queue; the null queued at end of input stops the loop.
        new Thread(() =>
        {
            string read;
            while ((read = Console.ReadLine()) != null) input.Enqueue(read.Trim());
            input.Enqueue(null);
        }) { IsBackground = true }.Start();
        while (true)
        {
            Engine.Frame();
            // A frame runs on every pass, even when no command is taken. While waiting, lines stay
            // queued in order: after wait 2 at time 5.0, nothing is taken until 7.0.
            if (Time.unscaledTime < _waitUntil || !input.TryDequeue(out var line)) { Thread.Sleep(10); continue; }
            if (line == null || line == "quit") break;
            if (line.Length == 0) continue;
            // A failing command, such as a missing word that indexes past w or a number that does
            // not parse, only prints its message, and the loop carries on.
            try { Run(line); }
            catch (Exception ex) { Console.WriteLine("命令出错: " + line + " (" + ex.GetBaseException().Message + ")"); }
        }
        UnityEngine.Object.Destroy(_plugin);
    }

    private static void Run(string line)
    {
        // At most four parts, so the last one keeps its spaces: spawn 7 120 Gold Bar gives spawn,
        // 7, 120 and Gold Bar.
        string[] w = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "spawn":
                int viewId = int.Parse(w[1]);
                // Setting a ViewID that is taken would replace the registered view, so the command
                // stops first.
                if (PhotonView.Find(viewId) != null) { Console.WriteLine("ViewID 已被占用: " + viewId); return; }
                var go = new GameObject(w[3]);
                go.AddComponent<PhotonView>().ViewID = viewId;
                go.AddComponent<PhysGrabObject>();
                var valuable = go.AddComponent<ValuableObject>();
                valuable.dollarValue = float.Parse(w[2]);
                Items.Add(valuable);
                break;
            case "grab":
                var grabbed = PhotonView.Find(int.Parse(w[1]))?.GetComponent<PhysGrabObject>();
                if (grabbed == null) { Console.WriteLine("没有这个物品: " + w[1]); return; }
                grabbed.GrabStarted(_grabber);
                grabbed.GrabEnded(_grabber);
                break;
            case "set":
                // 键含空格时加引号：set 界面 "显示 HUD" false
                var m = Regex.Match(line, "^set (\\S+) (?:\"([^\"]+)\"|(\\S+)) ?(.*)$");
                string section = m.Groups[1].Value, key = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                var entry = _plugin.Config[section, key];
                entry.SetSerializedValue(m.Groups[4].Value);
                // BoxedValue is read back after conversion and any range clamp, so this prints the
                // stored value, not the typed text.
                Console.WriteLine("[设置] " + section + " / " + key + " = " + entry.BoxedValue);
                break;
            case "list":
                foreach (var vo in Items)
                    Console.WriteLine($"{vo.GetComponent<PhotonView>().ViewID} {vo.name} {vo.dollarValue:F0}");
                break;
            case "hud":
                DrawHud();
                break;
            case "state":
                // Enum.Parse is case-sensitive here: state Win works, state win throws.
                GameDirector.instance.currentState = Enum.Parse<GameDirector.gameState>(w[1]);
                break;
            case "wait":
                _waitUntil = Time.unscaledTime + float.Parse(w[1]);
                break;
            case "host":
                // The number is a local port; host opens the room on it and join connects to it.
                PhotonNetwork.CreateRoom(int.Parse(w[1]));
                break;
            case "join":
                PhotonNetwork.JoinRoom(int.Parse(w[1]));
                break;
            default:
                Console.WriteLine("未知命令: " + w[0]);
                break;
        }
    }

    // 单独成方法：没装 MoreUIPanel 时只有这条命令出错
    private static void DrawHud()
    {
        // Draw returns lines only for visible panels, so an empty list means no panel is showing.
        var lines = HudAPI.Draw();
        Console.WriteLine(lines.Count == 0 ? "HUD 已隐藏" : string.Join("\n", lines));
    }
}
