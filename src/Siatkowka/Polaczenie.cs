/*
 * Wraps a WebRTC peer connection that carries two data channels and is signalled by hand. The
 * offering side runs Offer and hands the returned SDP to the other side. That side runs Answer,
 * and the offerer then runs Accept with the answer SDP. Both sides register channels through Bind
 * in a label-keyed map, and onOpen fires once, when both "gra" and "zdarzenia" are open. Offer and
 * Answer wait for address gathering before returning the local SDP, so the candidates travel
 * inside the SDP itself. Close disposes everything, nulls pc and drops all callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.WebRTC;
using UnityEngine;

namespace Siatkowka
{
// Połączenie dwukanałowe:
//  - "gra"       — bez kolejności i bez ponowień
//  - "zdarzenia" — niezawodny, w kolejności
// Sygnalizacja manualna: SDP oferty i odpowiedzi wymieniane ręcznie.
public abstract class Polaczenie
{
    /// <summary>
    /// Upper bound in seconds on waiting for address gathering before the SDP is handed out anyway.
    /// </summary>
    protected const float ICE_WAIT = 2.5f;

    public System.Action onOpen;            // oba kanały otwarte
    public System.Action onFailed;
    /// <summary>
    /// Raised from the channel callbacks with the channel's label, so the receiver can tell game
    /// frames from events.
    /// </summary>
    public System.Action<string, byte[]> onMessage;   // etykieta kanału + dane
    public System.Action<string> onChannelClose;      // etykieta zamkniętego kanału

    public abstract IEnumerator Offer(System.Action<string> done);
    public abstract IEnumerator Answer(string offer, System.Action<string> done);
    public abstract IEnumerator Accept(string answer, System.Action<bool> done);
    public abstract void Send(string label, byte[] data);
    public abstract void SendText(string label, string text);
    public abstract IEnumerator ConnType(System.Action<string> done);
    public abstract void Close();

    /// <summary>
    /// Always returns the native implementation, and every instance builds its own peer connection.
    /// </summary>
    public static Polaczenie Create()
    {
        return new PolaczenieNatywne();
    }
}

// Połączenie przez Unity.WebRTC: host tworzy DWA kanały danych.
// Pakiet UPM: https://github.com/Unity-Technologies/com.unity.webrtc
public class PolaczenieNatywne : Polaczenie
{
    RTCPeerConnection pc;
    /// <summary>
    /// Keyed by label, so a later channel with the same label replaces the earlier one; the close
    /// check in Bind relies on this.
    /// </summary>
    readonly Dictionary<string, RTCDataChannel> chs = new Dictionary<string, RTCDataChannel>();

    /// <summary>
    /// Set once and never reset, so onOpen is raised at most once per instance.
    /// </summary>
    bool opened;

    static float Now => Time.realtimeSinceStartup;

    public PolaczenieNatywne()
    {
        var cfg = new RTCConfiguration
        {
            iceServers = new[]
            {
                new RTCIceServer { urls = new[]
                {
                    "stun:stun.l.google.com:19302",
                    "stun:stun1.l.google.com:19302",
                } },
            },
        };
        pc = new RTCPeerConnection(ref cfg);
        pc.OnIceConnectionChange = s => Debug.Log("[Siatkowka] siec: ICE " + s);
        pc.OnIceGatheringStateChange = s =>
            Debug.Log("[Siatkowka] siec: zbieranie adresów " + s);
        pc.OnConnectionStateChange = s =>
        {
            Debug.Log("[Siatkowka] siec: połączenie " + s);
            // Only the Failed state is reported; other states are just logged.
            if (s == RTCPeerConnectionState.Failed) onFailed?.Invoke();
        };
    }

    // czeka na kompletny zestaw adresów (adres publiczny z serwera STUN)
    IEnumerator Gathered()
    {
        // Ends when gathering completes, when pc is nulled by Close, or after ICE_WAIT seconds; on
        // timeout the SDP holds only the candidates found so far.
        float until = Now + ICE_WAIT;
        while (pc != null && pc.GatheringState != RTCIceGatheringState.Complete
            && Now < until) yield return null;
    }

    void Bind(RTCDataChannel ch)
    {
        // Registered before the open check runs, so the check can see this channel.
        chs[ch.Label] = ch;
        Debug.Log("[Siatkowka] siec: kanał " + ch.Label);
        ch.OnOpen = () =>
        {
            Debug.Log("[Siatkowka] siec: kanał otwarty " + ch.Label);
            // oba kanały otwarte → jedno połączenie gotowe
            if (!opened && chs.TryGetValue("gra", out var g) && chs.TryGetValue("zdarzenia", out var z)
                && g.ReadyState == RTCDataChannelState.Open
                && z.ReadyState == RTCDataChannelState.Open)
            {
                opened = true;
                onOpen?.Invoke();
            }
        };
        ch.OnMessage = bytes => onMessage?.Invoke(ch.Label, bytes);
        ch.OnClose = () =>
        {
            // tylko gdy zamyka się kanał wciąż zarejestrowany pod tą etykietą
            if (chs.TryGetValue(ch.Label, out var cur) && cur == ch)
                onChannelClose?.Invoke(ch.Label);
        };
        // Runs the handler by hand for a channel already open at bind time, so the both-open check
        // still happens.
        if (ch.ReadyState == RTCDataChannelState.Open) ch.OnOpen();
    }

    public override IEnumerator Offer(System.Action<string> done)
    {
        // Game channel is unordered with zero retransmits, so a lost or late message is simply
        // gone.
        Bind(pc.CreateDataChannel("gra", new RTCDataChannelInit
        {
            ordered = false,       // bez kolejności...
            maxRetransmits = 0,    // ...i bez ponowień
        }));
        Bind(pc.CreateDataChannel("zdarzenia", new RTCDataChannelInit { ordered = true }));
        // Both channels exist before the offer is created, so the offer describes the data
        // session.
        var offer = pc.CreateOffer();
        yield return offer;
        // pc is re-checked after each yield because Close may run while the coroutine waits.
        if (offer.IsError || pc == null) { done(null); yield break; }
        var desc = offer.Desc;
        yield return pc.SetLocalDescription(ref desc);
        yield return Gathered();
        // If Close ran during gathering, pc?. yields null and the caller gets null instead of an
        // SDP.
        done(pc?.LocalDescription.sdp);
    }

    public override IEnumerator Answer(string offerSdp, System.Action<string> done)
    {
        // The answering side creates no channels itself; it binds the ones the offerer opened, and
        // the handler is set before the remote offer is applied.
        pc.OnDataChannel = Bind;
        var desc = new RTCSessionDescription { type = RTCSdpType.Offer, sdp = offerSdp };
        var setR = pc.SetRemoteDescription(ref desc);
        yield return setR;
        if (setR.IsError || pc == null) { done(null); yield break; }
        var ans = pc.CreateAnswer();
        yield return ans;
        if (ans.IsError || pc == null) { done(null); yield break; }
        var a = ans.Desc;
        yield return pc.SetLocalDescription(ref a);
        yield return Gathered();
        done(pc?.LocalDescription.sdp);
    }

    /// <summary>
    /// Called only on the offering side; true means the answer was applied, and the channels still
    /// open later and are reported through onOpen.
    /// </summary>
    public override IEnumerator Accept(string sdp, System.Action<bool> done)
    {
        var desc = new RTCSessionDescription { type = RTCSdpType.Answer, sdp = sdp };
        var op = pc.SetRemoteDescription(ref desc);
        yield return op;
        done(!op.IsError);
    }

    // kanał "gra": porzuca klatkę, gdy bufor nadawczy urósł;
    // kanał "zdarzenia" — zawsze.
    public override void Send(string label, byte[] data)
    {
        try
        {
            if (chs.TryGetValue(label, out var ch) && ch.ReadyState == RTCDataChannelState.Open)
            {
                // Back-pressure: a "gra" message is silently dropped while 256*1024 = 262144 bytes
                // or more are buffered, while "zdarzenia" is always queued. A closed or unknown
                // channel and any exception also drop the message without telling the caller.
                if (label != "gra" || ch.BufferedAmount < 256 * 1024) ch.Send(data);
            }
        }
        catch { }
    }

    public override void SendText(string label, string text)
    {
        try
        {
            if (chs.TryGetValue(label, out var ch) && ch.ReadyState == RTCDataChannelState.Open)
            {
                // Same drop rules as Send, for text payloads.
                if (label != "gra" || ch.BufferedAmount < 256 * 1024) ch.Send(text);
            }
        }
        catch { }
    }

    // Rodzaj wybranej pary kandydatów: "relay" / "srflx" / "prflx" / "host" / "".
    public override IEnumerator ConnType(System.Action<string> done)
    {
        // After Close there are no stats, so the result is "".
        if (pc == null) { done(""); yield break; }
        var op = pc.GetStats();
        yield return op;
        string kind = "";
        try
        {
            var stats = op.Value.Stats;
            // poprawna para: WYBRANA — nominated i state=="succeeded"
            RTCStats pair = null;
            // Takes the first candidate pair that is both in state "succeeded" and nominated.
            foreach (var s in stats.Values)
            {
                if (s.Type == RTCStatsType.CandidatePair
                    && s.Dict.TryGetValue("state", out var st) && (string)st == "succeeded"
                    && s.Dict.TryGetValue("nominated", out var nm)
                    && nm is bool nominated && nominated)
                { pair = s; break; }
            }
            if (pair != null)
            {
                // typ kandydata wskazanego przez parę (lokalny / zdalny)
                string CandidateType(string key)
                {
                    // Follows the pair's candidate id into the same stats map; any failed lookup
                    // gives null.
                    if (pair.Dict.TryGetValue(key, out var id)
                        && stats.TryGetValue((string)id, out var c)
                        && c.Dict.TryGetValue("candidateType", out var t))
                        return (string)t;
                    return null;
                }
                var ks = new[] { CandidateType("localCandidateId"), CandidateType("remoteCandidateId") };
                // Priority is relay, then srflx, then prflx, then host. For example, a local
                // "host" and a remote "srflx" give "srflx". A pair whose local type was never
                // found gives "".
                kind = ks.Contains("relay") ? "relay" : ks.Contains("srflx") ? "srflx" : ks.Contains("prflx") ? "prflx" : ks[0] != null ? "host" : "";
            }
        }
        catch { kind = ""; }
        done(kind);
    }

    public override void Close()
    {
        // Each channel is closed and disposed in its own try, so one failure does not stop the
        // rest.
        foreach (var ch in chs.Values)
        {
            try
            {
                ch.Close();
                ch.Dispose();
            }
            catch { }
        }
        chs.Clear();
        try
        {
            pc?.Close();
            pc?.Dispose();
        }
        catch { }
        // A null pc is what pending coroutines test after each yield.
        pc = null;
        // Callbacks are cleared so no event reaches the owner after Close.
        onOpen = onFailed = null;
        onMessage = null;
        onChannelClose = null;
    }
}
}
