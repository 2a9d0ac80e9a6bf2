/*
 * Runs a two-phone online match session over an SDP offer/answer exchange. The inviting side posts
 * its offer through the account API and polls the server until the friend's answer arrives. The
 * invited side fetches the offer, answers it and posts the answer back, and both then wait for the
 * connection's channels to open. State is a string moved by API callbacks, coroutines and Update,
 * which must be called every frame to drive polling, the connect timeout, pings and the
 * connection-type report. Each attempt and each teardown bumps a generation counter, and callbacks
 * compare their captured value with it so replies from an abandoned attempt are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Siatkowka
{
    /// <summary>
    /// Gra przez internet: zaproszenie przez konto, połączenie i gra bezpośrednio
    /// między dwoma telefonami. Kanał „gra” do stanu i pingu, kanał
    /// „zdarzenia” do pozostałych wiadomości.
    /// </summary>
    public class Siec
    {
        /// <summary>
        /// Sent as "v" in the hello message; a peer whose hello carries a different number makes
        /// the session fail with a version message.
        /// </summary>
        public const int PROTOKOL = 1;
        /// <summary>
        /// Seconds allowed from the answer being applied or posted until the channels open; once
        /// Update sees this pass in laczenie it calls Fail(null), which shows the blocked-network
        /// message.
        /// </summary>
        private const float CONNECT_S = 20f;
        /// <summary>
        /// The next status query is scheduled only after the previous reply arrives, so at most one
        /// is in flight.
        /// </summary>
        private const float POLL_S = 1.5f;
        private const float PING_S = 1f;
        /// <summary>
        /// Labels for ICE candidate types returned by the connection-type query, appended to Status
        /// once connected; an unknown or empty type adds no label.
        /// </summary>
        private static readonly Dictionary<string, string> TYPY = new Dictionary<string, string>
        {
            ["host"] = "bezpośrednio",
            ["prflx"] = "bezpośrednio",
            ["srflx"] = "bezpośrednio przez internet",
            ["relay"] = "przez przekaźnik",
        };

        readonly MonoBehaviour host;
        readonly Konto konto;
        public Func<Dictionary<string, object>> hello;
        public Action onOpen, onClose, onStartRequest;
        public Action<Dictionary<string, object>> onData;
        public Action<byte[]> onState;
        public Action<string> onLost;
        /// <summary>
        /// state goes idle → laczenie → czekam (inviting side only) → laczenie → polaczono, or to
        /// blad on failure.
        /// </summary>
        public string state = "idle", role, peer = "", text = "", type = "";
        public int room;
        public bool open;       // plansza otwarta (lobby / wynik / dialog)
        public bool inMatch;    // właśnie trwa partia
        public Dictionary<string, object> peerHello;
        /// <summary>
        /// left is an absolute deadline on the Now clock, not a remaining time; InviteLeft derives
        /// the countdown from it.
        /// </summary>
        public (int id, string nick, float left)? invite;
        /// <summary>
        /// Ids of invites already accepted, declined or expired, so a repeated server push of the
        /// same invite is not shown again.
        /// </summary>
        readonly HashSet<int> handled = new HashSet<int>();

        Polaczenie pc;
        /// <summary>
        /// Deadlines on the Now clock; -1 means not scheduled, and Teardown resets them all.
        /// </summary>
        float connectAt = -1, deadline, nextPoll = -1, nextPing = -1, typeAt = -1;
        public float lastRx;
        /// <summary>
        /// Newest ping round trips in milliseconds, at most five, averaged by Rtt.
        /// </summary>
        readonly List<float> rtts = new List<float>();
        /// <summary>
        /// Incremented by each new attempt and by Teardown; coroutines and API callbacks capture it
        /// and stop when it no longer matches.
        /// </summary>
        int gen;

        public Siec(MonoBehaviour host, Konto konto) { this.host = host; this.konto = konto; }

        /// <summary>
        /// True in every state but idle, including blad, so a failed attempt must be closed with
        /// Finish, Cancel or Leave before InvitePeer or Accept will start another.
        /// </summary>
        public bool Busy { get { return state != "idle"; } }
        /// <summary>Połączenie gotowe – można wystartować mecz?</summary>
        public bool Connected { get { return state == "polaczono" && peerHello != null; } }

        // ---------- ruch aplikacji ----------

        /// <summary>Zaproszenie znajomego do gry.</summary>
        public void InvitePeer(string nick)
        {
            if (Busy) return;
            role = "gospodarz"; peer = nick; Show();
            Set("laczenie", "Przygotowuję połączenie…");
            int g = ++gen; host.StartCoroutine(InviteCo(nick, g));
        }

        IEnumerator InviteCo(string nick, int g)
        {
            NewPc();
            string sdp = null;
            yield return pc.Offer(s => sdp = s);
            // A null offer or a newer attempt ends the coroutine; the failure is shown only if
            // this attempt is still current, so a cancelled one cannot overwrite the newer state.
            if (sdp == null || g != gen)
            {
                if (g == gen) Fail("Nie udało się przygotować połączenia.");
                yield break;
            }
            if (state != "laczenie" || g != gen) yield break;      // anulowano w trakcie
            konto.Api("mecz-zapros", new Dictionary<string, object> { ["nick"] = nick, ["oferta"] = sdp }, d =>
            {
                if (state != "laczenie" || g != gen) return;   // anulowano w trakcie
                if (!Json.Bool(d, "ok")) { Fail(Json.Str(d, "blad")); return; }
                // The server's match id and wait time (60 s if absent) feed the countdown in
                // Status; setting nextPoll to now makes the next Update send the first status
                // query.
                room = (int)Json.Num(d, "id");
                deadline = Now + (float)Json.Num(d, "czas", 60);
                Set("czekam"); nextPoll = Now;
            });
        }

        /// <summary>
        /// An accepted invite carrying the answer SDP returns to laczenie and applies it; declined,
        /// expired or otherwise changed invites fail without a nieudane report; a still-pending one
        /// schedules the next query POLL_S later. gen is captured before the request so a late
        /// reply is ignored.
        /// </summary>
        void Poll()
        {
            int g = gen;
            konto.Api("mecz-stan", new Dictionary<string, object> { ["id"] = (double)room }, d =>
            {
                if (state != "czekam" || g != gen) return;
                if (!Json.Bool(d, "ok")) { Fail(Json.Str(d, "blad")); return; }
                string st = Json.Str(d, "status");
                if (st == "przyjete" && Json.Str(d, "odpowiedz") != null)
                {
                    Set("laczenie", "Łączenie z " + peer + "…");
                    host.StartCoroutine(AnswerCo(Json.Str(d, "odpowiedz"), g));
                }
                else if (st == "odrzucone") Fail(peer + " odrzuca zaproszenie.", false);
                else if (st == "wygaslo") Fail(peer + " nie odpowiada na zaproszenie.", false);
                else if (st != "zaproszenie") Fail("Zaproszenie jest już nieaktualne.", false);
                else nextPoll = Now + POLL_S;
            });
        }

        /// <summary>
        /// The connect timeout starts only after the answer is applied successfully; from then on,
        /// either channel opening or the timeout decides the outcome.
        /// </summary>
        IEnumerator AnswerCo(string sdp, int g)
        {
            bool ok = false;
            yield return pc.Accept(sdp, r => ok = r);
            if (g != gen) yield break;
            if (!ok) { Fail("Nieprawidłowa odpowiedź znajomego."); yield break; }
            connectAt = Now + CONNECT_S;
        }

        // ---------- test przez pliki ----------

        /// <summary>
        /// Test: dwie instancje gry łączą się przez wymianę oferty i odpowiedzi
        /// na dysku, bez serwera. Gospodarz tworzy ofertę i czeka na
        /// odpowiedz.sdp; gość czyta ofertę, zapisuje odpowiedz.sdp.
        /// </summary>
        public void TestConnect(string dir, bool asHost)
        {
            role = asHost ? "gospodarz" : "gosc";
            peer = asHost ? "Gość testowy" : "Gospodarz testowy";
            Show();
            Set("laczenie", "Test: łączenie przez pliki…");
            int g = ++gen; host.StartCoroutine(TestCo(dir, asHost, g));
        }

        IEnumerator TestCo(string dir, bool asHost, int g)
        {
            // The host writes oferta.sdp and reads odpowiedz.sdp, the guest the reverse; each side
            // deletes the file it consumed, so a later run does not read a leftover one.
            string fo = Path.Combine(dir, "oferta.sdp"), fa = Path.Combine(dir, "odpowiedz.sdp");
            NewPc();
            if (asHost)
            {
                string sdp = null;
                yield return pc.Offer(s => sdp = s);
                File.WriteAllText(fo, sdp ?? "");
                Debug.Log("[Siatkowka] siec test: oferta zapisana");
                while (!File.Exists(fa)) yield return new WaitForSeconds(0.3f);
                yield return new WaitForSeconds(0.2f);
                bool ok = false;
                yield return pc.Accept(File.ReadAllText(fa), r => ok = r);
                File.Delete(fa);
                Debug.Log("[Siatkowka] siec test: odpowiedź ustawiona, poprawna=" + ok);
            }
            else
            {
                while (!File.Exists(fo)) yield return new WaitForSeconds(0.3f);
                yield return new WaitForSeconds(0.2f);
                string sdp = null;
                yield return pc.Answer(File.ReadAllText(fo), s => sdp = s);
                File.Delete(fo);
                File.WriteAllText(fa, sdp ?? "");
                Debug.Log("[Siatkowka] siec test: odpowiedź zapisana");
            }
            // The connect timeout starts only if no newer attempt or teardown happened during the
            // file exchange.
            if (g == gen) connectAt = Now + CONNECT_S;
        }

        // ---------- zaproszenia ----------

        public void OnInvite(Dictionary<string, object> m)
        {
            // A null message means the server has no pending invite, so any invite on screen is
            // withdrawn.
            if (m == null) { if (invite != null) HideInvite(); return; }
            int id = (int)Json.Num(m, "id");
            // A different id arriving while another invite is shown replaces it.
            if (Busy || handled.Contains(id) || (invite != null && invite.Value.id == id)) return;
            invite = (id, Json.Str(m, "od"), Now + (float)Json.Num(m, "zostalo"));
            onOpen?.Invoke();
        }

        /// <summary>
        /// Whole seconds left, rounded up and never negative: left 30.0 at Now 27.2 gives ceil(2.8)
        /// = 3.
        /// </summary>
        public int InviteLeft { get { return invite == null ? 0 : Mathf.Max(0, Mathf.CeilToInt(invite.Value.left - Now)); } }

        void HideInvite()
        {
            invite = null;
            // The screen is closed only when no attempt is running, so withdrawing an invite does
            // not hide a connection in progress.
            if (!Busy) onClose?.Invoke();
        }

        public void Decline()
        {
            if (invite == null) return;
            int id = invite.Value.id; handled.Add(id); HideInvite();
            // Marked handled first so the invite cannot reappear; the decline is sent with no
            // reply callback.
            konto.Api("mecz-odpowiedz", new Dictionary<string, object> { ["id"] = (double)id, ["przyjmij"] = false }, null);
        }

        public void Accept()
        {
            if (invite == null || Busy) return;
            int id = invite.Value.id; string nick = invite.Value.nick; handled.Add(id);
            // Cleared directly rather than through HideInvite, so onClose does not fire just
            // before Show reopens the screen.
            invite = null;
            role = "gosc"; room = id; peer = nick;
            Show();
            Set("laczenie", "Łączenie z " + peer + "…");
            int g = ++gen;
            // Fetches the invite again to obtain the host's offer; anything other than a
            // still-pending invite with an offer fails without a nieudane report.
            konto.Api("mecz-stan", new Dictionary<string, object> { ["id"] = (double)room }, d =>
            {
                if (state != "laczenie" || g != gen) return;
                if (!Json.Bool(d, "ok") || Json.Str(d, "status") != "zaproszenie" || Json.Str(d, "oferta") == null)
                { Fail(Json.Bool(d, "ok") ? "Zaproszenie jest już nieaktualne." : Json.Str(d, "blad"), false); return; }
                host.StartCoroutine(AcceptCo(Json.Str(d, "oferta"), g));
            });
        }

        /// <summary>
        /// Builds the answer to the host's offer and posts it with przyjmij true; the connect
        /// timeout starts only once the server confirms.
        /// </summary>
        IEnumerator AcceptCo(string offerSdp, int g)
        {
            NewPc();
            string sdp = null;
            yield return pc.Answer(offerSdp, s => sdp = s);
            if (g != gen) yield break;
            if (sdp == null) { Fail("Nie udało się przygotować połączenia."); yield break; }
            if (state != "laczenie") yield break;      // anulowano w trakcie
            konto.Api("mecz-odpowiedz", new Dictionary<string, object> { ["id"] = (double)room, ["przyjmij"] = true, ["odpowiedz"] = sdp }, r =>
            {
                if (state != "laczenie" || g != gen) return;
                if (!Json.Bool(r, "ok")) { Fail(Json.Str(r, "blad"), false); return; }
                connectAt = Now + CONNECT_S;
            });
        }

        // ---------- połączenie ----------

        void NewPc()
        {
            // Each handler checks that its connection is still pc, so events from a replaced
            // connection, or one closed by Teardown setting pc to null, are dropped.
            var p = Polaczenie.Create();
            p.onOpen = () => { if (p == pc) OnChannelsOpen(); };
            // A failure while connected gets a dropped-connection message; before that, null
            // selects Fail's blocked-network message.
            p.onFailed = () => { if (p == pc) Fail(state == "polaczono" ? "Połączenie z " + peer + " zostało przerwane." : null); };
            p.onMessage = (label, bytes) =>
            {
                if (p != pc) return;
                if (label == KANAL_GRA) OnGra(bytes); else OnZdarzenia(bytes);
            };
            // A closed channel counts only once connected; before that, the connect timeout covers
            // it.
            p.onChannelClose = label => { if (p == pc && state == "polaczono") Fail(peer + " rozłącza się.", false); };
            pc = p;
        }

        void OnChannelsOpen()
        {
            // Guards against a second open event, so hello and the timers are set up once per
            // connection.
            if (state == "polaczono") return;
            connectAt = -1; rtts.Clear(); peerHello = null;
            Set("polaczono");
            // The app's hello payload, or an empty one, is tagged with its type and the protocol
            // version before sending.
            var h = hello?.Invoke() ?? new Dictionary<string, object>();
            h["t"] = "hello"; h["v"] = (double)PROTOKOL;
            SendData(h);
            nextPing = Now;
            // With pings every PING_S = 1 s starting now, up to four round trips can be measured
            // before the connection type is queried and reported.
            typeAt = Now + 3.5f;
            lastRx = Now;
        }

        // ---------- wymiana ----------
        // Ruch gry płynie bez narzutu: czyste bajty, żadnego szyfrowania –
        // DTLS szyfruje już kanał.

        const string KANAL_GRA = "gra", KANAL_ZDARZENIA = "zdarzenia";

        public void SendGra(string s) { SendGraRaw(Encoding.UTF8.GetBytes(s), s); }
        /// <summary>
        /// Text goes out through SendText and raw buffers through Send; nothing is sent when there
        /// is no connection.
        /// </summary>
        void SendGraRaw(byte[] bytes, string asText = null)
        {
            if (pc == null) return;
            if (asText != null) pc.SendText(KANAL_GRA, asText); else pc.Send(KANAL_GRA, bytes);
        }
        public void SendState(byte[] buf) { SendGraRaw(buf); }

        public void SendData(Dictionary<string, object> obj)
        {
            if (pc != null) pc.SendText(KANAL_ZDARZENIA, Json.Write(obj));
        }

        void OnGra(byte[] data)
        {
            lastRx = Now;
            // A message is parsed as JSON only if it is non-empty, starts with '{' and differs in
            // length from a state buffer. A state-sized buffer goes to onState even if its first
            // byte is '{', and so does an empty message.
            bool json = data.Length != MeczSieciowy.SIZE * 4 && data.Length > 0 && data[0] == '{';
            if (!json) { onState?.Invoke(data); return; }    // 1488 b: stan gry
            // tekstowe: ping/pong
            Dictionary<string, object> m;
            // Unparsable or non-object text is dropped.
            try { m = Json.Parse(Encoding.UTF8.GetString(data)) as Dictionary<string, object>; } catch { return; }
            if (m == null) return;
            string t = Json.Str(m, "t");
            // The sender's timestamp is echoed back, so the round trip is computed on the sender's
            // own clock.
            if (t == "ping") SendGra(Json.Write(new Dictionary<string, object> { ["t"] = "pong", ["s"] = m["s"] }));
            else if (t == "pong" && Json.Has(m, "s"))
            {
                // A ping stamped s = 12000 at 12.000 s whose pong arrives at 12.045 s adds 45 ms.
                rtts.Add(Now * 1000f - (float)Json.Num(m, "s"));
                if (rtts.Count > 5) rtts.RemoveAt(0);
            }
        }
        void OnZdarzenia(byte[] data)
        {
            lastRx = Now;
            Dictionary<string, object> m;
            try { m = Json.Parse(Encoding.UTF8.GetString(data)) as Dictionary<string, object>; } catch { return; }
            if (m == null) return;
            string t = Json.Str(m, "t");
            if (t == "hello")
            {
                if ((int)Json.Num(m, "v") != PROTOKOL)
                { Fail(peer + " ma inną wersję gry. Zaktualizujcie oboje grę i spróbujcie jeszcze raz.", false); return; }
                // Only a matching hello sets peerHello, and that is what makes Connected true.
                peerHello = m;
            }
            else if (t == "bye") Fail(peer + " kończy połączenie.", false);
            else onData?.Invoke(m);
        }

        /// <summary>
        /// Stores the selected candidate type for Status and, if still connected, reports the
        /// connection as established to the server, together with that type and the current Rtt.
        /// </summary>
        IEnumerator ConnTypeCo()
        {
            if (pc == null) yield break;
            string tt = ""; yield return pc.ConnType(s => tt = s);
            type = tt;
            if (state == "polaczono")
                konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "polaczone",
                    ["polaczenie"] = type, ["ping"] = (double)Rtt }, null);
        }

        /// <summary>
        /// Mean of the kept round trips rounded to whole ms; 0 when none has arrived yet.
        /// </summary>
        public float Rtt { get { return rtts.Count > 0 ? Mathf.Round(rtts.Average()) : 0; } }

        // ---------- pętla ----------

        public void Update()
        {
            var now = Now;
            // An expired invite is marked handled so a later push of the same id stays hidden.
            if (invite != null && InviteLeft <= 0) { handled.Add(invite.Value.id); HideInvite(); }

            // Timers set to -1 count as unscheduled; each is cleared before it acts, so it fires
            // once.
            if (state == "czekam" && nextPoll > 0 && now >= nextPoll) { nextPoll = -1; Poll(); }
            if (state == "laczenie" && connectAt > 0 && now >= connectAt) { connectAt = -1; Fail(null); }
            if (state == "polaczono")
            {
                // While connected, a ping stamped with now in ms is sent every PING_S seconds.
                if (now >= nextPing) { nextPing = now + PING_S;
                    SendGra(Json.Write(new Dictionary<string, object> { ["t"] = "ping", ["s"] = (double)(now * 1000f) })); }
                if (typeAt > 0 && now >= typeAt) { typeAt = -1; host.StartCoroutine(ConnTypeCo()); }
            }
        }

        // ---------- mecz ----------

        /// <summary>Mecz się zaczął.</summary>
        public void StartMatch() { inMatch = true; open = false; }

        /// <summary>Mecz się skończył – leży ekran wyniku, strony się dogadają co dalej.</summary>
        public void EndMatch()
        {
            inMatch = false;
            if (state != "polaczono") return;        // zerwało się w trakcie – Fail już domknął
            open = true;
            onOpen?.Invoke();   // partia idzie za partią, bez odkładania telefonu
        }

        /// <summary>
        /// Unlike Cancel, this returns to idle without invoking onClose and without clearing type.
        /// </summary>
        public void Leave()
        {
            if (state == "polaczono")
            {
                SendData(new Dictionary<string, object> { ["t"] = "bye" });
                konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "zakonczone" }, null);
            }
            inMatch = false;
            Teardown(); state = "idle"; room = 0; open = false;
        }

        /// <summary>
        /// A nonzero room that was never connected is reported as anulowane; Finish then resets to
        /// idle and invokes onClose.
        /// </summary>
        public void Cancel()
        {
            if (state == "polaczono")
            { SendData(new Dictionary<string, object> { ["t"] = "bye" });
              konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "zakonczone" }, null); }
            else if (room != 0)
                konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "anulowane" }, null);
            Teardown(); Finish();
        }

        /// <summary>
        /// Ignored when already idle or in blad, so timeout, channel close and bye arriving
        /// together produce one outcome. A live connection is always reported as zakonczone; an
        /// unconnected attempt with a room is reported as nieudane only when report is true.
        /// </summary>
        public void Fail(string msg, bool report = true)
        {
            if (state == "idle" || state == "blad") return;
            bool live = state == "polaczono";
            if (report && room != 0 && !live)
                konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "nieudane" }, null);
            if (live)
                konto.Api("mecz-koniec", new Dictionary<string, object> { ["id"] = (double)room, ["wynik"] = "zakonczone" }, null);
            Teardown();
            // During a match the session goes straight back to idle and onLost carries the
            // message; otherwise it stays in blad, showing the message until Finish, Cancel or
            // Leave.
            if (inMatch)
            {
                // właśnie grali – zgłoszenie utraty połączenia
                inMatch = false; state = "idle"; room = 0; open = false;
                onLost?.Invoke(msg ?? "Połączenie z " + peer + " zostało przerwane.");
                return;
            }
            Set("blad", msg ?? "Nie udało się połączyć z " + peer + ". Sieć jednego z Was blokuje połączenie bezpośrednie (zdarza się w sieciach komórkowych i firmowych) – spróbujcie przez Wi-Fi.");
        }

        void Teardown()
        {
            // Bumping gen invalidates every pending coroutine and API callback of the attempt;
            // callers set state themselves.
            gen++;
            connectAt = nextPoll = nextPing = typeAt = -1;
            pc?.Close(); pc = null;
            peerHello = null;
        }

        public void Finish()
        {
            state = "idle"; room = 0; type = ""; open = false;
            onClose?.Invoke();
        }

        // ---------- ekran sieci ----------

        void Show() { type = ""; open = true; onOpen?.Invoke(); }
        void Set(string s, string t = null) { state = s; text = t ?? ""; }

        public string Status
        {
            get
            {
                // Countdown to the server-given deadline: a deadline of 60.0 at Now 47.3 shows 13
                // s.
                if (state == "czekam") return "Zaproszenie wysłane. Czekam na odpowiedź… " + Mathf.Max(0, Mathf.CeilToInt(deadline - Now)) + " s";
                if (state == "polaczono") { string l; return "Połączono z " + peer + (type != "" && TYPY.TryGetValue(type, out l) ? " · " + l : ""); }
                return text;
            }
        }

        public string Quality
        {
            get
            {
                float r = Rtt;
                if (r == 0) return "mierzę opóźnienie";
                // Thresholds on the averaged round trip: 45 ms gives Doskonałe, 90 gives Dobre,
                // 120 or more gives Słabe; 0 reads as still measuring.
                return r < 60 ? "Doskonałe – gra będzie płynna" : (r < 120 ? "Dobre" : "Słabe – mogą być opóźnienia");
            }
        }

        /// <summary>
        /// Real time since startup, unaffected by Time.timeScale, so deadlines and pings keep
        /// running while game time is slowed or stopped.
        /// </summary>
        static float Now { get { return Time.realtimeSinceStartup; } }
    }
}
