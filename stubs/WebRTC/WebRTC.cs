// Replacement for Unity.WebRTC (not on this machine): data channels carried over TCP on 127.0.0.1. The offerer
// listens on a free loopback port and writes it into its SDP as a host candidate; the answerer connects after
// setting its answer, and the offerer takes the link once it has the matching answer. All channels share the one
// stream, framed [kind][channel id][length][payload], so labels, message boundaries and order are kept (TCP also
// covers "unordered, no retransmits"). Only the members the game's Polaczenie.cs uses; callbacks run on the main
// thread through UnityEngine.StandIn.Host.Post.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine.StandIn;

namespace Unity.WebRTC
{
    /// <summary>
    /// Peers exchange SDP text, and the only parts of it that are parsed are the ice-ufrag and a
    /// tcp host candidate. The offerer must call CreateOffer before it can accept an answer. The
    /// answerer must pass the offer to SetRemoteDescription before CreateAnswer succeeds, and its
    /// SetLocalDescription with that answer starts the connect. Each Link owns one socket, with a
    /// reader thread and a writer thread, and posts frames to RTCPeerConnection.OnFrame through
    /// Host.Post. The connection keeps the channel table and the single live link that every
    /// channel writes through.
    /// </summary>
    public enum RTCSdpType { Offer, Answer }
    public enum RTCIceGatheringState { New, Gathering, Complete }
    public enum RTCIceConnectionState { Connected, Disconnected, Failed }
    public enum RTCPeerConnectionState { Connected, Disconnected, Failed }
    public enum RTCDataChannelState { Connecting, Open, Closed }
    public enum RTCStatsType { CandidatePair, LocalCandidate, RemoteCandidate }

    public delegate void DelegateOnOpen();
    public delegate void DelegateOnClose();
    public delegate void DelegateOnMessage(byte[] bytes);
    public delegate void DelegateOnDataChannel(RTCDataChannel channel);
    public delegate void DelegateOnIceGatheringStateChange(RTCIceGatheringState state);
    public delegate void DelegateOnIceConnectionChange(RTCIceConnectionState state);
    public delegate void DelegateOnConnectionStateChange(RTCPeerConnectionState state);

    public struct RTCIceServer { public string[] urls; }
    public struct RTCConfiguration { public RTCIceServer[] iceServers; }   // no STUN here: loopback host candidates only
    public struct RTCSessionDescription { public RTCSdpType type; public string sdp; }
    public class RTCDataChannelInit { public bool? ordered; public int? maxRetransmits; }

    // Everything is local, so an operation has finished when it is returned; as a yield instruction it is an
    // enumerator that waits while keepWaiting.
    public class AsyncOperationBase : IEnumerator
    {
        public bool IsError { get; internal set; }
        /// <summary>
        /// Always false, so every operation counts as finished the moment it is returned; in
        /// Unity.WebRTC keepWaiting stays true until the native operation completes.
        /// </summary>
        public bool keepWaiting => false;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => keepWaiting;
        void IEnumerator.Reset() { }
    }
    public class RTCSessionDescriptionAsyncOperation : AsyncOperationBase { public RTCSessionDescription Desc { get; internal set; } }
    public class RTCSetSessionDescriptionAsyncOperation : AsyncOperationBase { }
    public class RTCStatsReportAsyncOperation : AsyncOperationBase { public RTCStatsReport Value { get; internal set; } }

    public class RTCStats
    {
        public RTCStatsType Type { get; }
        public IDictionary<string, object> Dict { get; }
        internal RTCStats(RTCStatsType type, Dictionary<string, object> dict) { Type = type; Dict = dict; }
    }
    public class RTCStatsReport { public IDictionary<string, RTCStats> Stats { get; } = new Dictionary<string, RTCStats>(); }

    public class RTCDataChannel : IDisposable
    {
        readonly RTCPeerConnection pc;
        internal readonly ushort id;
        internal long buffered;
        public DelegateOnOpen OnOpen;
        public DelegateOnClose OnClose;
        public DelegateOnMessage OnMessage;
        public string Label { get; }
        public RTCDataChannelState ReadyState { get; internal set; }
        public ulong BufferedAmount => (ulong)Interlocked.Read(ref buffered);

        internal RTCDataChannel(RTCPeerConnection pc, ushort id, string label) { this.pc = pc; this.id = id; Label = label; }

        public void Send(string text) => Send(Link.Text, Encoding.UTF8.GetBytes(text));
        public void Send(byte[] data) => Send(Link.Binary, data);
        void Send(byte kind, byte[] data)
        {
            // Unlike Unity.WebRTC, which throws InvalidOperationException when the channel is not
            // open, this stub sends nothing and raises no error.
            if (ReadyState == RTCDataChannelState.Open) pc.link?.Write(kind, id, data, this);   // dropped while not open
        }

        public void Close()
        {
            if (ReadyState == RTCDataChannelState.Closed) return;
            bool wasOpen = ReadyState == RTCDataChannelState.Open;
            ReadyState = RTCDataChannelState.Closed;
            if (wasOpen) pc.link?.Write(Link.CloseChannel, id, Array.Empty<byte>(), null);
            Host.Post(() => OnClose?.Invoke());
        }

        internal void ClosedByPeer()
        {
            if (ReadyState == RTCDataChannelState.Closed) return;
            ReadyState = RTCDataChannelState.Closed;
            OnClose?.Invoke();
        }

        public void Dispose() => Close();
    }

    public class RTCPeerConnection : IDisposable
    {
        public DelegateOnDataChannel OnDataChannel;
        public DelegateOnIceGatheringStateChange OnIceGatheringStateChange;
        public DelegateOnIceConnectionChange OnIceConnectionChange;
        public DelegateOnConnectionStateChange OnConnectionStateChange;
        public RTCIceGatheringState GatheringState { get; private set; }
        public RTCSessionDescription LocalDescription { get; private set; }

        internal Link link;                      // the live stream (set on the main thread)
        readonly Dictionary<ushort, RTCDataChannel> channels = new Dictionary<ushort, RTCDataChannel>();
        readonly string ufrag = Guid.NewGuid().ToString("N").Substring(0, 8);
        TcpListener listener;                    // offerer
        int port;
        string remoteUfrag;                      // offerer: from the answer; answerer: from the offer
        string remoteAddress; int remotePort;    // answerer: the offer's host candidate
        Link pending; string pendingUfrag;       // offerer: connected answerer waiting for its answer SDP
        bool closed, byeSeen;

        /// <summary>
        /// The configuration, ICE servers included, is ignored here, whereas Unity.WebRTC hands it
        /// to its native ICE agent.
        /// </summary>
        public RTCPeerConnection(ref RTCConfiguration configuration) { }

        public RTCDataChannel CreateDataChannel(string label, RTCDataChannelInit options)
        {
            var ch = new RTCDataChannel(this, (ushort)channels.Count, label);
            channels[ch.id] = ch;
            return ch;
        }

        public RTCSessionDescriptionAsyncOperation CreateOffer()
        {
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var l = listener;
                Run(() =>
                {
                    try { while (true) new Link(this, l.AcceptTcpClient()); }
                    catch { }   // listener stopped
                });
            }
            return new RTCSessionDescriptionAsyncOperation { Desc = Sdp(RTCSdpType.Offer, "actpass", port, "passive") };
        }

        public RTCSessionDescriptionAsyncOperation CreateAnswer()
        {
            if (remoteAddress == null) return new RTCSessionDescriptionAsyncOperation { IsError = true };
            return new RTCSessionDescriptionAsyncOperation { Desc = Sdp(RTCSdpType.Answer, "active", 9, "active") };
        }

        RTCSessionDescription Sdp(RTCSdpType type, string setup, int candidatePort, string tcpType)
        {
            string sdp = "v=0\r\no=- " + ufrag + " 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
                + "m=application 9 TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n"
                + "a=ice-ufrag:" + ufrag + "\r\na=setup:" + setup + "\r\n"
                + "a=candidate:1 1 tcp 2105524479 127.0.0.1 " + candidatePort + " typ host tcptype " + tcpType + "\r\n";
            return new RTCSessionDescription { type = type, sdp = sdp };
        }

        public RTCSetSessionDescriptionAsyncOperation SetLocalDescription(ref RTCSessionDescription desc)
        {
            LocalDescription = desc;
            GatheringState = RTCIceGatheringState.Gathering;
            Host.Post(() =>
            {
                if (closed) return;
                GatheringState = RTCIceGatheringState.Complete;
                OnIceGatheringStateChange?.Invoke(GatheringState);
            });
            if (desc.type == RTCSdpType.Answer && remoteAddress != null) Connect();
            return new RTCSetSessionDescriptionAsyncOperation();
        }

        public RTCSetSessionDescriptionAsyncOperation SetRemoteDescription(ref RTCSessionDescription desc)
        {
            string u = null, addr = null; int p = 0;
            foreach (var raw in (desc.sdp ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("a=ice-ufrag:")) u = line.Substring(12);
                var t = line.Split(' ');
                if (line.StartsWith("a=candidate:") && t.Length >= 8 && t[2] == "tcp" && t[7] == "host"
                    && int.TryParse(t[5], out var cp)) { addr = t[4]; p = cp; }
            }
            bool ok = u != null && (desc.type == RTCSdpType.Answer ? listener != null : addr != null);
            if (!ok) return new RTCSetSessionDescriptionAsyncOperation { IsError = true };
            remoteUfrag = u;
            if (desc.type == RTCSdpType.Offer) { remoteAddress = addr; remotePort = p; }
            else Host.Post(TryActivate);
            return new RTCSetSessionDescriptionAsyncOperation();
        }

        // answerer: connect to the offer's candidate and say hello with both ufrags
        void Connect()
        {
            string addr = remoteAddress, hello = remoteUfrag + " " + ufrag; int p = remotePort;
            Run(() =>
            {
                Link l;
                try
                {
                    var c = new TcpClient();
                    c.Connect(IPAddress.Parse(addr), p);
                    l = new Link(this, c, start: false);
                }
                catch
                {
                    Host.Post(() => { if (!closed) States(RTCIceConnectionState.Failed, RTCPeerConnectionState.Failed); });
                    return;
                }
                Host.Post(() => { if (closed) l.End(); else link = l; });   // posted before any frame can arrive
                l.Start();
                l.Write(Link.Hello, 0, Encoding.UTF8.GetBytes(hello), null);
            });
        }

        // offerer: the link becomes live once the connected answerer's ufrag matches the answer SDP
        void TryActivate()
        {
            if (closed || link != null || pending == null || pendingUfrag != remoteUfrag) return;
            link = pending; pending = null;
            listener.Stop();
            foreach (var ch in channels.Values)
            {
                link.Write(Link.OpenChannel, ch.id, Encoding.UTF8.GetBytes(ch.Label), null);
                ch.ReadyState = RTCDataChannelState.Open;
            }
            States(RTCIceConnectionState.Connected, RTCPeerConnectionState.Connected);
            foreach (var ch in new List<RTCDataChannel>(channels.Values))
                if (ch.ReadyState == RTCDataChannelState.Open) ch.OnOpen?.Invoke();
        }

        void States(RTCIceConnectionState ice, RTCPeerConnectionState state)
        {
            OnIceConnectionChange?.Invoke(ice);
            OnConnectionStateChange?.Invoke(state);
        }

        // main thread: one frame read from a link
        internal void OnFrame(Link from, byte kind, ushort id, byte[] data)
        {
            if (closed) return;
            if (kind == Link.Hello)
            {
                var u = Encoding.UTF8.GetString(data).Split(' ');
                if (link != null || listener == null || u.Length != 2 || u[0] != ufrag) { from.End(); return; }
                pending?.End();
                pending = from; pendingUfrag = u[1];
                TryActivate();
                return;
            }
            if (from != link) return;
            channels.TryGetValue(id, out var ch);
            if (kind == Link.OpenChannel && ch == null)
            {
                if (channels.Count == 0) States(RTCIceConnectionState.Connected, RTCPeerConnectionState.Connected);
                ch = new RTCDataChannel(this, id, Encoding.UTF8.GetString(data)) { ReadyState = RTCDataChannelState.Open };
                channels[id] = ch;
                OnDataChannel?.Invoke(ch);   // already open: no OnOpen of its own
            }
            else if ((kind == Link.Text || kind == Link.Binary) && ch != null && ch.ReadyState == RTCDataChannelState.Open)
                ch.OnMessage?.Invoke(data);
            else if (kind == Link.CloseChannel) ch?.ClosedByPeer();
            else if (kind == Link.Bye) byeSeen = true;
        }

        // main thread: the stream ended; a peer that closed properly said bye first, otherwise the link is lost
        internal void OnLinkEnd(Link from)
        {
            if (from == pending) pending = null;
            if (closed || from != link) return;
            link = null;
            if (byeSeen) States(RTCIceConnectionState.Disconnected, RTCPeerConnectionState.Disconnected);
            else States(RTCIceConnectionState.Failed, RTCPeerConnectionState.Failed);
            foreach (var ch in new List<RTCDataChannel>(channels.Values)) ch.ClosedByPeer();
        }

        public RTCStatsReportAsyncOperation GetStats()
        {
            // While a link is live this returns a fixed report: one host candidate pair marked
            // succeeded and nominated. Otherwise it returns an empty report. Unity.WebRTC instead
            // reports measured candidate, transport and channel statistics.
            var report = new RTCStatsReport();
            if (link != null && !closed)
            {
                report.Stats["RTCIceCandidate_local"] = new RTCStats(RTCStatsType.LocalCandidate,
                    new Dictionary<string, object> { ["candidateType"] = "host" });
                report.Stats["RTCIceCandidate_remote"] = new RTCStats(RTCStatsType.RemoteCandidate,
                    new Dictionary<string, object> { ["candidateType"] = "host" });
                report.Stats["RTCIceCandidatePair_local_remote"] = new RTCStats(RTCStatsType.CandidatePair,
                    new Dictionary<string, object>
                    {
                        ["state"] = "succeeded", ["nominated"] = true,
                        ["localCandidateId"] = "RTCIceCandidate_local", ["remoteCandidateId"] = "RTCIceCandidate_remote",
                    });
            }
            return new RTCStatsReportAsyncOperation { Value = report };
        }

        public void Close()
        {
            if (closed) return;
            foreach (var ch in channels.Values) ch.Close();
            closed = true;
            listener?.Stop();
            pending?.End();
            if (link != null)
            {
                link.Write(Link.Bye, 0, Array.Empty<byte>(), null);
                link.End();
                link.Flush(500);   // so the bye leaves even if the program quits right after
            }
        }

        public void Dispose() => Close();

        internal static void Run(Action a) => new Thread(() => a()) { IsBackground = true }.Start();
    }

    // One TCP stream: a reader thread posting frames to the main thread, a writer thread sending queued frames.
    class Link
    {
        internal const byte Hello = (byte)'H', OpenChannel = (byte)'O', Text = (byte)'T', Binary = (byte)'B',
            CloseChannel = (byte)'C', Bye = (byte)'X';
        readonly RTCPeerConnection pc;
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly Queue<(byte[] frame, RTCDataChannel ch)> queue = new Queue<(byte[], RTCDataChannel)>();
        readonly Thread writer;
        bool ending;

        public Link(RTCPeerConnection pc, TcpClient tcp, bool start = true)
        {
            this.pc = pc; this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            writer = new Thread(WriteLoop) { IsBackground = true };
            if (start) Start();
        }

        public void Start()
        {
            writer.Start();
            RTCPeerConnection.Run(ReadLoop);
        }

        public void Write(byte kind, ushort id, byte[] payload, RTCDataChannel ch)
        {
            var frame = new byte[7 + payload.Length];
            frame[0] = kind;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), id);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(3), payload.Length);
            payload.CopyTo(frame, 7);
            lock (queue)
            {
                if (ending) return;
                if (ch != null) Interlocked.Add(ref ch.buffered, payload.Length);
                queue.Enqueue((frame, ch));
                Monitor.Pulse(queue);
            }
        }

        // stop after the queued frames are sent
        public void End()
        {
            lock (queue) { ending = true; Monitor.Pulse(queue); }
        }

        public void Flush(int ms)
        {
            if (writer.IsAlive) writer.Join(ms);
        }

        void WriteLoop()
        {
            try
            {
                while (true)
                {
                    (byte[] frame, RTCDataChannel ch) item;
                    lock (queue)
                    {
                        while (queue.Count == 0 && !ending) Monitor.Wait(queue);
                        if (queue.Count == 0) break;
                        item = queue.Dequeue();
                    }
                    stream.Write(item.frame, 0, item.frame.Length);
                    if (item.ch != null) Interlocked.Add(ref item.ch.buffered, 7 - item.frame.Length);
                }
                tcp.Client.Shutdown(SocketShutdown.Send);   // the peer reads the end of the stream
            }
            catch { }
        }

        void ReadLoop()
        {
            var head = new byte[7];
            try
            {
                while (true)
                {
                    stream.ReadExactly(head);
                    byte kind = head[0];
                    ushort id = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(1));
                    var data = new byte[BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(3))];
                    stream.ReadExactly(data);
                    Host.Post(() => pc.OnFrame(this, kind, id, data));
                }
            }
            catch { }   // end of stream or socket closed
            Host.Post(() => pc.OnLinkEnd(this));
            lock (queue) { ending = true; Monitor.Pulse(queue); }
            Flush(1000);
            try { tcp.Close(); } catch { }
        }
    }
}
