// 替身：代替 Photon PUN 与 Photon Realtime。没有云服务器：主机进程在 127.0.0.1 的端口上开房间（actor 1），
// 按顺序转发全部消息；收到的消息只在帧循环的线程上处理。不在房间时 RPC 只在本地执行（同 PUN 离线模式）。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// A plain dictionary, so reading a missing key throws; Photon's Hashtable indexer gives null
    /// for a missing key.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
        public int ActorNumber { get; internal set; }
    }

    public class Room
    {
        internal readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player GetPlayer(int id) { return Players.TryGetValue(id, out var p) ? p : null; }
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Photon.Pun.PhotonNetwork.SendProperties(propertiesToSet);
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;
        public int ViewID { get { return _viewId; } set { _viewId = value; Views[value] = this; } }
        public static PhotonView Find(int viewID) { return Views.TryGetValue(viewID, out var v) ? v : null; }
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, target == RpcTarget.All ? 0 : PhotonNetwork.MasterActor, parameters);
        }
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, targetPlayer.ActorNumber, parameters);
        }
        /// <summary>运行本对象上同名的 [PunRPC] 方法；网络来的参数按方法的参数类型还原</summary>
        internal void Execute(string methodName, object[] args)
        {
            foreach (var c in gameObject.Components)
            {
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || !m.IsDefined(typeof(PunRPC))) continue;
                var types = m.GetParameters();
                m.Invoke(c, args.Select((a, i) => a is JsonElement e ? e.Deserialize(types[i].ParameterType) : a).ToArray());
                return;
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        /// <summary>
        /// Only adds this object to the callback targets; this stub has no OnDisable, whereas PUN's
        /// class removes the target there.
        /// </summary>
        public virtual void OnEnable() { PhotonNetwork.Callbacks.Add(this); }
        public virtual void OnJoinedRoom() { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
    }

    public static class PhotonNetwork
    {
        internal const int MasterActor = 1;
        internal static readonly List<MonoBehaviourPunCallbacks> Callbacks = new List<MonoBehaviourPunCallbacks>();
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        private static readonly ConcurrentQueue<(Link, Message)> Inbox = new ConcurrentQueue<(Link, Message)>();
        private static readonly List<Link> Clients = new List<Link>();
        private static Link _server;
        private static int _nextActor = MasterActor + 1;

        public static Player LocalPlayer { get; } = new Player { ActorNumber = MasterActor };
        public static string NickName { get { return LocalPlayer.NickName; } set { LocalPlayer.NickName = value; } }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        /// <summary>
        /// True only while in a room; in PUN it is true whenever the client is connected to the
        /// Photon server, also outside a room.
        /// </summary>
        public static bool IsConnected { get { return InRoom; } }
        public static bool IsMasterClient { get { return InRoom && LocalPlayer.ActorNumber == MasterActor; } }
        /// <summary>
        /// This machine's millisecond tick count, not the server-synchronized time that PUN gives.
        /// </summary>
        public static int ServerTimestamp { get { return Environment.TickCount; } }

        /// <summary>替身自有：在本机端口上开房间，本进程为主机</summary>
        public static void CreateRoom(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) new Link(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            CurrentRoom = new Room();
            CurrentRoom.Players[MasterActor] = LocalPlayer;
            Each(c => c.OnJoinedRoom());
        }

        /// <summary>替身自有：加入本机端口上的房间</summary>
        public static void JoinRoom(int port)
        {
            _server = new Link(new TcpClient(IPAddress.Loopback.ToString(), port));
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            _server.Send(new Message { Kind = "join", Nick = NickName });
        }

        internal static void SendRpc(PhotonView view, string method, int target, object[] args)
        {
            if (!InRoom || target == 0 || target == LocalPlayer.ActorNumber) view.Execute(method, args);
            if (!InRoom || target == LocalPlayer.ActorNumber) return;
            var m = new Message { Kind = "rpc", Actor = LocalPlayer.ActorNumber, Target = target, View = view.ViewID, Method = method, Args = args };
            if (IsMasterClient) Relay(m); else _server.Send(m);
        }

        internal static void SendProperties(Hashtable properties)
        {
            var m = new Message { Kind = "props", Props = ToWire(properties) };
            if (IsMasterClient) Inbox.Enqueue((null, m)); else _server.Send(m);
        }

        /// <summary>帧循环中处理收到的消息</summary>
        internal static void Dispatch()
        {
            while (Inbox.TryDequeue(out var item))
            {
                var (from, m) = item;
                switch (m.Kind)
                {
                    case "join":
                        var joined = new Player { ActorNumber = _nextActor++, NickName = m.Nick };
                        from.Actor = joined.ActorNumber;
                        CurrentRoom.Players[joined.ActorNumber] = joined;
                        from.Send(new Message { Kind = "welcome", Actor = joined.ActorNumber, Props = ToWire(CurrentRoom.CustomProperties),
                            Players = CurrentRoom.Players.ToDictionary(p => p.Key, p => p.Value.NickName) });
                        Relay(new Message { Kind = "enter", Actor = joined.ActorNumber, Nick = m.Nick });
                        Clients.Add(from);
                        Each(c => c.OnPlayerEnteredRoom(joined));
                        break;
                    case "welcome":
                        LocalPlayer.ActorNumber = m.Actor;
                        CurrentRoom = new Room();
                        foreach (var p in m.Players)
                            CurrentRoom.Players[p.Key] = p.Key == m.Actor ? LocalPlayer : new Player { ActorNumber = p.Key, NickName = p.Value };
                        Each(c => c.OnJoinedRoom());
                        ApplyProperties(m.Props);
                        break;
                    case "enter":
                        var entered = new Player { ActorNumber = m.Actor, NickName = m.Nick };
                        CurrentRoom.Players[m.Actor] = entered;
                        Each(c => c.OnPlayerEnteredRoom(entered));
                        break;
                    case "rpc":
                        if (IsMasterClient)
                        {
                            Relay(m);
                            if (m.Target != 0 && m.Target != MasterActor) break;
                        }
                        PhotonView.Find(m.View)?.Execute(m.Method, m.Args);
                        break;
                    case "props":
                        if (IsMasterClient) Relay(m);
                        ApplyProperties(m.Props);
                        break;
                }
            }
        }

        /// <summary>主机：转发给目标玩家（Target 0 = 发送者以外的所有人）</summary>
        private static void Relay(Message m)
        {
            foreach (var c in Clients)
                if (m.Target == 0 ? c.Actor != m.Actor : c.Actor == m.Target) c.Send(m);
        }

        private static void ApplyProperties(Dictionary<string, string> props)
        {
            if (props.Count == 0) return;
            var changed = new Hashtable();
            foreach (var kv in props) CurrentRoom.CustomProperties[kv.Key] = changed[kv.Key] = kv.Value;
            Each(c => c.OnRoomPropertiesUpdate(changed));
        }

        private static Dictionary<string, string> ToWire(Hashtable properties)
        {
            // Every key and value is cast to string, so a property of any other type throws here;
            // Photon sends many value types.
            return properties.ToDictionary(kv => (string)kv.Key, kv => (string)kv.Value);
        }

        private static void Each(Action<MonoBehaviourPunCallbacks> callback)
        {
            foreach (var c in Callbacks.ToList()) callback(c);
        }

        private class PhotonHandler : MonoBehaviour
        {
            private void Update() { Dispatch(); }
        }

        /// <summary>线路上的一条消息（一行 JSON）</summary>
        private class Message
        {
            public string Kind;
            public int Actor;
            public int Target;
            public string Nick;
            public int View;
            public string Method;
            public object[] Args;
            public Dictionary<int, string> Players;
            public Dictionary<string, string> Props;
        }

        /// <summary>与另一进程的连接；读线程只把消息放进 Inbox</summary>
        private class Link
        {
            private readonly StreamWriter _writer;
            internal int Actor;
            internal Link(TcpClient client)
            {
                var stream = client.GetStream();
                _writer = new StreamWriter(stream) { AutoFlush = true };
                var reader = new StreamReader(stream);
                new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) Inbox.Enqueue((this, JsonSerializer.Deserialize<Message>(line, Json)));
                    }
                    catch (IOException) { }
                }) { IsBackground = true }.Start();
            }
            internal void Send(Message m)
            {
                try { _writer.WriteLine(JsonSerializer.Serialize(m, Json)); }
                catch (IOException) { } // 对方已退出
            }
        }
    }
}
