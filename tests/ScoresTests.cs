/*
 * End-to-end checks of the scores, uploader, profile, alias, news and colour-profile screens,
 * driven through the Stands harness by named UI actions and read back through list rows, shown
 * text, prefs and logged requests. Each test first calls Start, which waits for the initial scores
 * request and the firmware cache, so APIManager is loaded before any step. Shared fake state such
 * as web scores, aliases, kit prefs and kit memory is changed under the Stands.Web.Kits or
 * Stands.Kit.Prefs lock and restored in finally blocks, because the environment is reused between
 * tests. Asynchronous replies are awaited by asserting the result of Stands.Until before anything
 * is read.
 */
using System.IO;
using System.Linq;
using Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScoresTests
{
    // Stands.Start, until the start's scores and firmware files are in.
    internal static void Start(params (string, int)[] prefs)
    {
        Stands.Start(prefs);
        // Both conditions must hold together: no scores request pending and a non-empty PKGCache
        // pref.
        Assert.True(Stands.Until(() => !Stands.Get<APIManager>("APIManager").isScoresRequest && PlayerPrefs.GetString("PKGCache") != ""));
    }

    /// <summary>
    /// Column i of every row of the named list, in row order.
    /// </summary>
    static string[] Col(string list, int i) => Stands.Rows(list).Select(r => r[i]).ToArray();

    [Fact] // 19: best scores of the games (apps only), sorted by title, score and player
    public void ShowsOnlineHighScores()
    {
        Start();
        Assert.True(Stands.Until(() => Stands.Rows("GamesList").Length > 0));
        // A 99,000 score for game 3 is added so a refresh must replace that game's best.
        var best = new Score { Game = 3, Value = 99000, Nick = "BOB", Date = "2024-06-01" };
        lock (Stands.Web.Kits) Stands.Web.Scores.Add(best);
        try
        {
            Stands.Do("ScoresInterface.RefreshScores");
            // The last row's second column shows the new best with thousands separators once the
            // refresh reply is in.
            Assert.True(Stands.Until(() => Stands.Rows("GamesList")[^1][1] == "99,000"));
        }
        finally { lock (Stands.Web.Kits) Stands.Web.Scores.Remove(best); }
        Assert.Equal(new[] { "Amidar", "Galaxian", "Pac-Man", "Pac-Man Plus", "Scramble" }, Col("GamesList", 0));
        // The first row's remaining columns are the score and the player shown as initials with
        // the nickname in brackets.
        Assert.Equal(new[] { "45,230", "AAA (ACE)" }, Stands.Rows("GamesList")[0][1..]);
        // Each toggle re-sorts the same rows, first by score and then by player, giving the two
        // orders asserted.
        Stands.Do("ScoresInterface.ToggleScore");
        Assert.Equal(new[] { "Pac-Man", "Scramble", "Pac-Man Plus", "Galaxian", "Amidar" }, Col("GamesList", 0));
        Stands.Do("ScoresInterface.ToggleNickname");
        Assert.Equal(new[] { "Amidar", "Pac-Man", "Galaxian", "Scramble", "Pac-Man Plus" }, Col("GamesList", 0));
    }

    [Fact] // 20: one game's ranked scores, the player's own highlighted; a title may hold an apostrophe
    public void ShowsOneGamesScores()
    {
        Start();
        PlayerPrefs.SetString("Nickname", "ACE");
        ((System.Xml.XmlElement)Stands.Get<APIManager>("APIManager").hssTable.GetGameByID(19)).SetAttribute("title", "Pac-Man's");
        Stands.Do("ScoresInterface.RefreshScores");
        Assert.True(Stands.Until(() => Col("GamesList", 0).Contains("Pac-Man's")));
        // The same game is selected twice; after that the view must list its two scores and
        // GameView must be open.
        Stands.Do("ScoresInterface.SelectGame Pac-Man's");
        Stands.Do("ScoresInterface.SelectGame Pac-Man's");
        Assert.True(Stands.Until(() => Stands.Rows("GameList").Length == 2));
        Assert.Equal(new[] { "1", "AAA (ACE)", "234,000", "2024-04-10" }, Stands.Rows("GameList")[0]);
        Assert.Equal(new[] { "2", "BOB", "150,500", "2024-04-12" }, Stands.Rows("GameList")[1]);
        // Rows have four text columns, so index 0 is the player's own rank cell and index 5 is the
        // second row's name cell, which stays white.
        TMP_Text[] own = Scene.Get("GameList/ItemsButtons").GetComponentsInChildren<TMP_Text>();
        Assert.Equal(Color.yellow, own[0].color);
        Assert.Equal(Color.white, own[5].color);
        Assert.True(Stands.Open("GameView"));
    }

    [Fact] // 21: the kit's score memory downloaded by XMODEM, parsed and shown in the uploader
    public void DownloadsScoresFromTheKit()
    {
        Start();
        Stands.ConnectWiFi();
        byte[] hss = Stands.Kit.Hss;
        // The first byte of page 0 is 2, marking game 1 by the id-plus-one rule, and BCD 01 23 45
        // comes back as 123450; page 5 starts with 20, marking game 19.
        new byte[] { 2, 0x01, 0x23, 0x45 }.CopyTo(hss, 0);
        new byte[] { 20, 0x00, 0x00, 0x25 }.CopyTo(hss, 256 * 5);
        try
        {
            Stands.Do("ScoresInterface.DownloadHSS");
            // The download waits with a longer limit than the other waits.
            Assert.True(Stands.Until(() => Scene.Get("UploaderInterface").activeSelf, 60));
        }
        finally { System.Array.Clear(hss); }
        Assert.Contains("get-hss", Stands.Sent());
        // Once the download finishes, the uploader is active and the scores screen is closed.
        Assert.False(Scene.Get("ScoresInterface").activeSelf);
        var games = Stands.Get<APIManager>("APIManager").XmlScores.SelectNodes("//games/game").Cast<System.Xml.XmlElement>();
        Assert.Equal(new[] { "1 Amidar 123450", "19 Pac-Man 250000" }, games.Select(g => g.GetAttribute("id") + " " + g.GetAttribute("title") + " " + g.InnerText));
    }

    [Fact] // 22: new scores listed, one excluded, initials checked, nickname refused then set, the rest submitted
    public void UploadsScores()
    {
        Start();
        // The kit is given an identity the fake server knows; the finally block restores the usual
        // value.
        lock (Stands.Kit.Prefs) Stands.Kit.Prefs["cex"] = "BADC0DE1";
        try
        {
            Stands.ConnectWiFi();
            var xml = new System.Xml.XmlDocument();
            // Three new scores with upload and initials empty; two titles hold apostrophes to
            // check selection by name.
            xml.LoadXml("<games><game id='1' title=\"Amidar's\" upload='0' initials=''>50000</game><game id='2' title=\"Galaxian's\" upload='0' initials=''>60000</game>"
                + "<game id='3' title='Scramble' upload='0' initials=''>8000</game></games>");
            Stands.Get<APIManager>("APIManager").XmlScores = xml;
            // The scores screen is hidden and the uploader shown directly, and the WiFi panel is
            // closed so the score list can load.
            Stands.Do("ScoresInterface/GameObject.SetActive false");
            Stands.Do("UploaderInterface/GameObject.SetActive true");
            Stands.Do("UploaderInterface.CloseDialog WiFiUploadPanel");
            Assert.True(Stands.Until(() => Stands.Rows("ScoreButtons").Length == 3));
            // Toggling the second game excludes it, which is saved as the Excludes pref "2-60000",
            // that is id and score.
            Stands.Do("ScoresPanel.SelectGame Galaxian's");
            Stands.Do("ScoresPanel.ToggleGame");
            Stands.Do("ScoresPanel.SelectGame Amidar's");
            Stands.Do("ScoresPanel.SetIntials Initials");
            // "A1" holds a digit and is refused; "ZZ" is then accepted as game 1's initials.
            Stands.Do("type InitialsInput A1");
            Stands.Do("ScoresPanel.SubmitInitials InitialsInput");
            Assert.Equal("Only 1-3 alpha chars allowed", Stands.Get<TMP_Text>("InitialsError").text);
            Stands.Do("type InitialsInput ZZ");
            Stands.Do("ScoresPanel.SubmitInitials InitialsInput");
            Stands.Do("UploaderInterface.UploadDialog");
            TMP_Text error = Scene.Get("UploaderInterface/NickErrorText").GetComponent<TMP_Text>();
            Assert.True(Stands.Until(() => Stands.Open("UploaderInterface/NickPanel")));
            // An invalid nickname and a taken one each keep the nick panel open with their own
            // error text.
            foreach (var (nick, text) in new[] { ("x!", "Only 3-15 alphanumeric chars allowed"), ("BOB", "Nickname is taken, please try again") })
            {
                Stands.Do("type UploadNickInput " + nick);
                Stands.Do("UploaderInterface.SubmitNick UploadNickInput");
                Assert.True(Stands.Until(() => error.text == text && Stands.Open("UploaderInterface/NickPanel")));
            }
            Stands.Do("type UploadNickInput NEWBIE");
            Stands.Do("UploaderInterface.SubmitNick UploadNickInput");
            Assert.True(Stands.Until(() => Stands.Open("ConfirmPanel")));
            Assert.Equal("100%", Stands.Get<TMP_Text>("ProgressBar/Percent").text);
            Assert.Equal("NEWBIE", Stands.Get<ConfigManager>("ConfigManager").nickname);
            // Game 2 stays excluded, and only games 1 and 3 reach the server, game 3 with empty
            // initials.
            Assert.Equal("2-60000", PlayerPrefs.GetString("Excludes"));
            lock (Stands.Web.Kits)
                Assert.Equal(new[] { "1 50000 ZZ", "3 8000 " }, Stands.Web.Scores.Where(x => x.Nick == "NEWBIE").Select(x => x.Game + " " + x.Value + " " + x.Initials));
        }
        finally
        {
            lock (Stands.Kit.Prefs) Stands.Kit.Prefs["cex"] = "C0FFEE12";
            // The kit's nickname on the server is cleared and the uploaded scores removed, so the
            // upload can run again.
            lock (Stands.Web.Kits) { Stands.Web.Kits.Find(k => k.Cex == "BADC0DE1").Nickname = ""; Stands.Web.Scores.RemoveAll(x => x.Nick == "NEWBIE"); }
        }
    }

    [Fact] // 22: an unknown kit closes the uploader with the error and is checked again at the next open; a known
           // kit with no nickname yet goes back to the scores view on cancel
    public void UploaderChecksTheKit()
    {
        // Restarts the app, sets the kit identity, connects, and loads the uploader's scores from
        // the table.
        void Connect(string cex)
        {
            Start();
            lock (Stands.Kit.Prefs) Stands.Kit.Prefs["cex"] = cex;
            Stands.ConnectWiFi();
            APIManager api = Stands.Get<APIManager>("APIManager");
            api.XmlScores = api.hssTable.GetScoresXml(true);
        }
        void Open()
        {
            Stands.Do("ScoresInterface/GameObject.SetActive false");
            Stands.Do("UploaderInterface/GameObject.SetActive true");
            Stands.Do("UploaderInterface.CloseDialog WiFiUploadPanel");
        }
        try
        {
            Connect("DEADBEEF");
            // The unknown kit is checked twice, and each opening of the uploader must send a new
            // nick lookup for it.
            for (int i = 0; i < 2; i++)
            {
                int mark = Stands.Requests().Length;
                Open();
                Assert.True(Stands.Until(() => Stands.Open("UploadErrorPanel")));
                Assert.Contains("/wp-json/cm/v1/nick/DEADBEEF", Stands.Requests(mark));
                Stands.Do("ScoresInterface.CloseDialog UploadErrorPanel");
            }
            Connect("BADC0DE1");
            Open();
            Assert.True(Stands.Until(() => Stands.Rows("ScoreButtons").Length > 0));
            // Cancelling with a known kit shows no error and returns to the scores screen.
            Stands.Do("UploaderInterface.CancelUpload");
            Assert.False(Stands.Open("UploadErrorPanel"));
            Assert.True(Scene.Get("ScoresInterface").activeSelf);
        }
        finally
        {
            lock (Stands.Kit.Prefs) Stands.Kit.Prefs["cex"] = "C0FFEE12";
        }
    }

    [Fact] // 29: the sample table shown in the uploader, less the player's online bests; the uploader's WiFi reset drops the link
    public void ShowsSampleScores()
    {
        Start();
        Stands.ConnectWiFi();
        Stands.Do("BKManager.testScores");
        // The WiFi reset is awaited through the disconnect sound, then the menu shows CONNECT and
        // the download button is disabled.
        Assert.True(Stands.Until(() => Stands.Get<AudioSource>("AudioDisconnected").isPlaying, 5));
        Assert.Equal("CONNECT", Stands.Shown("MenuConnectButton"));
        Assert.False(Stands.Get<Button>("HSSButton").interactable);
        Stands.Do("UploaderInterface.CloseDialog WiFiUploadPanel");
        Assert.True(Stands.Until(() => Stands.Rows("ScoreButtons").Length > 0));
        // Only entries not beaten by the player's online bests remain, in the order listed.
        Assert.Equal(new[] { "Nibbler (v9)", "Amidar", "Fantasy US", "Hangly-Man", "Eyes", "MR TNT", "Pac-Man Plus" }, Col("ScoreButtons", 0));
        Assert.Equal("130,450", Stands.Rows("ScoreButtons")[0][1]);
    }

    [Fact] // 23: the player's best per game (filter all but AAA), gold/silver/bronze, rank, medals awarded once
    public void ShowsPlayerProfile()
    {
        // Filter verb 1 with the AAA initials set below restricts the best scores to those
        // initials.
        Start(("FilterVerb", 1));
        // A game with no positive score has no best, and counts for no medal.
        var none = new Score { Game = 21, Value = 0, Nick = "ACE", Date = "2024-06-02" };
        System.Xml.XmlDocumentFragment game = Stands.Get<APIManager>("APIManager").hssTable.manifest.CreateDocumentFragment();
        // Empty gold and silver thresholds, with only a zero score, give this game no best and no
        // star.
        game.InnerXml = "<game id='21' title='Frogs' active='1' app='1'><scores gold='' silver=''/></game>";
        game.OwnerDocument.DocumentElement.AppendChild(game);
        ((System.Xml.XmlElement)Stands.Get<APIManager>("APIManager").hssTable.GetGameByID(7)).SetAttribute("title", "Hangly-Man's");
        lock (Stands.Web.Kits) Stands.Web.Scores.Add(none);
        try
        {
            PlayerPrefs.SetString("ProfileName", "ACE");
            PlayerPrefs.SetString("Initials", "AAA");
            Stands.Do("ProfileInterface.OnEnable");
            var confirm = Scene.Get("ProfileInterface/ConfirmPanel");
            Assert.True(Stands.Until(() => Stands.Open("ProfileInterface/ConfirmPanel")));
            // The first dialog announces the medal; closing it brings a second one about rank, and
            // closing that leaves none open.
            Assert.Equal("Congratulations!\nYou have earned a new Medal.", confirm.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(new[] { "Amidar", "Galaxian", "Scramble", "Hangly-Man's", "Pac-Man", "Pac-Man Plus" }, Col("PlayerGamesList", 0));
            Assert.Equal(new[] { "JJJ", "30,110" }, Stands.Rows("PlayerGamesList")[0][1..]);
            // One gold, one silver and one bronze give the Pro rank and level 3.
            Assert.Equal("1 1 1 Pro 3", string.Join(" ", new[] { "GoldText", "SilverText", "BronzeText", "ProfileCard/Rank", "LevelText" }.Select(n => Stands.Get<TMP_Text>(n).text)));
            Stands.Do("ProfileInterface.CloseDialog ConfirmPanel");
            Assert.True(Stands.Until(() => confirm.GetComponentInChildren<TMP_Text>().text.Contains("Rank") && Stands.Open("ProfileInterface/ConfirmPanel")));
            Stands.Do("ProfileInterface.CloseDialog ConfirmPanel");
            Assert.False(Stands.Open("ProfileInterface/ConfirmPanel"));
            // Only First Star is recorded as awarded; All Rounder stays at zero.
            Assert.True(PlayerPrefs.GetInt("Medal:First Star") == 1 && PlayerPrefs.GetInt("Medal:All Rounder") == 0);
            Stands.Do("ProfileInterface.ToggleScore");
            Assert.Equal(new[] { "Scramble", "Amidar", "Galaxian" }, Col("PlayerGamesList", 0)[..3]);
            Stands.Do("ProfileInterface.SelectGame Scramble");
            // StarInfo shows the selected game's two score thresholds, one per line.
            Assert.Equal("30,000\n15,000", Stands.Shown("StarInfo"));
            Stands.Do("ProfileInterface.SelectGame Hangly-Man's");
            Assert.Equal("100,000\n50,000", Stands.Shown("StarInfo"));
            Stands.Do("ProfileInterface.MedalInfo First Star");
            Assert.Equal("Earn a star on any game.", confirm.GetComponentInChildren<TMP_Text>().text);
            Stands.Do("ProfileInterface.CloseDialog ConfirmPanel");
            // The sound is stopped so the check below shows whether reopening the profile plays it
            // again.
            Stands.Get<AudioSource>("AudioYeah").Stop();
            GameObject medal = Scene.Get("MedalsList/ItemsButtons").transform.GetChild(0).gameObject;
            Stands.Do("ProfileInterface.OnEnable");
            // Re-enabling the profile rebuilds the medal list, so the old item is destroyed and
            // its reference compares equal to null.
            Assert.True(Stands.Until(() => medal == null));
            Engine.Frame();
            Engine.Frame();
            // After two frames no medal sound plays, so medals already awarded are not announced
            // again.
            Assert.False(Stands.Get<AudioSource>("AudioYeah").isPlaying);
        }
        finally { lock (Stands.Web.Kits) Stands.Web.Scores.Remove(none); }
    }

    [Fact] // 24: kit added by PIN, alias checked and created, kit dragged onto it, saved online, alias and filter chosen
    public void ManagesAliasesAndKits()
    {
        Start();
        // Bitkits holds the player's kits as a comma-separated list.
        PlayerPrefs.SetString("Bitkits", "ACE");
        PlayerPrefs.SetString("ProfileName", "ACE");
        Alias[] aliases;
        lock (Stands.Web.Kits) aliases = Stands.Web.Aliases.ToArray();
        try
        {
            var filter = Scene.Get("FilterPanel").GetComponent<CanvasGroup>();
            Stands.Do("ProfileInterface.OpenDialog SettingsPanel");
            Assert.True(Stands.Until(() => filter.interactable));
            Stands.Do("ProfileInterface.OpenDialog PinPanel");
            Stands.Do("type PinInput 5678");
            Stands.Do("SettingsPanel/AliasPanel.SubmitPin PinInput");
            // A four-digit PIN is refused; the five-digit one adds the second kit to Bitkits.
            Assert.Equal("Pin Number must be 5 digits", Stands.Get<TMP_Text>("PinError").text);
            Stands.Do("type PinInput 56789");
            Stands.Do("SettingsPanel/AliasPanel.SubmitPin PinInput");
            Assert.True(Stands.Until(() => PlayerPrefs.GetString("Bitkits") == "ACE,BOB" && filter.interactable));
            Stands.Do("ProfileInterface.OpenDialog AliasesPanel");
            Assert.True(Stands.Until(() => Col("AliasList", 0).Length == 2));
            Stands.Do("AliasesPanel/AliasPanel.AddAlias ACE");
            Stands.Do("type AliasNickInput ARCADE");
            Stands.Do("AliasesPanel/AliasPanel.SubmitAlias AliasNickInput");
            // A name that already exists as an alias is refused with this error.
            Assert.Equal("Duplicate Alias name, please try again", Stands.Get<TMP_Text>("ProfileInterface/NickErrorText").text);
            Stands.Do("type AliasNickInput TEAM");
            Stands.Do("AliasesPanel/AliasPanel.SubmitAlias AliasNickInput");
            Assert.True(Stands.Until(() => Col("AliasList", 0).Length == 4));
            Assert.Equal(new[] { "ARCADE", "BOB", "TEAM", "ACE" }, Col("AliasList", 0));
            // Dragging the kit onto TEAM moves it under that alias and removes the ARCADE entry
            // from the list.
            Stands.Do("drag AliasList/BOB AliasList/TEAM");
            Assert.Equal(new[] { "TEAM", "ACE", "BOB" }, Col("AliasList", 0));
            Stands.Do("AliasesPanel/AliasPanel.SaveAliases");
            Assert.True(Stands.Until(() => filter.interactable && !Stands.Open("AliasesPanel")));
            // Saving leaves both kits under TEAM on the server and sends a delete for the old
            // ARCADE link.
            lock (Stands.Web.Kits) Assert.Equal(new[] { "TEAM:BOB", "TEAM:ACE" }, Stands.Web.Aliases.Select(a => a.Name + ":" + a.Nick));
            Assert.Contains("/wp-json/cm/v2/delete/alias/ARCADE:BOB", Stands.Requests());
            Stands.Do("SettingsPanel/AliasPanel.SetVerb 2");
            Stands.Do("SettingsPanel/AliasPanel.SetInitials 3");
            Stands.Do("SettingsPanel/AliasPanel.ClickAlias TEAM");
            Stands.Do("SettingsPanel/AliasPanel.SaveDialog");
            // The chosen alias, verb and initials build the scores path, as in the path checks of
            // RulesTests.
            Assert.True(Stands.Until(() => Stands.Requests().Contains("/wp-json/cm/v2/scores/TEAM:2ZED")));
            Assert.Equal("TEAM", Stands.Get<TMP_Text>("ProfileCard/Nickname").text);
        }
        finally
        {
            lock (Stands.Web.Kits) { Stands.Web.Aliases.Clear(); Stands.Web.Aliases.AddRange(aliases); }
        }
    }

    [Fact] // 25: news posts listed with their dates and heights
    public void ShowsNews()
    {
        Start();
        Stands.Do("NewsInterface.OnEnable");
        // Posts are listed newest first, with their dates in the first column.
        Assert.Equal(new[] { "2024-06-01", "2024-05-12", "2024-04-20" }, Col("NewsList", 0));
        Assert.StartsWith("Aliases are here", Stands.Rows("NewsList")[2][1]);
        Transform items = Scene.Get("NewsList/ItemsButtons").transform;
        // Row heights follow each post: the first is 240, the third 360, and the second is not
        // 240.
        Assert.Equal(new[] { 240f, 360f }, new[] { 0, 2 }.Select(i => items.GetChild(i).GetComponent<RectTransform>().sizeDelta.y));
        Assert.NotEqual(240f, items.GetChild(1).GetComponent<RectTransform>().sizeDelta.y);
    }

    [Fact] // 28: a colour profile created, listed, loaded, saved again and deleted
    public void ManagesProfileFiles()
    {
        Start();
        Image[] colors = Scene.Get("ColorsInterface").GetComponentsInChildren<Image>();
        colors[0].color = new Color(1, 0, 0, 1);
        Stands.Do("ProfilePanel.CreateProfile");
        Stands.Do("type ProfileNameInput Red");
        Stands.Do("ProfilePanel.Submit ProfileName");
        string file = Path.Combine(Stands.Data, "Red");
        // Each colour is written as one line of red, green, blue and alpha, so the first image's
        // red reads "1 0 0 1".
        Assert.Equal("1 0 0 1", File.ReadLines(file).First());
        colors[0].color = new Color(0, 0, 1, 1);
        Stands.Do("ProfilePanel.OpenDialog");
        string[] listed = Stands.Rows("ProfileButtons").Select(r => r[0]).ToArray();
        Assert.Contains("Red", listed);
        // The prefs file in the same data folder is not listed as a profile.
        Assert.DoesNotContain("prefs", listed);
        Stands.Do("ProfilePanel.SelectProfile Red");
        Stands.Do("ProfilePanel.LoadProfile");
        Assert.Equal(new Color(1, 0, 0, 1), colors[0].color);
        colors[1].color = new Color(0, 1, 0, 1);
        Stands.Do("ProfilePanel.ModifyProfile UPDATE");
        Stands.Do("ProfilePanel.Confirm");
        // UPDATE with Confirm writes the current colours, so line two now holds the green set on
        // the second image.
        Assert.Equal("0 1 0 1", File.ReadLines(file).ElementAt(1));
        Stands.Do("ProfilePanel.ModifyProfile DELETE");
        Stands.Do("ProfilePanel.Cancel");
        // Cancelling a DELETE leaves the file in place; only Confirm removes it.
        Assert.True(File.Exists(file));
        Stands.Do("ProfilePanel.ModifyProfile DELETE");
        Assert.Equal("DELETE this profile? This action can not be undone.", Stands.Get<TMP_Text>("ConfirmText").text);
        Stands.Do("ProfilePanel.Confirm");
        Assert.False(File.Exists(file));
    }
}
