/*
 * Plugin entry point that binds the settings, turns them into a RandomizationConfig and hooks the
 * game's grab start to randomize each valuable's price once. Offline or as room master, a grab
 * prices the item at once; as a room client it sends a request RPC to the master through
 * RandomValueRpcRelay, which broadcasts the result. Changes to the nine shared settings rebuild
 * CurrentConfig and, on the master, push a fresh snapshot with a new seed. modifiedItemIds and
 * priceCache are static state shared with the relay, and the HUD is driven from Update only when
 * the panel plugin is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using RandomValueLib;
using System;
using System.Collections.Generic;
using System.Linq;
namespace RandomValuablePrice
{
    [BepInPlugin("talbevo.RandomValuablePrice", "随机贵重物品价格", "2.0.8")]
    [BepInDependency("brametia.MoreUIPanel", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("REPO.exe")]
    public class RandomValueMod : BaseUnityPlugin
    {
        /// <summary>
        /// ApplyHarmonyPatches applies the patches by hand through this instance.
        /// </summary>
        private readonly Harmony harmony = new Harmony("talbevo.RandomValuablePrice");
        // 配置项
        public static ConfigEntry<bool> EnableValueRandomization;
        public static ConfigEntry<float> MinValueMultiplier;
        public static ConfigEntry<float> MaxValueMultiplier;
        public static ConfigEntry<bool> EnableVerboseLogging;
        public static ConfigEntry<string> BlacklistKeywords;
        public static ConfigEntry<string> WhitelistKeywords;
        public static ConfigEntry<bool> EnableBlacklistMode;
        public static ConfigEntry<bool> EnableWhitelistMode;
        public static ConfigEntry<bool> ExcludeHighValueItems;
        public static ConfigEntry<float> HighValueThreshold;
        public static ConfigEntry<bool> CashBagRandomizationToggle;
        public static ConfigEntry<bool> ShowHud;
        // 静态变量
        public static RandomizationConfig CurrentConfig { get; private set; }
        /// <summary>
        /// Seed passed to every ApplyRandomPrice call; set by the master when publishing and by
        /// every client when a snapshot arrives, and 0 until then.
        /// </summary>
        public static int CurrentLevelSeed { get; set; }
        public static ManualLogSource StaticLogger { get; private set; }
        // 已修改物品集合 & 价格缓存
        public static HashSet<int> modifiedItemIds = new HashSet<int>();
        /// <summary>
        /// Both collections are keyed by PhotonView ViewID in a room and by Unity instance ID
        /// offline. modifiedItemIds marks items already handled so later grabs skip them.
        /// priceCache holds randomized prices, filled only in multiplayer, which the master replays
        /// to players who join later.
        /// </summary>
        public static Dictionary<int, float> priceCache = new Dictionary<int, float>();
        // 装了 MoreUIPanel 才碰 HUD 类，否则加载它就会抛异常
        private static bool hudInstalled;
        /// <summary>
        /// Order matters: the logger is set first because later steps log, entries are bound before
        /// UpdateConfig reads them, and CurrentConfig exists before any handler or grab uses it.
        /// Only the nine settings hooked below go to the room; the on/off switch, HUD and logging
        /// settings stay local.
        /// </summary>
        private void Awake()
        {
            StaticLogger = Logger;
            StaticLogger.LogInfo("随机贵重物品价格 v2.0.6");
            CreateConfigEntries();
            UpdateConfig();
            // 所有配置项变化 → 全量发布
            MinValueMultiplier.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            MaxValueMultiplier.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            EnableBlacklistMode.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            BlacklistKeywords.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            EnableWhitelistMode.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            WhitelistKeywords.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            ExcludeHighValueItems.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            HighValueThreshold.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            CashBagRandomizationToggle.SettingChanged += (sender, e) => { UpdateConfig(); PublishConfigIfMaster(); };
            ApplyHarmonyPatches();
            hudInstalled = Chainloader.PluginInfos.ContainsKey("brametia.MoreUIPanel");
            if (hudInstalled) RandomValueHud.Init();
        }
        /// <summary>
        /// 主机：本地配置变更后立即发布到全局 Room Property
        /// 保证 SetValue + Publish 同帧，不留缝隙给新玩家
        /// </summary>
        private void PublishConfigIfMaster()
        {
            // Clients return here, so their own edits to shared settings are not broadcast and are
            // overwritten by the next snapshot they receive.
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
            var relay = RandomValueRpcRelay.Instance;
            if (relay == null) return;
            // A new seed is taken on every shared setting change, so editing a setting mid-level
            // also changes the seed for items randomized afterwards.
            CurrentLevelSeed = relay.GetLevelSeed();
            relay.PublishConfigSnapshot(CurrentConfig, CurrentLevelSeed);
        }
        /// <summary>
        /// 根据当前配置项生成随机化配置
        /// </summary>
        private void UpdateConfig()
        {
            // Keywords are split on comma, semicolon or pipe, trimmed and lowercased, and
            // whitespace-only pieces are dropped: " Gold;Vase | " gives ["gold", "vase"].
            CurrentConfig = new RandomizationConfig
            {
                MinMultiplier = MinValueMultiplier.Value,
                MaxMultiplier = MaxValueMultiplier.Value,
                EnableBlacklist = EnableBlacklistMode.Value,
                BlacklistKeywords = BlacklistKeywords.Value.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.Trim().ToLower()).Where(k => !string.IsNullOrEmpty(k)).ToList(),
                EnableWhitelist = EnableWhitelistMode.Value,
                WhitelistKeywords = WhitelistKeywords.Value.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.Trim().ToLower()).Where(k => !string.IsNullOrEmpty(k)).ToList(),
                ExcludeHighValueItems = ExcludeHighValueItems.Value,
                HighValueThreshold = HighValueThreshold.Value,
                RandomizeCashBags = CashBagRandomizationToggle.Value
            };
        }
        /// <summary>
        /// The ranges make the config system clamp values: minimum 0.1 to 5, maximum 0.5 to 10,
        /// threshold 1000 to 1000000. The defaults give 0.5x to 2x.
        /// </summary>
        private void CreateConfigEntries()
        {
            EnableValueRandomization = Config.Bind("基础设置", "随机化物品价格", true);
            MinValueMultiplier = Config.Bind("价格设置", "最小价格倍率", 0.5f, new ConfigDescription("最小倍率", new AcceptableValueRange<float>(0.1f, 5.0f)));
            MaxValueMultiplier = Config.Bind("价格设置", "最大价格倍率", 2.0f, new ConfigDescription("最大倍率", new AcceptableValueRange<float>(0.5f, 10.0f)));
            EnableBlacklistMode = Config.Bind("黑白名单", "启用黑名单模式", true);
            BlacklistKeywords = Config.Bind("黑白名单", "黑名单关键词", "");
            EnableWhitelistMode = Config.Bind("黑白名单", "启用白名单模式", false);
            WhitelistKeywords = Config.Bind("黑白名单", "白名单关键词", "");
            ExcludeHighValueItems = Config.Bind("特殊排除规则", "排除高价物品", false);
            HighValueThreshold = Config.Bind("特殊排除规则", "高价阈值", 50000f, new ConfigDescription("阈值", new AcceptableValueRange<float>(1000f, 1000000f)));
            CashBagRandomizationToggle = Config.Bind("特殊排除规则", "现金袋随机化", false);
            ShowHud = Config.Bind("界面", "显示 HUD", true,
                "在屏幕右下角显示随机化状态（需要安装 MoreUIPanel）。");
            EnableVerboseLogging = Config.Bind("调试", "详细日志", true);
        }
        private void ApplyHarmonyPatches()
        {
            // Postfixes run after the game's own GrabStarted and GrabEnded on each PhysGrabObject.
            harmony.Patch(
                original: AccessTools.Method(typeof(PhysGrabObject), "GrabStarted"),
                postfix: new HarmonyMethod(typeof(PhysGrabObjectPatch), "Postfix_GrabStarted")
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(PhysGrabObject), "GrabEnded"),
                postfix: new HarmonyMethod(typeof(PhysGrabObjectPatch), "Postfix_GrabEnded")
            );
        }
        private void Update()
        {
            // 让 RPC 中继在进房间前就挂在 PunManager 上，才能收到 Photon 回调
            _ = RandomValueRpcRelay.Instance;
            if (hudInstalled) RandomValueHud.Tick();
        }
        private void OnDestroy()
        {
            if (hudInstalled) RandomValueHud.Shutdown();
        }
        /// <summary>
        /// 已触顶提示（原价 ≥ 999999 时）
        /// </summary>
        public static string CapNote(float oldPrice)
        {
            // Appended to the local grab log lines when the original price is at or above
            // RandomValueService.MaxPrice.
            if (oldPrice >= RandomValueService.MaxPrice) return "  (已触顶)";
            return string.Empty;
        }
        /// <summary>
        /// 清除已修改物品集合与价格缓存
        /// </summary>
        public static void ClearCache()
        {
            // Also drops cached prices, so nothing from a previous session is replayed to joining
            // players.
            modifiedItemIds.Clear();
            priceCache.Clear();
            if (EnableVerboseLogging.Value)
                StaticLogger.LogInfo("[Cache] 已清空缓存");
        }
    }
    /// <summary>
    /// Harmony Patch：监听物品抓取事件
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject))]
    public static class PhysGrabObjectPatch
    {
        /// <summary>
        /// Decides who randomizes a grabbed valuable: offline or as master it prices the item
        /// locally, and as a client it asks the master by RPC. The item is added to modifiedItemIds
        /// before either path runs, so a client that never gets a reply will not ask again on a
        /// later grab.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("GrabStarted")]
        public static void Postfix_GrabStarted(PhysGrabObject __instance, PhysGrabber player)
        {
            if (!RandomValueMod.EnableValueRandomization.Value) return;
            var valuable = __instance.GetComponent<ValuableObject>();
            if (valuable == null) return;
            // 用 PhotonView.ViewID 作为唯一标识，而非 InstanceID
            // （InstanceID 在不同客户端上可能碰撞）
            int uniqueId;
            // Multiplayer is decided by connection state; the ID must then come from a PhotonView
            // so that every peer names the item the same way.
            bool inMP = PhotonNetwork.IsConnected;
            if (inMP)
            {
                PhotonView photonView = valuable.GetComponent<PhotonView>();
                if (photonView == null) return; // 多人模式下必须有 PhotonView
                uniqueId = photonView.ViewID;
            }
            else
            {
                // Offline, the instance ID is enough because no other peer has to match it.
                uniqueId = valuable.GetInstanceID();
            }
            // 已随机过→跳过
            if (RandomValueMod.modifiedItemIds.Contains(uniqueId)) return;
            RandomValueMod.modifiedItemIds.Add(uniqueId);
            // 区分单机和多人模式
            // - 单机：直接本地随机化
            // - 多人主机：直接本地随机化 + 广播
            // - 多人客户端：通过 RPC 请求 Host 随机化
            bool shouldRandomizeLocally = !inMP || PhotonNetwork.IsMasterClient;
            if (shouldRandomizeLocally)
            {
                // 单机 或 多人主机：本地随机化
                float original = RandomValueService.GetItemPrice(valuable);
                // original is read before ApplyRandomPrice, so the log, the RPC and the event
                // carry the price from before the call.
                float newPrice = RandomValueService.ApplyRandomPrice(
                    valuable,
                    RandomValueMod.CurrentConfig,
                    RandomValueMod.CurrentLevelSeed
                );
                if (RandomValueMod.EnableVerboseLogging.Value)
                {
                    var itemName = CleanItemName(valuable.name);
                    // A zero original logs 0 instead of dividing; 1000 → 1500 logs 1.50x.
                    float mult = original > 0 ? newPrice / original : 0f;
                    if (inMP)
                    {
                        var playerName = GetPlayerNameByActorNumber(PhotonNetwork.LocalPlayer.ActorNumber);
                        RandomValueMod.StaticLogger.LogInfo(
                            $"[Host Grab] {playerName} 抓取 {itemName} | {original:F0} → {newPrice:F0} | 倍率: {mult:F2}x"
                            + RandomValueMod.CapNote(original));
                    }
                    else
                    {
                        var playerName = PhotonNetwork.LocalPlayer.NickName;
                        RandomValueMod.StaticLogger.LogInfo(
                            $"[Single] {playerName} 抓取 {itemName} | {original:F0} → {newPrice:F0} | 倍率: {mult:F2}x"
                            + RandomValueMod.CapNote(original));
                    }
                }
                // 只在价格确实变化时记录
                if (Math.Abs(newPrice - original) > 0.01f)
                {
                    // Reached only when the price moved by more than 0.01; a smaller change
                    // caches, sends and raises nothing, though the item stays in modifiedItemIds.
                    if (inMP)
                    {
                        // Host 直接更新 priceCache + 广播 RPC，新玩家入房时 OnPlayerEnteredRoom 会补发
                        RandomValueMod.priceCache[uniqueId] = newPrice;
                        // RpcTarget.All includes the master itself, so its own SetItemPriceRPC
                        // raises the API event. With no relay, nothing is broadcast, although the
                        // cache entry is already written.
                        RandomValueRpcRelay.Instance?.photonView.RPC(
                            "SetItemPriceRPC",
                            RpcTarget.All,
                            uniqueId,
                            newPrice,
                            original
                        );
                    }
                    else
                    {
                        // 单机：无 RPC，直接触发 API 事件刷新 HUD
                        RandomValueAPI.TriggerItemRandomized(valuable, original, newPrice);
                    }
                }
            }
            else
            {
                // 多人非主机：请求 Host 随机化
                RandomValueRpcRelay.Instance?.photonView.RPC(
                    "RequestItemPriceRPC",
                    RpcTarget.MasterClient,
                    uniqueId,
                    PhotonNetwork.LocalPlayer.ActorNumber
                );
            }
        }
        [HarmonyPostfix]
        [HarmonyPatch("GrabEnded")]
        public static void Postfix_GrabEnded(PhysGrabObject __instance, PhysGrabber player)
        {
        }
        #region === 非 RPC 辅助 ===
        /// <summary>
        /// Falls back to text such as "Player 7" when there is no room or the player has no
        /// nickname.
        /// </summary>
        private static string GetPlayerNameByActorNumber(int actorNumber)
        {
            if (PhotonNetwork.CurrentRoom != null)
            {
                var player = PhotonNetwork.CurrentRoom.GetPlayer(actorNumber);
                if (player != null && !string.IsNullOrEmpty(player.NickName))
                    return player.NickName;
            }
            return $"Player {actorNumber}";
        }
        /// <summary>
        /// "Valuable Vase(Clone)" logs as "Vase"; null or empty input is returned unchanged.
        /// </summary>
        private static string CleanItemName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return rawName;
            return rawName.Replace("Valuable ", "").Replace("(Clone)", "").Trim();
        }
        #endregion
    }
}
