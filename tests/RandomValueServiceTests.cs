/*
 * Checks RandomValueService directly on in-memory valuables. Each item gets its own PhotonView id
 * and a price. Apply fixes both multipliers at 3, so a randomized price is exactly three times the
 * original and an excluded one is unchanged. Apply also checks that the returned price is the one
 * stored on the item.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using RandomValueLib;
using UnityEngine;
using Xunit;

public class RandomValueServiceTests
{
    /// <summary>
    /// Shared counter, so every item made in a test run gets a distinct view id, starting at 1001.
    /// </summary>
    private static int _nextViewId = 1000;

    private static ValuableObject Item(string name, float price)
    {
        var go = new GameObject(name);
        go.AddComponent<PhotonView>().ViewID = ++_nextViewId;
        var valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValue = price;
        return valuable;
    }

    private static float Apply(string name, float price, Action<RandomizationConfig> rules)
    {
        // Equal bounds make the factor exactly 3, so 1000 becomes 3000 unless a rule excludes the
        // item.
        var config = new RandomizationConfig { MinMultiplier = 3f, MaxMultiplier = 3f };
        rules(config);
        var valuable = Item(name, price);
        float returned = RandomValueService.ApplyRandomPrice(valuable, config, 42);
        Assert.Equal(returned, RandomValueService.GetItemPrice(valuable));
        return returned;
    }

    [Fact]
    public void ExcludedItemsKeepTheirPrice()
    {
        // Keyword "vase" matches "Vase"; a whitelist without "clock" excludes the clock; a price
        // equal to the threshold counts as high value; a cash bag, even with a "(Clone)" suffix,
        // is left alone by default.
        Assert.Equal(1000f, Apply("Valuable Golden Vase", 1000f, c => { c.EnableBlacklist = true; c.BlacklistKeywords.Add("vase"); }));
        Assert.Equal(1000f, Apply("Valuable Golden Vase", 1000f, c => { c.EnableWhitelist = true; c.WhitelistKeywords.Add("clock"); }));
        Assert.Equal(50000f, Apply("Valuable Clock", 50000f, c => { c.ExcludeHighValueItems = true; c.HighValueThreshold = 50000f; }));
        Assert.Equal(1000f, Apply("Valuable Cash Bag(Clone)", 1000f, c => { }));
    }

    [Fact]
    public void RulesThatDoNotMatchLetTheItemThrough()
    {
        Assert.Equal(3000f, Apply("Valuable Clock", 1000f, c => { c.EnableBlacklist = true; c.BlacklistKeywords.Add("vase"); }));
        // The whitelist match ignores case, so "VASE" passes.
        Assert.Equal(3000f, Apply("Valuable Golden VASE", 1000f, c => { c.EnableWhitelist = true; c.WhitelistKeywords.Add("vase"); }));
        // Keywords are ignored while the blacklist is not enabled.
        Assert.Equal(3000f, Apply("Valuable Golden Vase", 1000f, c => { c.BlacklistKeywords.Add("vase"); }));
        // 49999 is just under the 50000 threshold, so 49999 × 3 = 149997.
        Assert.Equal(149997f, Apply("Valuable Clock", 49999f, c => { c.ExcludeHighValueItems = true; c.HighValueThreshold = 50000f; }));
        Assert.Equal(3000f, Apply("Valuable Cash Bag", 1000f, c => { c.RandomizeCashBags = true; }));
    }

    [Fact]
    public void FactorLiesBetweenTheMultipliersAndFollowsSeedAndItem()
    {
        var config = new RandomizationConfig { MinMultiplier = 0.5f, MaxMultiplier = 2f };
        var item = Item("Valuable Vase", 1000f);
        float price = RandomValueService.ApplyRandomPrice(item, config, 7);
        // The base price is reset, so the second call starts from the same 1000; the same seed and
        // item must give the same price.
        RandomValueService.SetItemPrice(item, 1000f);
        Assert.Equal(price, RandomValueService.ApplyRandomPrice(item, config, 7));

        var prices = new HashSet<float>();
        for (int seed = 0; seed < 20; seed++)
            prices.Add(RandomValueService.ApplyRandomPrice(Item("Valuable Vase", 1000f), config, seed));
        Assert.All(prices, p => Assert.InRange(p, 500f, 2000f));
        // Over 20 seeds, more than 10 distinct prices must appear, so the factor really varies.
        Assert.True(prices.Count > 10);
    }

    [Fact]
    public void NewPriceNeverExceedsTheCeiling()
    {
        // 900000 × 3 = 2700000 is capped at 999999.
        Assert.Equal(999999f, Apply("Valuable Diamond", 900000f, c => { }));
    }
}
