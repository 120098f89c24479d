/*
 * Builds an optional status panel showing whether randomization is on, the multiplier range, how
 * many items were randomized, the level seed and the latest randomized item. Init registers a
 * handler on RandomValueAPI.OnItemRandomized that stores the last name and prices in static
 * fields. Each panel row is a lambda that reads those fields and the plugin's settings. Tick runs
 * every frame and shows the panel only inside a level, and Shutdown unhooks the handler and
 * disposes the panel.
 */
using System;
using MoreUIPanel;
using Photon.Pun;
using UnityEngine;
namespace RandomValuablePrice
{
    /// <summary>
    /// HUD 面板：依赖 MoreUIPanel（soft dependency）。
    /// </summary>
    internal static class RandomValueHud
    {
        internal const string PanelId = "RandomValueMod.Panel";
        private static IHudPanel _panel;
        private static bool _ready;
        private static float _lastOld;
        private static float _lastNew;
        internal static bool IsReady { get { return _ready; } }
        /// <summary>
        /// Does nothing once ready; after a failure _ready stays false, so Tick stays inert and a
        /// later call can retry.
        /// </summary>
        internal static void Init()
        {
            if (_ready) return;
            try
            {
                // Removing before adding keeps a retried Init, after an earlier exception, from
                // registering the handler twice.
                RandomValueAPI.OnItemRandomized -= OnRandomized;
                RandomValueAPI.OnItemRandomized += OnRandomized;
                _panel = HudAPI.GetOrCreatePanel(PanelId, new PanelOptions
                {
                    Title = "随机贵重物品价格",
                    DefaultAnchor = HudAnchor.BottomRight,
                    DefaultMargin = new Vector2(18f, 18f),
                    MinWidth = 268f,
                });
                _panel.AddKeyValue("state", "状态", () =>
                    RandomValueMod.EnableValueRandomization.Value
                        ? "<color=#38F27E>运行中</color>"
                        : "<color=#FF7B7B>已关闭</color>", 0);
                _panel.AddKeyValue("range", "倍率范围", () =>
                {
                    float min = RandomValueMod.MinValueMultiplier.Value;
                    float max = RandomValueMod.MaxValueMultiplier.Value;
                    return string.Format("<color=#14DCF0>{0:F2}x</color> ~ <color=#14DCF0>{1:F2}x</color>", min, max);
                }, 1);
                _panel.AddKeyValue("count", "已随机", () =>
                    "<color=#14DCF0>" + RandomValueMod.modifiedItemIds.Count + "</color> 件", 2);
                _panel.AddKeyValue("seed", "关卡种子", () =>
                {
                    // Outside a room there is no shared seed; in a room, 0 means no snapshot or
                    // publish has set one yet.
                    if (!PhotonNetwork.InRoom) return "<color=#7E93AA>单机（不需要同步）</color>";
                    if (RandomValueMod.CurrentLevelSeed == 0) return "<color=#7E93AA>等待中</color>";
                    return "<color=#7E93AA>" + RandomValueMod.CurrentLevelSeed + "</color>";
                }, 3);
                _panel.AddDivider("sep", 4);
                // The name comes from a game object name and is embedded in rich-text markup, so
                // it passes through EscapeRichText.
                _panel.AddKeyValue("lastName", "最近物品", () =>
                    string.IsNullOrEmpty(_lastName) ? "<color=#7E93AA>还没有随机过</color>" : EscapeRichText(_lastName), 5);
                _panel.AddKeyValue("lastPrice", "价格", () =>
                    !string.IsNullOrEmpty(_lastName)
                        ? string.Format("{0:F0} <color=#7E93AA>→</color> <color=#38F27E>{1:F0}</color>", _lastOld, _lastNew)
                        : "<color=#7E93AA>—</color>", 6);
                _panel.AddKeyValue("lastMul", "倍率", () =>
                {
                    // Guards the division: old 200 and new 300 give 1.50x in green, while an old
                    // price of 0 shows a dash.
                    if (string.IsNullOrEmpty(_lastName) || _lastOld <= 0.01f) return "<color=#7E93AA>—</color>";
                    float m = _lastNew / _lastOld;
                    string c = m >= 1f ? "#38F27E" : "#FF7B7B";
                    return string.Format("<color={0}>{1:F2}x</color>", c, m);
                }, 7);
                _ready = true;
                RandomValueMod.StaticLogger?.LogInfo("[HUD] 已接入 MoreUIPanel");
            }
            catch (Exception ex)
            {
                _ready = false;
                RandomValueMod.StaticLogger?.LogWarning("[HUD] MoreUIPanel 接入失败，HUD 关闭：" + ex.Message);
            }
        }
        internal static void Tick()
        {
            if (!_ready || _panel == null) return;
            // Shown only when the setting is on and InLevel holds, so the panel stays hidden in
            // menus and between states.
            bool show = RandomValueMod.ShowHud != null && RandomValueMod.ShowHud.Value && InLevel();
            if (_panel.Visible != show) _panel.Visible = show;
        }
        private static bool InLevel()
        {
            try
            {
                if (SemiFunc.MenuLevel()) return false;
                GameDirector gd = GameDirector.instance;
                if (gd == null) return false;
                var st = gd.currentState;
                // Only the Main and Win states count as in a level; any exception while reading
                // game state counts as not in a level.
                return st == GameDirector.gameState.Main || st == GameDirector.gameState.Win;
            }
            catch { return false; }
        }
        private static void OnRandomized(ValuableObject vo, float oldPrice, float newPrice)
        {
            try
            {
                // A null object records an empty name, which the rows treat as nothing randomized
                // yet.
                _lastName = CleanName(vo != null ? vo.name : "");
                _lastOld = oldPrice;
                _lastNew = newPrice;
                _lastAt = Time.unscaledTime;
            }
            catch { }
        }
        private static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            return raw.Replace("Valuable ", "").Replace("(Clone)", "").Trim();
        }
        private static string EscapeRichText(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // A zero-width space after each '<' stops Unity rich text from reading name text as a
            // tag, so "<b>" shows literally.
            return raw.Replace("<", "<\u200B");
        }
        internal static void Shutdown()
        {
            // Each step is guarded so teardown continues if unhooking, the IDisposable cast or
            // Dispose throws.
            try { RandomValueAPI.OnItemRandomized -= OnRandomized; } catch { }
            if (_panel != null)
            {
                try { ((IDisposable)_panel).Dispose(); } catch { }
                _panel = null;
            }
            _ready = false;
        }
        private static string _lastName = "";
        private static float _lastAt = -999f;
    }
}
