/*
 * Checks the plugin in a single Example process. The checks cover loading with or without
 * MoreUIPanel, randomizing once on first grab, exclusions and disabled randomization, settings
 * rebuilt between grabs, and the HUD lifecycle. Output lines show the plugin's log tags and the
 * list command's lines, which are "id name price". Several tests fix both multipliers at 3 so the
 * expected price is exact.
 */
using Xunit;

/// <summary>单机下的各项工作，经示例进程加载插件</summary>
public class SinglePlayerTests
{
    [Fact]
    public void LoadBindsSettingsPatchesAndSetsUpTheHud()
    {
        using var game = new Game("小明");
        game.WaitFor("[HUD] 已接入 MoreUIPanel");
        game.Send("hud");
        Assert.Equal("倍率范围: 0.50x ~ 2.00x", game.Line("倍率范围"));
        // 没装 MoreUIPanel（软依赖）：照样加载，只是没有 HUD
        using var bare = new Game("小明", moreUIPanel: false);
        bare.Send("spawn 10 1000 Valuable Vase", "grab 10");
        // Reading up to the API line proves the grab went through; no HUD line may appear before
        // it.
        Assert.DoesNotContain(bare.WaitFor("[API]"), l => l.Contains("[HUD]"));
    }

    [Fact]
    public void FirstGrabRandomizesOnceAndRaisesTheEvent()
    {
        using var game = new Game("小明");
        game.Send("spawn 10 1000 Valuable Vase", "grab 10");
        Assert.StartsWith("[Info   :随机贵重物品价格] [Single] 小明 抓取 Vase | 1000 → ", game.Line("[Single]"));
        string api = game.Line("[API]");
        // A second grab of the same item must raise no new Single or API line.
        game.Send("grab 10", "list");
        var seen = game.WaitFor("10 Valuable Vase");
        Assert.DoesNotContain(seen, l => l.Contains("[Single]") || l.Contains("[API]"));
        string price = seen[seen.Count - 1].Substring("10 Valuable Vase ".Length);
        Assert.EndsWith("→ " + price, api);
        // Default multipliers 0.5 to 2 on a base of 1000 give 500 to 2000.
        Assert.InRange(int.Parse(price), 500, 2000);
    }

    [Fact]
    public void SwitchedOffOrBlacklistedItemsKeepTheirPrice()
    {
        using var game = new Game("小明");
        game.Send("set 黑白名单 黑名单关键词 vase", "spawn 10 1000 Valuable Vase", "grab 10");
        // With randomization off, the clock grabbed afterwards also keeps 1000.
        game.Send("set 基础设置 随机化物品价格 false", "spawn 11 1000 Valuable Clock", "grab 11", "list");
        var seen = game.WaitFor("11 Valuable Clock 1000");
        Assert.Contains("10 Valuable Vase 1000", seen);
        // Neither grab raised the price event.
        Assert.DoesNotContain(seen, l => l.Contains("[API]"));
    }

    [Fact]
    public void ChangedSettingsRebuildTheConfigForTheNextGrab()
    {
        using var game = new Game("小明");
        game.Send("set 价格设置 最小价格倍率 3", "set 价格设置 最大价格倍率 3", "spawn 10 1000 Valuable Clock", "grab 10");
        Assert.EndsWith("1000 → 3000 | 倍率: 3.00x", game.Line("[Single]"));
        // The keyword list mixes ";" and "|" separators, spaces and upper case; "VASE" must still
        // exclude the vase.
        game.Send("set 黑白名单 黑名单关键词 Foo ;  VASE| bar", "spawn 11 1000 Valuable Vase", "grab 11", "list");
        Assert.DoesNotContain(game.WaitFor("11 Valuable Vase"), l => l.EndsWith("1000 → 3000 | 倍率: 3.00x"));
        game.Send("set 价格设置 最小价格倍率 0.01");
        // A minimum of 0.01 is stored as 0.1.
        Assert.EndsWith("= 0.1", game.Line("[设置]"));
    }

    [Fact]
    public void HudShowsStateWhileInLevelAndIsRemovedOnDestroy()
    {
        using var game = new Game("小明");
        // The "(Clone)" suffix and "Valuable " prefix are dropped from the name shown in the HUD.
        game.Send("set 价格设置 最小价格倍率 3", "set 价格设置 最大价格倍率 3", "spawn 10 1000 Valuable Clock(Clone)", "grab 10");
        game.WaitFor("[API]");
        game.Send("hud");
        var hud = game.WaitFor("倍率: 3.00x");
        Assert.Contains("状态: 运行中", hud);
        Assert.Contains("已随机: 1 件", hud);
        Assert.Contains("关卡种子: 单机（不需要同步）", hud);
        Assert.Contains("最近物品: Clock", hud);
        Assert.Contains("价格: 1000 → 3000", hud);
        game.Send("state Load", "hud", "state Win", "set 界面 \"显示 HUD\" false", "hud");
        // One hud call comes after the Load state and one after the HUD is switched off; both must
        // print the hidden notice without any "==" panel rows.
        Assert.DoesNotContain(game.WaitFor("HUD 已隐藏"), l => l.StartsWith("=="));
        Assert.DoesNotContain(game.WaitFor("HUD 已隐藏"), l => l.StartsWith("=="));
        // Closing stdin destroys the plugin, which must remove its panel.
        game.Close();
        game.WaitFor("[MoreUIPanel] 面板已移除: RandomValueMod.Panel");
    }
}
