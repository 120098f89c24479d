/*
 * Runs two Example processes joined over loopback to check that the master's randomized prices,
 * settings and level seed reach the other players. Meet has both sides spawn the same level before
 * hosting or joining. Each side waits for the cache-clear log line before the test goes on. Prices
 * are read back with the list command, and HUD rows with the hud command.
 */
using Xunit;

/// <summary>多人：几个示例进程经本机回环在同一房间</summary>
public class RoomTests
{
    /// <summary>
    /// View ids 10 and 11 with base prices 1000 and 2000, the same on every process.
    /// </summary>
    private static readonly string[] Level = { "spawn 10 1000 Valuable Vase", "spawn 11 2000 Valuable Clock" };

    private static string Price(Game game, int viewId)
    {
        game.Send("list");
        string line = game.Line(viewId + " Valuable");
        // The price is the last space-separated word of the list line.
        return line.Substring(line.LastIndexOf(' ') + 1);
    }

    /// <summary>两边先生成同样的物品；主机开房间后客人加入</summary>
    private static void Meet(Game host, Game guest, int port)
    {
        host.Send(Level);
        host.Send("host " + port);
        // The guest joins only after the host's cache-clear line shows the room is up.
        host.WaitFor("[Cache] 已清空缓存");
        guest.Send(Level);
        guest.Send("join " + port);
        guest.WaitFor("[Cache] 已清空缓存");
    }

    [Fact]
    public void HostGrabChangesThePriceForEveryPlayer()
    {
        int port = Game.FreePort();
        using var host = new Game("主机");
        using var guest = new Game("客人");
        Meet(host, guest, port);
        host.Send("grab 10");
        Assert.Contains("[Host Grab] 主机 抓取 Vase | 1000 → ", host.Line("[Host Grab]"));
        // Taken before the Sync line because lines are consumed in order; the guest also raises
        // the API event for a grab made by the host.
        string api = guest.Line("[API] Valuable Vase: 1000 → ");
        Assert.Contains("[Sync] Vase | 1000 → ", guest.Line("[Sync] Vase"));
        Assert.Equal(Price(host, 10), Price(guest, 10));
        // The event's new price must equal the price both sides list.
        Assert.EndsWith("→ " + Price(host, 10), api);
    }

    [Fact]
    public void ClientGrabIsRandomizedByTheMasterWithItsSettings()
    {
        int port = Game.FreePort();
        using var host = new Game("主机");
        using var guest = new Game("客人");
        // From the default 0.50 to 2.00, the host raises the maximum before the minimum and the
        // guest lowers the minimum first, so the minimum never exceeds the maximum at any step.
        host.Send("set 价格设置 最大价格倍率 4", "set 价格设置 最小价格倍率 4");
        guest.Send("set 价格设置 最小价格倍率 0.5", "set 价格设置 最大价格倍率 0.5");
        Meet(host, guest, port);
        guest.Send("grab 11");
        // The master randomizes with its own 4x, so 2000 becomes 8000 and the guest's 0.5x is
        // ignored.
        Assert.EndsWith("[Host] 客人 抓取 Clock | 2000 → 8000 | 倍率: 4.00x", host.Line("[Host]"));
        Assert.EndsWith("[Sync] Clock | 2000 → 8000 | 倍率: 4.00x", host.Line("[Sync] Clock"));
        Assert.EndsWith("[Sync] Clock | 2000 → 8000 | 倍率: 4.00x", guest.Line("[Sync] Clock"));
        Assert.Equal("8000", Price(guest, 11));
    }

    [Fact]
    public void LateJoinerGetsEveryCachedPriceAfterClearingItsCache()
    {
        int port = Game.FreePort();
        using var host = new Game("主机");
        using var late = new Game("后来者");
        host.Send(Level);
        host.Send("host " + port, "grab 10", "grab 11");
        host.WaitFor("[Cache] 已清空缓存");
        // The Clock sync comes after the Vase's, so both grabs are finished before the late player
        // joins.
        host.WaitFor("[Sync] Clock");
        late.Send(Level);
        late.Send("join " + port);
        late.WaitFor("[Cache] 已清空缓存");
        // On joining, the late player receives both cached prices, for view ids 10 and 11.
        late.WaitFor("[Sync] 新玩家补发 2 个物品价格");
        Assert.Equal(Price(host, 10), Price(late, 10));
        Assert.Equal(Price(host, 11), Price(late, 11));
    }

    [Fact]
    public void MasterSettingsAndSeedReachEveryPlayer()
    {
        int port = Game.FreePort();
        using var host = new Game("主机");
        using var guest = new Game("客人");
        host.Send("set 价格设置 最大价格倍率 5", "host " + port);
        // The host publishes its settings snapshot with a delay, so the guest joins only after
        // that.
        host.WaitFor("[Config] 延迟发布配置快照完成");
        guest.Send("join " + port);
        guest.WaitFor("[Config] 快照已应用");
        string seed = Hud(host, "关卡种子");
        // The seed is a non-zero integer, possibly negative.
        Assert.Matches("关卡种子: -?[1-9][0-9]*$", seed);
        Assert.Equal(seed, Hud(guest, "关卡种子"));
        // The guest shows the host's 5.00 maximum next to the default 0.50 minimum.
        Assert.Equal("倍率范围: 0.50x ~ 5.00x", Hud(guest, "倍率范围"));

        // A setting changed in the room republishes the snapshot and must also produce a new seed.
        host.Send("set 价格设置 最小价格倍率 1.5");
        guest.WaitFor("[Config] 快照已应用");
        Assert.Equal("倍率范围: 1.50x ~ 5.00x", Hud(guest, "倍率范围"));
        string newSeed = Hud(host, "关卡种子");
        Assert.NotEqual(seed, newSeed);
        Assert.Equal(newSeed, Hud(guest, "关卡种子"));
    }

    private static string Hud(Game game, string row)
    {
        game.Send("hud");
        // The HUD dump ends with its "倍率: " row; Find returns null if the row is missing.
        return game.WaitFor("倍率: ").Find(l => l.StartsWith(row));
    }
}
