/*
 * Starts the Example program as a child process and drives it line by line for the tests. Commands
 * go to its stdin, and each stdout line is queued as it arrives. WaitFor and Line take lines from
 * that queue until one contains the expected text. If a game is created without MoreUIPanel, it
 * runs from a temporary copy of the test folder, and Dispose deletes that copy after killing the
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit.Sdk;

/// <summary>一个示例进程（一个游戏实例）：逐行发命令，等输出</summary>
internal sealed class Game : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Filled on the process's output thread and drained by WaitFor; lines are consumed, so each
    /// one is seen by only one wait.
    /// </summary>
    private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
    /// <summary>
    /// Stays null unless a copy was made, which tells Dispose whether there is a folder to delete.
    /// </summary>
    private readonly string _copy;

    /// <param name="moreUIPanel">false：在不带 MoreUIPanel 程序集的副本里运行，如同没装它</param>
    public Game(string nickName, bool moreUIPanel = true)
    {
        string dir = AppContext.BaseDirectory;
        if (!moreUIPanel)
        {
            dir = _copy = Directory.CreateTempSubdirectory().FullName;
            // Every file in the folder is copied except MoreUIPanel.dll, so Example.dll loads
            // without it.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
                if (Path.GetFileName(file) != "MoreUIPanel.dll") File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        // UTF-8 without a BOM on stdin keeps a marker from landing in front of the first command;
        // the Chinese commands and output need UTF-8 both ways.
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Path.Combine(dir, "Example.dll"));
        start.ArgumentList.Add(nickName);
        _process = Process.Start(start);
        // The end of the stream raises the event with null Data, which is not queued.
        _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public void Send(params string[] commands)
    {
        foreach (var command in commands) _process.StandardInput.WriteLine(command);
    }

    /// <summary>结束输入（插件随之销毁）</summary>
    public void Close() { _process.StandardInput.Close(); }

    /// <summary>读到含 text 的一行为止，返回读过的各行（该行在最后）</summary>
    public List<string> WaitFor(string text)
    {
        var seen = new List<string>();
        // The 15 second timeout is per line, so a chatty process can keep the wait going longer.
        while (_output.TryTake(out var line, TimeSpan.FromSeconds(15)))
        {
            seen.Add(line);
            if (line.Contains(text)) return seen;
        }
        // The failure message lists every line read, to show what came instead.
        throw new XunitException("没有等到 \"" + text + "\"，读到：\n" + string.Join("\n", seen));
    }

    /// <summary>含 text 的那一行</summary>
    public string Line(string text)
    {
        var seen = WaitFor(text);
        return seen[seen.Count - 1];
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port; stopping the listener frees it for the
        // game to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill only if still running, since a closed game may already have exited.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        if (_copy != null) Directory.Delete(_copy, true);
    }
}
