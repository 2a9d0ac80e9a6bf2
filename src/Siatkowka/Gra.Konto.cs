/*
 * Draws the account, friends and ranking screens and sends their server requests. The draw methods
 * rebuild every control on each call, so form text, the open tab and loaded data are kept in the
 * class's fields between calls. The string field screen selects the active screen. OpenFriends and
 * OpenRanking send a guest to the account screen with a prompt instead. Requests go through
 * konto.Api with callbacks, and the callbacks only store the replies (friends, searchResults,
 * invites, rank, rkMsg) for later draws to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Siatkowka
{
  public partial class Gra : MonoBehaviour
  {
    /// <summary>
    /// Each Field call returns the edited text, which is stored straight back into its field
    /// (fLogin, fPass, fNick…); without that reassignment, typing would be lost on the next draw.
    /// </summary>
    private void DrawAccount(float W, float H)
    {
      FieldStyle(); // sField też na ekranach Konto/Znajomi/Ranking
      // The panel width is capped at 1.5 times the height so wide screens do not stretch the
      // layout: at 1920×1080 it is min(1804.8, 1620) = 1620.
      Rect c = Panel(W, H, Mathf.Min(W * 0.94f, H * 1.5f), H * 0.94f);
      Label(new Rect(c.x, c.y + H * 0.01f, c.width, H * 0.06f), konto.gracz != null ? "Konto" : "Konto gracza", sBig);
      Message(new Rect(c.x + c.width * 0.05f, c.y + H * 0.075f, c.width * 0.9f, H * 0.05f), konto.msg, konto.msgErr);

      // dwie kolumny: formularz i statystyki
      float px = c.x + c.width * 0.06f, fw = c.width * 0.42f;
      // Both columns start 0.14H below the panel top, under the title and message line. The stats
      // column begins at 0.06 + 0.42 + 0.04 = 0.52 of the panel width.
      float y = c.y + H * 0.14f, row = H * 0.085f, btnH = H * 0.065f;
      var g = konto.gracz;
      // A null gracz means no one is logged in, so the guest forms and device stats are shown.
      if (g == null) {
        // logowanie / rejestracja / reset – przełączane zakładkami
        string[] tabs = { "login", "register" };
        string[] names = { "Zaloguj", "Nowe konto" };
        for (int i = 0; i < 2; i++)
        {
          // Each tab is half of fw wide, and the second is shifted 4 px further. With fw = 680.4
          // the tabs start at px and px + 344.2, each 340.2 wide.
          Rect tr = new Rect(px + i * (fw / 2f + 4f), y, fw / 2f, btnH * 0.85f);
          Fill(tr, accTab == tabs[i] ? new Color(1f, 0.82f, 0.25f, 0.9f) : new Color(0.12f, 0.16f, 0.24f, 0.95f));
          // The button uses an empty style so the Fill behind it and the Label drawn after it stay
          // visible. Switching tabs also clears the account message.
          if (GUI.Button(tr, "", GUIStyle.none)) { accTab = tabs[i]; konto.Msg(null); }
          Label(tr, names[i], sSmall);
        }
        y += btnH;
        // Any accTab value other than "login" or "register" falls through to the reset form.
        if (accTab == "login")
        {
          fLogin = Field(new Rect(px, y, fw, row), "E-mail albo nick", fLogin);
          y += row * 1.05f;
          fPass = Field(new Rect(px, y, fw, row), "Hasło", fPass, password: true);
          y += row * 1.15f;
          // The identifier is trimmed but the password is passed as typed. The callback empties
          // fPass, and Login decides when it runs.
          if (GUI.Button(new Rect(px, y, fw * 0.48f, btnH), konto.busy ? "…" : "Zaloguj", sBtn)) konto.Login(fLogin.Trim(), fPass, () => fPass = "");
          if (GUI.Button(new Rect(px + fw * 0.52f, y, fw * 0.48f, btnH), "Nie pamiętasz hasła?", sSmallBtn)) { accTab = "reset"; konto.Msg(null); }
        }
        else if (accTab == "register")
        {
          fNick = Field(new Rect(px, y, fw, row), "Nick – widoczny dla innych graczy (3–20 znaków)", fNick, false, 20);
          y += row * 1.05f;
          fEmail = Field(new Rect(px, y, fw, row), "E-mail", fEmail);
          y += row * 1.05f;
          fPass2 = Field(new Rect(px, y, fw, row), "Hasło (min. 8 znaków)", fPass2, password: true);
          y += row * 1.1f;
          fConsent = GUI.Toggle(new Rect(px, y, fw * 0.08f, btnH * 0.7f), fConsent, "");
          Label(new Rect(px + fw * 0.09f, y - btnH * 0.15f, fw * 0.91f, btnH), "Akceptuję politykę prywatności i mam ukończone 16 lat (albo zgodę rodzica lub opiekuna)", sTiny);
          y += btnH * 0.9f;
          if (GUI.Button(new Rect(px, y, fw * 0.48f, btnH), konto.busy ? "…" : "Załóż konto", sBtn))
          {
            // Consent is checked here before any request, and fConsent is still passed on to
            // Register.
            if (!fConsent) konto.Msg("Zaakceptuj politykę prywatności.", true);
            else konto.Register(fNick.Trim(), fEmail.Trim(), fPass2, fConsent, () => fPass2 = "");
          }
          // Opens the Konto.PRIVACY address outside the game through Application.OpenURL.
          if (GUI.Button(new Rect(px + fw * 0.52f, y, fw * 0.48f, btnH), "Polityka prywatności", sSmallBtn)) Application.OpenURL(Konto.PRIVACY);
        }
        else
        {
          Label(new Rect(px, y, fw, row * 0.6f), "Wyślemy link do ustawienia nowego hasła na adres e-mail konta.", sTiny);
          y += row * 0.6f;
          fReset = Field(new Rect(px, y, fw, row), "E-mail konta", fReset);
          y += row * 1.15f;
          // The callback returns to the login tab; Remind decides when it is called.
          if (GUI.Button(new Rect(px, y, fw * 0.48f, btnH), "Wyślij link", sBtn)) konto.Remind(fReset.Trim(), () => accTab = "login");
          if (GUI.Button(new Rect(px + fw * 0.52f, y, fw * 0.48f, btnH), "Wróć", sSmallBtn)) accTab = "login";
        }
        // The footer is placed from the panel bottom, not from y, so it stays put whichever tab is
        // shown.
        Label(new Rect(px, c.yMax - H * 0.20f, fw, H * 0.08f), "Bez konta też zagrasz. Konto zapisuje na serwerze ustawienia i statystyki – masz je na każdym urządzeniu, także w przeglądarce.", sTiny);
        DrawStats(new Rect(px + fw + c.width * 0.04f, c.y + H * 0.14f, fw, H * 0.62f), "Statystyki na tym urządzeniu", konto.GuestStats);
      }
      else
      {
        Label(new Rect(px, y, fw, H * 0.04f), "Zalogowano jako " + Json.Str(g, "nick"), sSmall);
        Label(new Rect(px, y + H * 0.035f, fw, H * 0.035f), Json.Str(g, "email"), sTiny);
        y += H * 0.085f;
        // The confirmation notice and resend button push every later control down by their height.
        if (!Json.Bool(g, "potwierdzony"))
        {
          Label(new Rect(px, y, fw, H * 0.05f), "Potwierdź adres e-mail linkiem z wiadomości – bez tego nie zaprosisz znajomych.", sTiny);
          y += H * 0.05f;
          if (GUI.Button(new Rect(px, y, fw, btnH), "Wyślij link ponownie", sSmallBtn)) konto.Resend();
          y += btnH * 1.15f;
        }
        // The toggle's state is read from g on every draw, so it always shows what konto.gracz
        // holds. SetRanking is sent only in a frame where the click changed it and konto is not
        // busy.
        bool rank = Json.Bool(g, "ranking");
        bool newRank = GUI.Toggle(new Rect(px, y, fw * 0.08f, btnH * 0.7f), rank, "");
        Label(new Rect(px + fw * 0.09f, y - btnH * 0.15f, fw * 0.9f, btnH), "Pokazuj mnie w rankingu graczy", sSmall);
        if (newRank != rank && !konto.busy) konto.SetRanking(newRank);
        y += btnH;
        // invites comes from the last RefreshFriends reply, so the label reads for example
        // "Znajomi (2)".
        if (GUI.Button(new Rect(px, y, fw * 0.48f, btnH), "Znajomi" + (invites > 0 ? " (" + invites + ")" : ""), sBtn)) OpenFriends();
        if (GUI.Button(new Rect(px + fw * 0.52f, y, fw * 0.48f, btnH), "Ranking", sBtn)) OpenRanking();
        y += btnH * 1.2f;
        if (GUI.Button(new Rect(px, y, fw * 0.48f, btnH), "Wyloguj", sSmallBtn)) konto.Logout();
        // Only shows or hides the password confirmation below; nothing is sent until the final
        // button is pressed.
        if (GUI.Button(new Rect(px + fw * 0.52f, y, fw * 0.48f, btnH), "Usuń konto…", sSmallBtn)) deleteOpen = !deleteOpen;
        y += btnH * 1.2f;
        if (deleteOpen)
        {
          Label(new Rect(px, y, fw, H * 0.05f), "Usunięcie jest nieodwracalne: konto, statystyki i znajomi znikną.", sTiny);
          y += H * 0.05f;
          fDelete = Field(new Rect(px, y, fw, row), "Hasło – potwierdzenie", fDelete, password: true);
          y += row * 1.1f;
          // The callback clears the confirmation password and closes the section.
          if (GUI.Button(new Rect(px, y, fw, btnH), "Usuń konto na zawsze", sSmallBtn)) konto.Delete(fDelete, () => { fDelete = ""; deleteOpen = false; });
        }
        DrawStats(new Rect(px + fw + c.width * 0.04f, c.y + H * 0.14f, fw, H * 0.62f), "Statystyki", konto.staty);
      }
      // Leaving clears the account message so it is not shown again on the next visit.
      if (GUI.Button(new Rect(c.x + c.width * 0.35f, c.yMax - H * 0.09f, c.width * 0.3f, H * 0.07f), "Wróć", sBtn)) { konto.Msg(null); screen = "menu"; }
    }

    // kafelek podsumowania statystyk (gracz – z serwera, gość – z urządzenia)
    private void DrawStats(Rect r, string title, Dictionary<string, object> s)
    {
      // Sizes are taken from Screen.height instead of a passed height, so they scale the same way
      // as the callers' H-based layout.
      float H = Screen.height;
      float y = r.y;
      float row = H * 0.045f;
      Fill(r, new Color(0.06f, 0.09f, 0.15f, 0.95f));
      Label(new Rect(r.x, y + H * 0.01f, r.width, H * 0.045f), title, sMid, Js.Hex(0xFFD23F));
      y += H * 0.065f;
      // A null map is replaced by an empty one so every Json.Num lookup below has a dictionary to
      // read.
      if (s == null) s = new Dictionary<string, object>();
      double mecze = Json.Num(s, "mecze");
      // The win rate is left out when there are no matches, which avoids dividing by zero. For 7
      // wins in 9 matches: 7 / 9 × 100 = 77.8, rounded to " (78%)".
      string pct = mecze > 0 ? " (" + Mathf.RoundToInt((float)(Json.Num(s, "wygrane") / mecze * 100f)) + "%)" : "";
      (string, string)[] rows = new (string, string)[]
      {
        ("Mecze", mecze.ToString()),
        ("Wygrane", Json.Num(s, "wygrane") + pct),
        ("Sety", Json.Num(s, "sety_w") + ":" + Json.Num(s, "sety_p")),
        ("Punkty", Json.Num(s, "pkt_z") + ":" + Json.Num(s, "pkt_s")),
        ("Asy serwisowe", Json.Num(s, "asy").ToString()),
        ("Punkty blokiem", Json.Num(s, "bloki").ToString()),
        ("Punkty atakiem", Json.Num(s, "ataki").ToString()),
        ("Treningi", Json.Num(s, "treningi").ToString()),
        ("Rekord treningu", Json.Num(s, "rekord_treningu") + " pkt"),
      };
      // The name takes the left 60 % and the value the right part. The nine rows each advance y by
      // 0.045H.
      foreach (var rw in rows)
      {
        Label(new Rect(r.x + H * 0.02f, y, r.width * 0.6f, row), rw.Item1, sTiny);
        Label(new Rect(r.x + r.width * 0.6f, y, r.width * 0.38f, row), rw.Item2, sSmall);
        y += row;
      }
    }

    // ------------------------------------------------------------ znajomi ---
    private void OpenFriends()
    {
      // A guest is redirected with a prompt, and the friends state is left untouched.
      if (konto.gracz == null) { screen = "konto"; konto.Msg("Zaloguj się albo załóż konto, aby dodawać znajomych."); return; }
      // The message, previous results and query are cleared before the list is fetched again.
      screen = "znajomi";
      frMsg = null;
      searchResults = null;
      frQuery = "";
      RefreshFriends();
    }
    private void RefreshFriends()
    {
      // On success the whole reply becomes friends, and invites becomes the size of its
      // "otrzymane" array, or 0 if absent. On failure only the message changes and the old list
      // stays.
      konto.Api("znajomi", new Dictionary<string, object>(), d =>
      {
        if (!Json.Bool(d, "ok")) { FrMsg(Json.Str(d, "blad"), true); return; }
        friends = d;
        listedAt = Time.unscaledTime;
        invites = Json.Arr(d, "otrzymane")?.Count ?? 0;
      });
    }
    private void FrMsg(string t, bool err = false) { frMsg = t; frErr = err; }
    private void FrAct(string akcja, string nick)
    {
      // Every action shows the server's info or blad text, then reloads the list, so the rows
      // follow the server's state rather than a local guess.
      konto.Api(akcja, new Dictionary<string, object> { ["nick"] = nick }, d => { FrMsg(Json.Bool(d, "ok") ? Json.Str(d, "info") : Json.Str(d, "blad"), !Json.Bool(d, "ok")); RefreshFriends(); });
    }
    // relacja według wczytanej listy znajomych, bez niej – podana przez serwer
    private string Relation(string nick, string fallback)
    {
      // Until the friends list is loaded, the relation the server sent with the search result is
      // used.
      if (friends == null) return fallback;
      bool Has(string kind) { var l = Json.Arr(friends, kind); return l != null && l.Exists(o => string.Equals(Json.Str(o, "nick"), nick, StringComparison.OrdinalIgnoreCase)); }
      // Checks run in a fixed order and nicks compare without case: a nick in "znajomi" wins over
      // the invite lists, and one in no list gets "brak".
      return Has("znajomi") ? "znajomi" : Has("wyslane") ? "wyslane" : Has("otrzymane") ? "otrzymane" : "brak";
    }
    private static string Kiedy(string iso)
    {
      // The timestamp is read as UTC; text that cannot be parsed yields "dawno".
      if (!DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)) return "dawno";
      double s = (DateTime.UtcNow - dt).TotalSeconds;
      // 45 s gives round(0.75) = 1 min, and 20 s rounds to 0 but is raised to 1. A time in the
      // future makes s negative and also ends as "1 min temu".
      if (s < 3600) return Mathf.Max(1, Mathf.RoundToInt((float)s / 60)) + " min temu";
      if (s < 86400) return Mathf.RoundToInt((float)s / 3600) + " godz. temu";
      // 7000 s gives 2 godz. temu; 100000 s gives d = round(1.16) = 1, shown as "wczoraj".
      int d = Mathf.RoundToInt((float)s / 86400);
      return d == 1 ? "wczoraj" : d + " dni temu";
    }

    private void DrawFriends(float W, float H)
    {
      FieldStyle();
      Rect c = Panel(W, H, Mathf.Min(W * 0.94f, H * 1.5f), H * 0.94f);
      // The heading counts only accepted friends, not invites.
      int cnt = friends == null ? 0 : (Json.Arr(friends, "znajomi")?.Count ?? 0);
      Label(new Rect(c.x, c.y + H * 0.01f, c.width, H * 0.06f), "Znajomi" + (cnt > 0 ? " (" + cnt + ")" : ""), sBig);
      Message(new Rect(c.x + c.width * 0.05f, c.y + H * 0.075f, c.width * 0.9f, H * 0.05f), frMsg, frErr);
      float px = c.x + c.width * 0.04f, w = c.width * 0.92f;
      float y = c.y + H * 0.14f, row = H * 0.06f;
      if (konto.gracz != null && !Json.Bool(konto.gracz, "potwierdzony"))
      {
        Label(new Rect(px, y, w, H * 0.04f), "Potwierdź adres e-mail (link z wiadomości), aby zapraszać znajomych.", sTiny, Js.Hex(0xFFD23F));
        y += H * 0.04f;
      }
      // wyszukiwarka po nicku
      frQuery = GUI.TextField(new Rect(px, y, w * 0.6f, row), frQuery, 20, sField);
      if (GUI.Button(new Rect(px + w * 0.62f, y, w * 0.38f, row), "Szukaj gracza", sSmallBtn))
      {
        string q = frQuery.Trim();
        // A query shorter than 3 characters after trimming is rejected here without a request.
        if (q.Length < 3) FrMsg("Wpisz co najmniej 3 pierwsze znaki nicku.", true);
        else konto.Api("szukaj", new Dictionary<string, object> { ["q"] = q }, d =>
        {
          if (!Json.Bool(d, "ok")) { FrMsg(Json.Str(d, "blad"), true); return; }
          // New results replace the old ones; an empty list shows a message quoting the query.
          searchResults = Json.Arr(d, "wyniki");
          FrMsg(searchResults.Count > 0 ? null : "Nie ma gracza, którego nick zaczyna się od „" + q + "”.");
        });
      }
      y += row * 1.15f;
      // lista: wyniki szukania, otrzymane zaproszenia, znajomi (najpierw ci w grze), wysłane zaproszenia
      Rect list = new Rect(px, y, w, c.yMax - H * 0.11f - y);
      // Each row holds a nick, a description, its colour and the buttons to draw at its right
      // edge.
      var rows = new List<(string ktory, string opis, Color kol, (string naglowek, Action akcja)[] przyciski)>();
      foreach (var o in searchResults ?? new List<object>())
      {
        string nick = Json.Str(o, "nick");
        // For search hits the loaded friends list wins over the server's relacja, so a result
        // reflects actions taken since the search.
        string rel = Relation(nick, Json.Str(o, "relacja"));
        if (rel == "znajomi") rows.Add((nick, "już jesteście znajomymi", Js.Hex(0x6DFF8A), new (string, Action)[0]));
        else if (rel == "wyslane") rows.Add((nick, "zaproszenie wysłane", Color.white, new (string, Action)[0]));
        else if (rel == "otrzymane") rows.Add((nick, "zaprasza Cię", Color.white, new (string, Action)[] { ("Przyjmij", () => FrAct("przyjmij", nick)) }));
        else rows.Add((nick, "wynik wyszukiwania", Color.white, new (string, Action)[] { ("Zaproś do znajomych", () => FrAct("zapros", nick)) }));
      }
      // Rejecting an invite uses the same "usun-znajomego" action as removing a friend or
      // withdrawing an invite.
      foreach (var o in (friends == null ? null : Json.Arr(friends, "otrzymane")) ?? new List<object>())
      {
        string nick = Json.Str(o, "nick");
        rows.Add((nick, "zaprasza Cię · " + Kiedy(Json.Str(o, "kiedy")), Js.Hex(0xFFD23F), new (string, Action)[] { ("Przyjmij", () => FrAct("przyjmij", nick)), ("Odrzuć", () => FrAct("usun-znajomego", nick)) }));
      }
      // Sorting by online descending puts true first, so friends in the game come before the rest,
      // each group by nick.
      foreach (var o in ((friends == null ? null : Json.Arr(friends, "znajomi")) ?? new List<object>()).OrderByDescending(f => Json.Bool(f, "online")).ThenBy(f => Json.Str(f, "nick")))
      {
        string nick = Json.Str(o, "nick");
        var bilans = Json.Arr(o, "bilans");
        string opis = (Json.Bool(o, "online") ? "w grze teraz" : "ostatnio " + Kiedy(Json.Str(o, "ostatnio")))
            + (bilans != null ? " · bilans " + bilans[0] + ":" + bilans[1] : "");
        List<(string, Action)> btn = new List<(string, Action)>();
        // zaproszenie do gry wysyłamy tylko do znajomego, który właśnie jest w grze
        if (Json.Bool(o, "online")) btn.Add(("Zagraj", () => InvitePeer(nick)));
        // Removal takes two clicks: the first stores the nick and the time, and a second within 4
        // seconds sends the request. The closure checks the window again at click time, not at
        // draw time.
        var arm = removeArmed == nick && Time.unscaledTime - removeArmedAt < 4f;
        btn.Add((arm ? "Na pewno usunąć?" : "Usuń", () =>
        {
          if (removeArmed == nick && Time.unscaledTime - removeArmedAt < 4f) FrAct("usun-znajomego", nick);
          else { removeArmed = nick; removeArmedAt = Time.unscaledTime; }
        }));
        rows.Add((nick, opis, Json.Bool(o, "online") ? Js.Hex(0x6DFF8A) : new Color(0.75f, 0.8f, 0.9f), btn.ToArray()));
      }
      foreach (var o in (friends == null ? null : Json.Arr(friends, "wyslane")) ?? new List<object>())
      {
        string nick = Json.Str(o, "nick");
        rows.Add((nick, "czeka na odpowiedź · " + Kiedy(Json.Str(o, "kiedy")), new Color(0.75f, 0.8f, 0.9f), new (string, Action)[] { ("Cofnij", () => FrAct("usun-znajomego", nick)) }));
      }
      float rh = H * 0.075f;
      // Content height is the larger of the list height and rows × rh. Ten rows at H = 1080 give
      // 810; the content is 20 px narrower to leave room for the scrollbar.
      scrollFriends = GUI.BeginScrollView(list, scrollFriends, new Rect(0, 0, list.width - 20, Mathf.Max(list.height, rows.Count * rh)));
      for (int i = 0; i < rows.Count; i++)
      {
        var it = rows[i];
        Rect r = new Rect(0, i * rh, list.width - 24, rh * 0.92f);
        Fill(r, new Color(0.1f, 0.13f, 0.2f, 0.9f));
        Label(new Rect(r.x + H * 0.015f, r.y, r.width * 0.45f, r.height * 0.55f), it.ktory, sTiny);
        Label(new Rect(r.x + H * 0.015f, r.y + r.height * 0.45f, r.width * 0.5f, r.height * 0.5f), it.opis, sTiny, it.kol);
        float bx = r.xMax;
        // Buttons are laid out right to left from the row's edge with 6 px gaps. Each is at least
        // 0.16H wide or 0.014H per character: at H = 1080 "Zaproś do znajomych" gets 19 × 15.12 =
        // 287 px.
        for (int k = it.przyciski.Length - 1; k >= 0; k--)
        {
          float bw = Mathf.Max(H * 0.16f, it.przyciski[k].naglowek.Length * H * 0.014f);
          bx -= bw + 6;
          if (GUI.Button(new Rect(bx, r.y + r.height * 0.15f, bw, r.height * 0.7f), it.przyciski[k].naglowek, sSmallBtn)) it.przyciski[k].akcja();
        }
      }
      GUI.EndScrollView();
      // Drawn over the list area after the scroll view; "Wczytywanie…" shows while friends is
      // still null.
      if (rows.Count == 0) Label(list, friends == null ? "Wczytywanie…" : "Nie masz jeszcze znajomych. Wyszukaj gracza po nicku i zaproś go.", sSmall);
      if (GUI.Button(new Rect(c.x + c.width * 0.35f, c.yMax - H * 0.09f, c.width * 0.3f, H * 0.07f), "Wróć", sBtn)) screen = "menu";
    }

    private void InvitePeer(string nick)
    {
      // Clicks are ignored while the network layer is busy. Otherwise the invite starts and the
      // view switches to the "siec" screen.
      if (siec.Busy) return;
      siec.InvitePeer(nick);
      screen = "siec";
    }

    // ------------------------------------------------------------ ranking ---
    private void OpenRanking()
    {
      // Same guest guard as OpenFriends, with a ranking-specific prompt.
      if (konto.gracz == null) { screen = "konto"; konto.Msg("Zaloguj się albo załóż konto, aby zobaczyć ranking graczy."); return; }
      screen = "ranking";
      LoadRanking();
    }
    private void LoadRanking()
    {
      // Each request takes a new number from rkReq. If two loads start as 4 and 5, the reply to 4
      // arrives after rkReq is 5 and is dropped.
      int req = ++rkReq;
      konto.Api("ranking", new Dictionary<string, object> { ["lista"] = rkLista, ["wg"] = rkWg }, d =>
      {
        if (req != rkReq) return; // odpowiedź na wcześniejsze przełączenie zakładki – nie ma co jej wyświetlać
        // An error replaces only the message, so the last loaded ranking stays visible.
        if (!Json.Bool(d, "ok")) { rkMsg = Json.Str(d, "blad"); return; }
        rank = d;
        // The notice goes by priority: unconfirmed e-mail, then hidden from the ranking, then no
        // own "ja" entry; otherwise there is none.
        rkMsg = !Json.Bool(d, "potwierdzony") ? "Potwierdź adres e-mail (link z wiadomości po założeniu konta), aby pojawić się w rankingu."
              : Json.Bool(d, "ukryty") ? "Nie pokazujemy Cię w rankingu – możesz to zmienić w Koncie."
              : Json.Obj(d, "ja") == null ? "Pojawisz się w rankingu po pierwszym rozegranym meczu." : null;
      });
    }
  }
}
