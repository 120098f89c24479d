// 替身：代替 MoreUIPanel 插件。不做渲染：面板按顺序保存各行，Draw() 把可见面板画成文本行（去掉颜色标签）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace MoreUIPanel
{
    [BepInPlugin("brametia.MoreUIPanel", "MoreUIPanel", "1.0.0")]
    public class MoreUIPanelPlugin : BaseUnityPlugin { }

    public enum HudAnchor { BottomRight }

    public class PanelOptions
    {
        public string Title;
        public HudAnchor DefaultAnchor;
        public Vector2 DefaultMargin;
        public float MinWidth;
    }

    public interface IHudPanel
    {
        bool Visible { get; set; }
        void AddKeyValue(string id, string label, Func<string> value, int order);
        void AddDivider(string id, int order);
    }

    public static class HudAPI
    {
        private static readonly Dictionary<string, Panel> Panels = new Dictionary<string, Panel>();

        public static IHudPanel GetOrCreatePanel(string id, PanelOptions options)
        {
            if (!Panels.TryGetValue(id, out var panel)) Panels[id] = panel = new Panel(id, options);
            return panel;
        }

        /// <summary>替身自有：可见面板的文本行（标题，然后“标签: 值”，值在画时计算）</summary>
        public static List<string> Draw()
        {
            var lines = new List<string>();
            foreach (var p in Panels.Values.Where(p => p.Visible))
            {
                lines.Add("== " + p.Options.Title + " ==");
                lines.AddRange(p.Rows.Values.Select(row => Regex.Replace(row(), "</?color[^>]*>", "")));
            }
            return lines;
        }

        private class Panel : IHudPanel, IDisposable
        {
            private readonly string _id;
            internal readonly PanelOptions Options;
            internal readonly SortedList<int, Func<string>> Rows = new SortedList<int, Func<string>>();
            public bool Visible { get; set; } = true;
            internal Panel(string id, PanelOptions options) { _id = id; Options = options; }
            public void AddKeyValue(string id, string label, Func<string> value, int order) { Rows[order] = () => label + ": " + value(); }
            public void AddDivider(string id, int order) { Rows[order] = () => "--------"; }
            public void Dispose()
            {
                Panels.Remove(_id);
                Console.WriteLine("[MoreUIPanel] 面板已移除: " + _id);
            }
        }
    }
}
