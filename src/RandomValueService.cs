/*
 * Changes a valuable's dollar value at random. ApplyRandomPrice reads the current price and
 * returns it unchanged when the blacklist, whitelist, high-value or cash-bag filter from a
 * RandomizationConfig excludes the item. Otherwise it draws a factor from a generator seeded with
 * the level seed and the item's key, caps the product at MaxPrice, writes it back through
 * SetItemPrice and returns it.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RandomValueLib
{
    /// <summary>
    /// 随机化规则配置（由 RandomValueMod.UpdateConfig 从配置项生成，关键词已小写）
    /// </summary>
    public class RandomizationConfig
    {
        public float MinMultiplier;
        public float MaxMultiplier;
        public bool EnableBlacklist;
        public List<string> BlacklistKeywords = new List<string>();
        public bool EnableWhitelist;
        public List<string> WhitelistKeywords = new List<string>();
        public bool ExcludeHighValueItems;
        public float HighValueThreshold;
        public bool RandomizeCashBags;
    }

    /// <summary>
    /// 物品价格读写与随机化
    /// </summary>
    public static class RandomValueService
    {
        /// <summary>价格上限（RandomValueMod.CapNote 的“已触顶”）</summary>
        internal const float MaxPrice = 999999f;
        /// <summary>名字含此词（不分大小写）即为现金袋</summary>
        private const string CashBagKeyword = "cash bag";

        public static float GetItemPrice(ValuableObject valuable)
        {
            return valuable.dollarValue;
        }

        public static void SetItemPrice(ValuableObject valuable, float price)
        {
            valuable.dollarValue = price;
        }

        /// <summary>
        /// 被排除的物品原样返回；否则乘以 [最小倍率, 最大倍率] 之间的倍率（同一种子与物品得到同一倍率），写回并返回新价格
        /// </summary>
        public static float ApplyRandomPrice(ValuableObject valuable, RandomizationConfig config, int levelSeed)
        {
            float price = GetItemPrice(valuable);
            // A null name becomes empty and matches no keyword, so with the whitelist on, such an
            // item is always left unchanged.
            string name = (valuable.name ?? "").ToLowerInvariant();
            // The blacklist is checked first, so an item whose name matches both lists keeps its
            // price.
            if (config.EnableBlacklist && config.BlacklistKeywords.Any(name.Contains)) return price;
            if (config.EnableWhitelist && !config.WhitelistKeywords.Any(name.Contains)) return price;
            // The threshold is compared with the price before any change and is inclusive: with a
            // threshold of 5000, a 5000 item is skipped.
            if (config.ExcludeHighValueItems && price >= config.HighValueThreshold) return price;
            if (!config.RandomizeCashBags && name.Contains(CashBagKeyword)) return price;
            // 多人模式下用 ViewID（各客户端一致），单机用 InstanceID
            PhotonView view = valuable.GetComponent<PhotonView>();
            int itemKey = view != null ? view.ViewID : valuable.GetInstanceID();
            // Multiplication binds before XOR and unchecked lets it wrap: seed 10 and key 5 give
            // 3970 ^ 5 = 3975.
            var rng = new Random(unchecked(levelSeed * 397 ^ itemKey));
            // NextDouble is in [0, 1), so the factor reaches MinMultiplier but not MaxMultiplier:
            // with min 0.5, max 2 and a draw of 0.5, it is 1.25.
            float factor = config.MinMultiplier + (float)rng.NextDouble() * (config.MaxMultiplier - config.MinMultiplier);
            // Example: 800000 × 1.5 = 1200000, which is cut to 999999.
            float newPrice = Math.Min(price * factor, MaxPrice);
            SetItemPrice(valuable, newPrice);
            return newPrice;
        }
    }
}
