/*
 * Photon callback component that carries all network traffic for the price feature. The master
 * publishes its settings and level seed as JSON in the rv_config room property, one second after
 * joining and on every shared setting change. Every client applies that property in
 * OnRoomPropertiesUpdate by writing the plugin's config entries. Item prices travel as RPCs: a
 * client's request goes to the master, which randomizes and broadcasts SetItemPriceRPC to
 * everyone, and each peer records the result in modifiedItemIds and priceCache. When a player
 * joins, the master replays its priceCache to that player alone.
 */
using Photon.Pun;
using Photon.Realtime;
using RandomValueLib;
using System;
using System.Collections;
using UnityEngine;
namespace RandomValuablePrice
{
    public class RandomValueRpcRelay : MonoBehaviourPunCallbacks
    {
        private static RandomValueRpcRelay _instance;
        /// <summary>
        /// Lazily attaches a single relay to the game's PunManager object, reusing one already
        /// there. It returns null until a PunManager exists, which is why callers use ?. on it.
        /// </summary>
        public static RandomValueRpcRelay Instance
        {
            get
            {
                if (_instance == null)
                {
                    // 1. Find PunManager in scene
                    var punManager = FindObjectOfType<PunManager>();
                    if (punManager != null)
                    {
                        // 2. Check if PunManager already has RandomValueRpcRelay
                        _instance = punManager.GetComponent<RandomValueRpcRelay>();
                        if (_instance == null)
                        {
                            // 3. Create on PunManager (scene object, won't be destroyed)
                            _instance = punManager.gameObject.AddComponent<RandomValueRpcRelay>();
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// A second relay destroys only its own component, leaving the shared GameObject intact. A
        /// PhotonView is added because photonView and the RPCs below need one on the same object.
        /// </summary>
        private void Awake()
        {
            // Prevent duplicate
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }
            _instance = this;
            // Fallback: create PhotonView if somehow missing
            if (GetComponent<PhotonView>() == null)
            {
                gameObject.AddComponent<PhotonView>();
            }
        }
        #region === 配置同步：快照发布 + 延迟 + 应用 + 玩家加入同步 ===
        /// <summary>
        /// 延迟 1 秒后，主机重新计算种子 → 打包为 JSON 快照 → 通过 Room CustomProperties 发布
        /// 所有玩家都会收到（包括 Host 自己）
        /// </summary>
        private IEnumerator PublishConfigDelayed()
        {
            // Role and room are checked again after the wait, because the player may have left or
            // may not be master by then.
            yield return new WaitForSeconds(1f);
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
            {
                RandomValueMod.CurrentLevelSeed = GetLevelSeed();
                PublishConfigSnapshot(RandomValueMod.CurrentConfig, RandomValueMod.CurrentLevelSeed);
                RandomValueMod.StaticLogger.LogInfo("[Config] 延迟发布配置快照完成");
            }
        }
        /// <summary>
        /// 主机：读取自身配置（BepInEx Config）→ 打包快照 → Room Property 同步全房间
        /// 不依赖 PhotonView 是否存在，用 Room CustomProperties，所有客户端通过 OnRoomPropertiesUpdate 接收
        /// </summary>
        public void PublishConfigSnapshot(RandomizationConfig config, int levelSeed)
        {
            // Clients return here; only the master writes rv_config.
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
            var snapshot = new RandomValueConfigSnapshot
            {
                minMultiplier = config.MinMultiplier,
                maxMultiplier = config.MaxMultiplier,
                enableBlacklist = config.EnableBlacklist,
                blacklist = string.Join(",", config.BlacklistKeywords),
                enableWhitelist = config.EnableWhitelist,
                whitelist = string.Join(",", config.WhitelistKeywords),
                excludeHigh = config.ExcludeHighValueItems,
                highThreshold = config.HighValueThreshold,
                cashBag = config.RandomizeCashBags,
                levelSeed = levelSeed,
                revision = DateTime.UtcNow.Ticks
            };
            // JsonUtility serializes the snapshot's public fields. Keyword lists travel as one
            // comma string, so ["gold","vase"] becomes "gold,vase".
            var json = JsonUtility.ToJson(snapshot);
            var roomProps = new ExitGames.Client.Photon.Hashtable
            {
                ["rv_config"] = json
            };
            PhotonNetwork.CurrentRoom.SetCustomProperties(roomProps);
        }
        /// <summary>
        /// 所有客户端：收到房间属性更新 → 解析 rv_config → 应用快照到所有配置项
        /// 包括 Host 自己（Host 也会走这个路径确认配置已应用）
        /// </summary>
        public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
            // Other room properties are ignored, and a null or non-string value stops here.
            if (!propertiesThatChanged.ContainsKey("rv_config")) return;
            var json = propertiesThatChanged["rv_config"] as string;
            if (string.IsNullOrEmpty(json)) return;
            var snapshot = JsonUtility.FromJson<RandomValueConfigSnapshot>(json);
            if (snapshot == null) return;
            ApplySnapshot(snapshot);
        }
        public override void OnJoinedRoom()
        {
            // Cleared before anything from the new room arrives, so IDs from an earlier session
            // don't make new grabs skip.
            RandomValueMod.ClearCache();
            // 房间属性同步是瞬间的，但依赖对象（GameDirector、ManyLevels）可能还没加载
            // 等 1 秒再发布，角色确认
            StartCoroutine(PublishConfigDelayed());
        }
        /// <summary>
        /// Writing the entries is how clients adopt the master's settings: each changed entry fires
        /// its SettingChanged handler from the plugin's Awake, which rebuilds CurrentConfig. The
        /// seed has no entry and is set directly. Keyword strings arrive already normalized, such
        /// as "gold,vase", and parse back to the same list.
        /// </summary>
        private void ApplySnapshot(RandomValueConfigSnapshot snapshot)
        {
            RandomValueMod.MinValueMultiplier.Value = snapshot.minMultiplier;
            RandomValueMod.MaxValueMultiplier.Value = snapshot.maxMultiplier;
            RandomValueMod.EnableBlacklistMode.Value = snapshot.enableBlacklist;
            RandomValueMod.BlacklistKeywords.Value = snapshot.blacklist;
            RandomValueMod.EnableWhitelistMode.Value = snapshot.enableWhitelist;
            RandomValueMod.WhitelistKeywords.Value = snapshot.whitelist;
            RandomValueMod.ExcludeHighValueItems.Value = snapshot.excludeHigh;
            RandomValueMod.HighValueThreshold.Value = snapshot.highThreshold;
            RandomValueMod.CashBagRandomizationToggle.Value = snapshot.cashBag;
            RandomValueMod.CurrentLevelSeed = snapshot.levelSeed;
            RandomValueMod.StaticLogger.LogInfo($"[Config] 快照已应用 (rev {snapshot.revision})");
        }
        #endregion
        #region === 种子计算：服务器时间戳 与 关卡名哈希 异或 ===
        /// <summary>
        /// 房间内：服务器时间戳 ^ 关卡名哈希；单机：随机数
        /// </summary>
        public int GetLevelSeed()
        {
            // In a room, the seed XORs server time with the level name's hash; for example,
            // timestamp 6 (110) and hash 3 (011) give 5 (101). Both publish paths call this only
            // as master, and clients take the seed from the snapshot. Offline it is a random value
            // from 1 to int.MaxValue - 1.
            if (PhotonNetwork.InRoom)
            {
                int serverTimestamp = PhotonNetwork.ServerTimestamp;
                // Falls back to "default" when no run or level is loaded.
                string levelName = RunManager.instance?.levelCurrent?.name ?? "default";
                return serverTimestamp ^ levelName.GetHashCode();
            }
            return UnityEngine.Random.Range(1, int.MaxValue);
        }
        #endregion
        #region === RPC: Get/Set Item Price ===
        [PunRPC]
        public void RequestItemPriceRPC(int viewId, int requesterActorNumber)
        {
            // Requests that reach a non-master are dropped. An ID with no matching valuable on the
            // master is dropped too, and the client gets no reply.
            if (!PhotonNetwork.IsMasterClient) return;
            var valuable = FindValuableByViewId(viewId);
            if (valuable == null) return;
            float original = RandomValueService.GetItemPrice(valuable);
            float newPrice = RandomValueService.ApplyRandomPrice(
                valuable,
                RandomValueMod.CurrentConfig,
                RandomValueMod.CurrentLevelSeed
            );
            if (RandomValueMod.EnableVerboseLogging.Value)
            {
                var playerName = GetPlayerNameByActorNumber(requesterActorNumber);
                var itemName = CleanItemName(valuable.name);
                float mult = original > 0 ? newPrice / original : 0f;
                RandomValueMod.StaticLogger.LogInfo(
                    $"[Host] {playerName} 抓取 {itemName} | {original:F0} → {newPrice:F0} | 倍率: {mult:F2}x");
            }
            // 无变化跳过发 RPC
            if (Math.Abs(newPrice - original) > 0.01f)
            {
                // 缓存到 priceCache：延迟玩家中途加入时可回放，
                // 否则他们收到的是原版价格
                RandomValueMod.priceCache[viewId] = newPrice;

                // Broadcast to everyone, including the requester and the master itself, all of
                // which apply the price in SetItemPriceRPC.
                photonView.RPC(
                    "SetItemPriceRPC",
                    RpcTarget.All,
                    viewId,
                    newPrice,
                    original
                );
            }
        }
        [PunRPC]
        public void SetItemPriceRPC(int viewId, float newPrice, float oldPrice)
        {
            // Runs on every peer, including the sender. The item is marked as modified so a later
            // local grab skips it, and it is cached so every peer holds the same table; the
            // master's copy feeds OnPlayerEnteredRoom.
            var valuable = FindValuableByViewId(viewId);
            if (valuable == null) return;
            RandomValueService.SetItemPrice(valuable, newPrice);
            // Raises the API event, which the HUD uses for its last-item rows.
            RandomValueAPI.TriggerItemRandomized(valuable, oldPrice, newPrice);
            RandomValueMod.modifiedItemIds.Add(viewId);
            RandomValueMod.priceCache[viewId] = newPrice;
            if (RandomValueMod.EnableVerboseLogging.Value)
            {
                var itemName = CleanItemName(valuable.name);
                float mult = oldPrice > 0 ? newPrice / oldPrice : 0f;
                RandomValueMod.StaticLogger.LogInfo(
                    $"[Sync] {itemName} | {oldPrice:F0} → {newPrice:F0} | 倍率: {mult:F2}x");
            }
        }
        #endregion
        #region === 延迟玩家补发：主机回放 priceCache ===
        [PunRPC]
        public void SyncAllPricesRPC(int targetActor, string priceDataJson)
        {
            // Sent only to the new player, and the actor check discards it anywhere else.
            var localActor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (localActor != targetActor) return;
            var data = JsonUtility.FromJson<PriceSyncData>(priceDataJson);
            if (data == null) return;
            // Entries whose view can't be found locally are skipped, yet the log below counts
            // every entry. No API event is raised here, so the HUD's last item does not change.
            foreach (var entry in data.prices)
            {
                var valuable = FindValuableByViewId(entry.viewId);
                if (valuable != null)
                {
                    RandomValueService.SetItemPrice(valuable, entry.price);
                    RandomValueMod.modifiedItemIds.Add(entry.viewId);
                    RandomValueMod.priceCache[entry.viewId] = entry.price;
                }
            }
            if (RandomValueMod.EnableVerboseLogging.Value)
            {
                RandomValueMod.StaticLogger.LogInfo(
                    $"[Sync] 新玩家补发 {data.prices.Count} 个物品价格");
            }
        }
        /// <summary>
        /// 主机监听：新玩家入房时，把 priceCache 中的全部价格补发给该玩家
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // Clients return. The master copies the dictionary into PriceSyncData's list, because
            // JsonUtility cannot serialize dictionaries, and sends it only to the new player,
            // together with their actor number.
            if (!PhotonNetwork.IsMasterClient) return;
            var data = new PriceSyncData();
            foreach (var kvp in RandomValueMod.priceCache)
            {
                data.prices.Add(new PriceEntry { viewId = kvp.Key, price = kvp.Value });
            }
            var json = JsonUtility.ToJson(data);
            photonView.RPC("SyncAllPricesRPC", newPlayer, newPlayer.ActorNumber, json);
        }
        #endregion
        #region === 辅助方法 ===
        /// <summary>
        /// Returns null when no PhotonView has that ID or it has no ValuableObject; every caller
        /// skips on null.
        /// </summary>
        private ValuableObject FindValuableByViewId(int viewId)
        {
            var pv = PhotonView.Find(viewId);
            return pv?.GetComponent<ValuableObject>();
        }
        /// <summary>
        /// 通过 ActorNumber 获取玩家名字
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
        /// 清理物品名：去掉 "Valuable " 前缀和 "(Clone)" 后缀
        /// </summary>
        private static string CleanItemName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return rawName;
            return rawName.Replace("Valuable ", "").Replace("(Clone)", "").Trim();
        }
        #endregion
    }
}
