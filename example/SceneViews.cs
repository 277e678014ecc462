// The scene's views: scores, uploader, profile with its alias panels, games, news and profile files.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Leguar.SegmentDisplay;

public static partial class Scene
{
    /// <summary>
    /// Builds each view under the root in a fixed order; that order decides which object Scene.Get
    /// returns when names repeat, such as NickPanel, ErrorText, ConfirmPanel and Panel.
    /// </summary>
    static void BuildViews(GameObject root)
    {
        // Templates for the views' rows; none is a clone, so Program's Label returns a template's
        // text object itself.
        GameObject prefabs = Make("ViewPrefabs", root);

        // Online scores
        GameObject s = Make("ScoresInterface", root, typeof(ScoresInterface));
        ScoresInterface si = s.GetComponent<ScoresInterface>();
        si.gamesView = Group("GamesView", s);
        GameObject header = Make("ViewPanel", si.gamesView);
        // Three header arrows SortArrow1, SortArrow2 and SortArrow3, made with alpha 0 so they
        // start invisible.
        for (int i = 1; i <= 3; i++) Make("SortArrow" + i, header, typeof(CanvasGroup), typeof(Image)).GetComponent<CanvasGroup>().alpha = 0;
        // The games list hangs under ScoresInterface itself, not under GamesView.
        si.gamesList = List("GamesList", s);
        GameObject sButtons = Group("ScoresButtons", s);
        si.profileButton = Btn("ProfileButton", sButtons);
        si.uploadButton = Btn("UploadButton", sButtons);
        si.refreshButton = Btn("RefreshButton", sButtons);
        si.infoText = Txt("ScoresInfo", s);
        si.gameView = Dialog("GameView", s);
        si.gameList = List("GameList", si.gameView);
        si.wifiPanel = Dlg("ScoresWiFiPanel", s);
        // HSSPanel holds its bar ProgressBar_HSS; no field here keeps it, and WireCore finds it by
        // name for BiosManager.
        Bar("ProgressBar_HSS", Dlg("HSSPanel", s, "Downloading high scores"));
        // The upload error dialog sits under the root, outside the uploader, and is handed to it
        // below as errorPanel.
        GameObject uploadError = Dlg("UploadErrorPanel", root);
        si.arrowUp = new Sprite();
        si.arrowDown = new Sprite();
        si.elements = new[] { si.gamesView, si.gamesList, sButtons };
        // Row adds the texts first, so Title, Score and Nickname are the row's first three
        // children and the inactive ButtonOpen comes fourth.
        Make("ButtonOpen", Row("GamesPrefab", prefabs, "Title", "Score", "Nickname"), typeof(Image), typeof(Button)).SetActive(false);
        Row("GamePrefab", prefabs, "Rank", "Nickname", "Score", "Date");

        // Score upload (shown by the HSS download or the sample scores)
        GameObject u = Make("UploaderInterface", root, typeof(UploaderInterface));
        // Deactivated at once, so every child built below is inactive in the hierarchy and the
        // uploader stays off when the root is activated.
        u.SetActive(false);
        UploaderInterface ui = u.GetComponent<UploaderInterface>();
        ui.scoresPanel = Make("ScoresPanel", u, typeof(CanvasGroup), typeof(ScoresPanel));
        Make("ScoreButtons", ui.scoresPanel);
        GameObject uButtons = Group("Buttons", u);
        Btn("CancelButton", uButtons, "CANCEL");
        Btn("SubmitButton", uButtons, "SUBMIT");
        // ErrorText starts hidden; the profile view has a second ErrorText, and
        // Scene.Get("ErrorText") returns this one because the uploader is built first.
        Txt("ErrorText", u, "No new high scores to upload.").SetActive(false);
        Txt("InfoText", u, "Select the scores to upload.");
        ui.uploadPanel = Dlg("UploadPanel", u, "Uploading high scores");
        Bar("ProgressBar", ui.uploadPanel);
        ui.confirmPanel = Dlg("ConfirmPanel", u, "High scores uploaded.");
        // Both the uploader and the profile get a NickPanel; a plain Get("NickPanel") returns this
        // one, since UploaderInterface precedes ProfileInterface under the root.
        ui.nickPanel = NickPanel(u, "UploadNickInput");
        ui.wifiPanel = Dlg("WiFiUploadPanel", u);
        ui.errorPanel = uploadError;
        ui.scoresView = s;
        ui.elements = new[] { ui.scoresPanel, uButtons };
        ScoresPanel spc = ui.scoresPanel.GetComponent<ScoresPanel>();
        // The panel points back at its uploader's object.
        spc.uploaderInterface = u;
        spc.initialsPanel = Dlg("InitialsPanel", u, "Enter initials");
        Input("InitialsInput", spc.initialsPanel);
        Txt("InitialsError", spc.initialsPanel);
        // ScorePrefab children in order: Title, Score, the hidden ButtonClose, then the hidden
        // italic Initials text.
        GameObject score = Row("ScorePrefab", prefabs, "Title", "Score");
        Make("ButtonClose", score, typeof(Image), typeof(Button)).SetActive(false);
        GameObject initials = Txt("Initials", score, "Initials");
        initials.GetComponent<TMP_Text>().fontStyle = FontStyles.Italic;
        initials.SetActive(false);

        // Profile files (before the profile, so GameObject.Find("ConfirmPanel") meets this dialog first)
        GameObject pp = Dialog("ProfilePanel", root, typeof(ProfilePanel));
        ProfilePanel ppc = pp.GetComponent<ProfilePanel>();
        ppc.colorsInterface = Make("ColorsInterface", pp);
        // Three images Color1, Color2 and Color3.
        for (int i = 1; i <= 3; i++) Make("Color" + i, ppc.colorsInterface, typeof(Image));
        ppc.layout = Group("ProfileLayout", pp);
        List("ProfileList", pp, "ProfileButtons");
        ppc.loadButton = Btn("LoadButton", pp, "LOAD");
        ppc.updateButton = Btn("UpdateButton", pp, "UPDATE");
        ppc.deleteButton = Btn("DeleteButton", pp, "DELETE");
        GameObject input = Dialog("InputPanel", pp);
        // Txt is evaluated as an argument first, so ProfileName precedes ProfileNameInput under
        // InputPanel, and each edit of the field is copied into that label.
        Input("ProfileNameInput", input, Txt("ProfileName", input));
        Txt("ConfirmText", Dialog("ConfirmPanel", pp));
        // A row with no text children; its own TextMeshProUGUI sits beside the CanvasGroup and
        // Button.
        Row("ProfilePrefab", prefabs).AddComponent<TextMeshProUGUI>();

        // Player profile
        GameObject p = Make("ProfileInterface", root, typeof(ProfileInterface));
        ProfileInterface pi = p.GetComponent<ProfileInterface>();
        pi.profileCard = Group("ProfileCard", p);
        Txt("Nickname", pi.profileCard);
        Txt("Rank", pi.profileCard);
        // LevelBar is a Slider holding a Level image with LevelText, a hidden GoldStar, and an Exp
        // text.
        GameObject slider = Make("LevelBar", pi.profileCard, typeof(Slider));
        Txt("LevelText", Make("Level", slider, typeof(Image)));
        Make("GoldStar", slider, typeof(Image)).SetActive(false);
        Txt("Exp", slider);
        pi.goldText = Txt("GoldText", pi.profileCard);
        pi.silverText = Txt("SilverText", pi.profileCard);
        pi.bronzeText = Txt("BronzeText", pi.profileCard);
        pi.gamesView = Group("ProfileGamesView", p);
        // Here the arrows are children of the games view itself, unlike ScoresInterface where they
        // sit in a ViewPanel header.
        for (int i = 1; i <= 3; i++) Make("SortArrow" + i, pi.gamesView, typeof(CanvasGroup), typeof(Image)).GetComponent<CanvasGroup>().alpha = 0;
        pi.gamesList = List("PlayerGamesList", p);
        pi.medalsList = List("MedalsList", p);
        Txt("ErrorText", p, "Choose a profile in Settings.").SetActive(false);
        GameObject star = Group("StarInfo", p);
        // StarInfo starts fully transparent.
        star.GetComponent<CanvasGroup>().alpha = 0;
        Txt("GoldScore", star);
        Txt("SilverScore", star);
        // A second ConfirmPanel; Scene.Get reaches it as "ProfileInterface/ConfirmPanel".
        Dlg("ConfirmPanel", p);
        pi.wifiPanel = Dlg("ProfileWiFiPanel", p);
        // Effect turns off playOnAwake, so these three particle systems do not start when the view
        // wakes.
        pi.fireworks = Effect("Fireworks", p);
        pi.explosion = Effect("Explosion", p);
        pi.impact = Effect("Impact", p);
        pi.arrowUp = new Sprite();
        pi.arrowDown = new Sprite();
        pi.goldStar = new Sprite();
        pi.silverStar = new Sprite();
        pi.goldLevel = new Sprite();
        pi.blueLevel = new Sprite();
        pi.goldMedal = new Sprite();
        pi.elements = new[] { pi.profileCard, pi.gamesView, pi.gamesList, pi.medalsList };
        // One NickPanel and one PinPanel serve both alias panels below.
        GameObject nick = NickPanel(p, "AliasNickInput");
        GameObject pin = Dlg("PinPanel", p, "Enter the BitKit's PIN");
        Input("PinInput", pin);
        Txt("PinError", pin);
        Dlg("InfoPanel", p, "Profile info");
        // Settings: aliases and kits in one list, score filter
        GameObject settings = Dialog("SettingsPanel", p, typeof(AliasPanel));
        GameObject filter = Group("FilterPanel", settings);
        TMP_Dropdown verb = Add<TMP_Dropdown>("VerbDropdown", filter);
        // Verb indexes: 0 "IS", 1 "IS NOT", 2 "NONE OR"; the initials dropdown gets no options
        // here.
        verb.AddOptions(new List<string> { "IS", "IS NOT", "NONE OR" });
        TMP_Dropdown letters = Add<TMP_Dropdown>("InitialsDropdown", filter);
        // The settings panel has no kit list, so its bitkitList is null, while both panels receive
        // the same filter group as toggle.
        Alias(settings, nick, pin, null, Make("SettingsAliasList", settings), filter);
        // Both dropdowns report to the settings panel's AliasPanel only.
        Wire(verb.onValueChanged, settings.GetComponent<AliasPanel>(), "SetVerb");
        Wire(letters.onValueChanged, settings.GetComponent<AliasPanel>(), "SetInitials");
        // Aliases: kits dragged onto aliases
        GameObject aliases = Dialog("AliasesPanel", p, typeof(AliasPanel));
        // The group shares the name AliasPanel with the component type; Program's
        // "AliasPanel.SetVerb" matches components, and the first AliasPanel depth-first is the
        // settings one.
        GameObject aliasGroup = Group("AliasPanel", aliases);
        // Only the kit list carries DragDrop; the alias list is a bare object.
        Alias(aliases, nick, pin, Make("BitkitList", aliasGroup, typeof(DragDrop)), Make("AliasList", aliasGroup), filter);
        GameObject medal = Make("MedalPrefab", prefabs, typeof(CanvasGroup));
        medal.GetComponent<CanvasGroup>().alpha = 0.3f;
        Txt("Title", medal);
        Make("Icon", medal, typeof(Image));
        // PlayerPrefab: three texts, then its own Image, a Star image and a hidden ButtonOpen.
        GameObject player = Row("PlayerPrefab", prefabs, "Title", "Initials", "Score");
        player.AddComponent<Image>();
        Make("Star", player, typeof(Image));
        Make("ButtonOpen", player, typeof(Image), typeof(Button)).SetActive(false);
        // Kit and alias templates both carry Image, Button and DragDrop with a Name text;
        // DivPrefab has only the text.
        Txt("Name", Make("BitkitPrefab", prefabs, typeof(Image), typeof(Button), typeof(DragDrop)));
        Txt("Name", Make("AliasPrefab", prefabs, typeof(Image), typeof(Button), typeof(DragDrop)));
        Txt("Name", Make("DivPrefab", prefabs));

        // Games on the kit
        GameObject g = Make("GameInterface", root, typeof(GameInterface));
        GameInterface gi = g.GetComponent<GameInterface>();
        gi.installedView = Group("InstalledView", g);
        GameObject view = Make("ViewPanel", gi.installedView);
        Group("CheckAll", view);
        Group("UncheckAll", view);
        gi.installedList = List("InstalledList", gi.installedView);
        gi.installedText = Txt("InstalledText", gi.installedView);
        gi.emptyText = Txt("EmptyText", gi.installedView);
        // EmptyText gets a CanvasGroup on top of its text.
        gi.emptyText.AddComponent<CanvasGroup>();
        gi.segmentRemove = Add<SegmentDisplay>("SegmentRemove", gi.installedView);
        gi.segmentAdd = Add<SegmentDisplay>("SegmentAdd", gi.installedView);
        GameObject gButtons = Group("GameButtons", g);
        gi.zipButton = Btn("ZipButton", gButtons);
        gi.syncButton = Btn("SyncButton", gButtons);
        gi.resetButton = Btn("ResetButton", gButtons);
        gi.remixButton = Btn("RemixButton", gButtons);
        // MameList and RemixList use the default content name ItemsButtons.
        gi.gameList = List("MameList", g);
        gi.remixList = List("RemixList", g);
        // RomsPanel repeats the CheckAll and UncheckAll pair under its own Panel header.
        gi.romsPanel = Dialog("RomsPanel", g);
        GameObject romsHead = Make("Panel", gi.romsPanel);
        Group("CheckAll", romsHead);
        Group("UncheckAll", romsHead);
        gi.availableList = List("AvailableList", gi.romsPanel);
        gi.addButton = Btn("AddButton", gi.romsPanel);
        // Its children run Text from Dlg, then ProgressBar_Games, then Message.
        gi.progressPanel = Dlg("GamesProgressPanel", g);
        Bar("ProgressBar_Games", gi.progressPanel);
        Txt("Message", gi.progressPanel);
        gi.infoPanel = Dlg("GamesInfoPanel", g);
        gi.romInfoPanel = Dialog("RomInfoPanel", g);
        gi.romInfoList = List("RomInfoList", gi.romInfoPanel);
        gi.elements = new[] { gi.installedView, gButtons };
        // InstalledPrefab and AvailablePrefab get toggles wired to OnOptionChanged; AddedPrefab
        // and UnavailablePrefab have only Title and Id.
        GameRow("InstalledPrefab", prefabs, gi, true);
        GameObject added = GameRow("AddedPrefab", prefabs, gi, false);
        // AddedPrefab also gets three unlabelled buttons, made inactive.
        foreach (string b in new[] { "RemoveButton", "SortUpButton", "SortDownButton" }) Btn(b, added).SetActive(false);
        GameRow("AvailablePrefab", prefabs, gi, true);
        GameRow("UnavailablePrefab", prefabs, gi, false);
        Row("MamePrefab", prefabs, "Zip", "Description");
        Row("RemixPrefab", prefabs, "Zip", "Description");
        Row("RomInfoPrefab", prefabs, "Text");

        // News
        GameObject n = Make("NewsInterface", root, typeof(NewsInterface));
        NewsInterface ni = n.GetComponent<NewsInterface>();
        ni.newsPanel = Group("NewsPanel", n);
        ni.newsList = List("NewsList", ni.newsPanel);
        // Each news row has a Date text then a Body text.
        Row("NewsPrefab", prefabs, "Date", "Body");
    }

    /// <summary>
    /// Runs last, after WireCore, so every object exists; the fields take GameObjects, and where
    /// GetComponent follows a Get that finds nothing, the call throws.
    /// </summary>
    static void WireViews()
    {
        GameObject bk = Get("BKManager"), bios = Get("BiosManager"), api = Get("APIManager"), config = Get("ConfigManager");
        ScoresInterface si = Get("ScoresInterface").GetComponent<ScoresInterface>();
        si.menu = Get("Menu");
        si.bkManager = bk;
        si.biosManager = bios;
        si.apiManager = api;
        si.configManager = config;
        UploaderInterface ui = Get("UploaderInterface").GetComponent<UploaderInterface>();
        ui.biosManager = bios;
        ui.apiManager = api;
        ui.configManager = config;
        // Get searches inactive objects too, so the uploader's ScoresPanel is reached although
        // UploaderInterface is off.
        ScoresPanel sp = Get("ScoresPanel").GetComponent<ScoresPanel>();
        sp.apiManager = api;
        sp.configManager = config;
        ProfileInterface pi = Get("ProfileInterface").GetComponent<ProfileInterface>();
        pi.bkManager = bk;
        pi.apiManager = api;
        pi.configManager = config;
        // Both alias panels share the same API and config managers.
        foreach (string name in new[] { "SettingsPanel", "AliasesPanel" })
        {
            AliasPanel ap = Get(name).GetComponent<AliasPanel>();
            ap.apiManager = api;
            ap.configManager = config;
        }
        GameInterface gi = Get("GameInterface").GetComponent<GameInterface>();
        gi.bkManager = bk;
        gi.biosManager = bios;
        gi.apiManager = api;
        gi.configManager = config;
        NewsInterface ni = Get("NewsInterface").GetComponent<NewsInterface>();
        ni.bkManager = bk;
        ni.apiManager = api;
    }

    // A text; a CanvasGroup object; a button with an optional label; an input field that copies its text to a label.
    static GameObject Txt(string name, GameObject parent, string text = "")
    {
        // Returns the GameObject rather than the text; the default text is empty.
        TMP_Text t = Add<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t.gameObject;
    }

    static GameObject Group(string name, GameObject parent, params Type[] components)
    {
        // CanvasGroup is prepended, so it is added before any components the caller passes.
        return Make(name, parent, components.Prepend(typeof(CanvasGroup)).ToArray());
    }

    static GameObject Btn(string name, GameObject parent, string label = null)
    {
        GameObject b = Make(name, parent, typeof(CanvasGroup), typeof(Image), typeof(Button));
        // The label child is named after its own text, so Btn("HSSButton", parent, "HIGH SCORES")
        // makes a child "HIGH SCORES", found either by name or by label.
        if (label != null) Txt(label, b, label);
        return b;
    }

    static GameObject Input(string name, GameObject parent, GameObject label = null)
    {
        TMP_InputField f = Add<TMP_InputField>(name, parent);
        // set_text is the text property's setter, so the persistent listener writes each new value
        // into the label; without a label nothing is wired.
        if (label != null) Wire(f.onValueChanged, label.GetComponent<TMP_Text>(), "set_text");
        return f.gameObject;
    }

    // A scroll list: name/Viewport/content.
    static GameObject List(string name, GameObject parent, string content = "ItemsButtons")
    {
        GameObject list = Make(name, parent, typeof(CanvasGroup), typeof(ScrollRect));
        // A list named "GamesList" thus gives GamesList/Viewport/ItemsButtons.
        Make(content, Make("Viewport", list));
        return list;
    }

    // A progress bar: a slider with its percent text.
    static GameObject Bar(string name, GameObject parent)
    {
        GameObject bar = Make(name, parent, typeof(Slider));
        Txt("Percent", bar, "0%");
        return bar;
    }

    // A dialog with a message text.
    static GameObject Dlg(string name, GameObject parent, string text = "")
    {
        GameObject d = Dialog(name, parent);
        Txt("Text", d, text);
        return d;
    }

    // A row template: the texts in index order.
    static GameObject Row(string name, GameObject parent, params string[] texts)
    {
        GameObject row = Make(name, parent, typeof(CanvasGroup), typeof(Button));
        // Each text is an empty TextMeshProUGUI child named as given, in the order passed.
        foreach (string t in texts) Txt(t, row);
        return row;
    }

    // A game row: title and id, and a toggle wired to OnOptionChanged with the row, as the prefabs.
    static GameObject GameRow(string name, GameObject parent, GameInterface gi, bool toggle)
    {
        GameObject row = Row(name, parent, "Title", "Id");
        if (!toggle) return row;
        Toggle t = Add<Toggle>("Toggle", row);
        // isOn is set before the listener is wired, so this does not call OnOptionChanged.
        t.isOn = false;
        // The row itself is the listener's argument, as in the OptionsPrefab wiring.
        Wire(t.onValueChanged, gi, "OnOptionChanged", row);
        return row;
    }

    // A particle effect that plays when a script asks.
    static GameObject Effect(string name, GameObject parent)
    {
        ParticleSystem ps = Add<ParticleSystem>(name, parent);
        ps.playOnAwake = false;
        return ps.gameObject;
    }

    // The new-name dialog: Panel/input and NickErrorText.
    static GameObject NickPanel(GameObject parent, string input)
    {
        // Both callers name the dialog NickPanel; only the input's name differs.
        GameObject d = Dialog("NickPanel", parent);
        GameObject panel = Make("Panel", d);
        Input(input, panel);
        Txt("NickErrorText", panel);
        return d;
    }

    static void Alias(GameObject obj, GameObject nick, GameObject pin, GameObject kits, GameObject aliases, GameObject filter)
    {
        // The panel must already have AliasPanel; both callers make it with that component.
        AliasPanel ap = obj.GetComponent<AliasPanel>();
        ap.nickPanel = nick;
        ap.pinPanel = pin;
        ap.bitkitList = kits;
        ap.aliasList = aliases;
        ap.toggle = filter;
    }
}
