/*
 * Fetches a player's scores through the API manager, grades each game against the manifest
 * thresholds held by that manager, and shows the counts, rank progress, medals and a sortable
 * games list. OnEnable or SetProfileAlias starts the scoreState machine, and Update advances it
 * one step per frame until it returns to -1. New ranks and medals are queued as actions in events
 * and played one at a time. Each is followed after 45 frames by the confirm dialog, and closing
 * that dialog through CloseDialog resumes the queue. Dialogs open and close through an Animator
 * isHidden flag, and the listed outside elements are dimmed while one is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Many children are looked up by exact name through transform.Find, such as ErrorText, StarInfo,
/// ConfirmPanel, SettingsPanel and the three sort arrows, so renaming them in the scene turns these
/// lookups into null references.
/// </summary>
public class ProfileInterface : MonoBehaviour
{

    // UnityEditor

    ////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// BitKit Manager object instance.
    /// </summary>
    public GameObject bkManager;
    /// <summary>
    /// API Manager object instance.
    /// </summary>
    public GameObject apiManager;
    /// <summary>
    /// Config Manager object instance.
    /// </summary>
    public GameObject configManager;
    /// <summary>
    /// Panel object instance for displaying BitKit2 WiFi message.
    /// </summary>
    public GameObject wifiPanel;
    /// <summary>
    /// Profile Card UI object reference.
    /// </summary>
    public GameObject profileCard;
    /// <summary>
    /// Gold count UI text reference.
    /// </summary>
    public GameObject goldText;
    /// <summary>
    /// Silver count UI text reference.
    /// </summary>
    public GameObject silverText;
    /// <summary>
    /// Bronze count UI text reference.
    /// </summary>
    public GameObject bronzeText;
    /// <summary>
    /// Scores list UI header reference.
    /// </summary>
    public GameObject gamesView;
    /// <summary>
    /// Scores list UI reference.
    /// </summary>
    public GameObject gamesList;
    /// <summary>
    /// Medals list UI reference.
    /// </summary>
    public GameObject medalsList;
    /// <summary>
    /// Particle Fireworks reference.
    /// </summary>
    public GameObject fireworks;
    /// <summary>
    /// Particle Explosion reference.
    /// </summary>
    public GameObject explosion;
    /// <summary>
    /// Particle Impact reference.
    /// </summary>
    public GameObject impact;
    /// <summary>
    /// Ascending order image reference.
    /// </summary>
    public Sprite arrowUp;
    /// <summary>
    /// Descending order image reference.
    /// </summary>
    public Sprite arrowDown;
    /// <summary>
    /// Star level image reference.
    /// </summary>
    public Sprite goldStar;
    /// <summary>
    /// Checkmark level image reference.
    /// </summary>
    public Sprite silverStar;
    /// <summary>
    /// Gold level image reference.
    /// </summary>
    public Sprite goldLevel;
    /// <summary>
    /// Blue level image reference.
    /// </summary>
    public Sprite blueLevel;
    /// <summary>
    /// Gold medal image reference.
    /// </summary>
    public Sprite goldMedal;
    /// <summary>
    /// Array of elements to disable when dialog panel opens.
    /// </summary>
    public GameObject[] elements;

    // Private Fields

    ////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Scores request state for callback completion.
    /// </summary>
    private int scoreState = -1;
    /// <summary>
    /// Ascending order flag for sorting games title.
    /// </summary>
    bool isTitleASC = true;
    /// <summary>
    /// Ascending order flag for sorting player rank.
    /// </summary>
    bool isRankASC;
    /// <summary>
    /// Ascending order flag for sorting game scores.
    /// </summary>
    bool isScoreASC = true;
    /// <summary>
    /// Current alias or nickname local variable, for scores requests.
    /// </summary>
    string profileName = string.Empty;
    /// <summary>
    /// The selected Games list row reference.
    /// </summary>
    GameObject selected;
    /// <summary>
    /// List of instantiated Games list row references.
    /// </summary>
    List<GameObject> gamesButtons = new List<GameObject>();
    /// <summary>
    /// List of instantiated Medals list button references.
    /// </summary>
    List<GameObject> medalsButtons = new List<GameObject>();
    /// <summary>
    /// List of UI event callback functions.
    /// </summary>
    List<Action> events = new List<Action>();
    /// <summary>
    /// Position in events of the next action to run; CloseDialog compares it with events.Count to
    /// tell whether the queue is finished.
    /// </summary>
    int eventIndex;
    /// <summary>
    /// Update calls counted in state 3 before the confirm dialog opens.
    /// </summary>
    int frames;
    readonly string strRankConfirm = "Congratulations!\nYou have earned a new Rank.";
    readonly string strMedalConfirm = "Congratulations!\nYou have earned a new Medal.";
    /// <summary>
    /// Message set by the event actions or MedalInfo and copied into the confirm panel by
    /// OpenConfirmDialog.
    /// </summary>
    string confirmText;

    // Required Methods

    ////////////////////////////////////////////////////////////////////////

    public void OnEnable()
    {
        // Any run left in progress when the object was disabled is dropped, so the check below can
        // start a fresh request.
        scoreState = -1;
        // With no profile name only the error text is shown and no request starts. When the BitKit
        // WiFi is connected nothing starts either, and because scoreState stays -1, Update does
        // not poll.
        if (configManager.GetComponent<ConfigManager>().GetProfileName().Equals(string.Empty))
        {
            transform.Find("ErrorText").gameObject.SetActive(true);
        }
        else if (!bkManager.GetComponent<BKManager>().IsWiFiConnected())
        {
            GetPlayerScores();
        }
    }

    /// <summary>
    /// The title column is the initial sort, so only its arrow starts visible.
    /// </summary>
    public void Start()
    {
        // NOTE: Starting arrow sort order is asceding (Alpha)
        gamesView.transform.Find("SortArrow1").GetComponent<CanvasGroup>().alpha = 1;
    }

    public void Update()
    {
        // NOTE: Request player scores INTERVAL
        if (scoreState != -1)
        {
            // Each call performs one step of GetPlayerScores. At -1 the machine is idle, so a new
            // request begins only through OnEnable or SetProfileAlias.
            GetPlayerScores();
        }
    }

    public void SetProfileAlias(GameObject obj)
    {
        // The alias text is read from the first TMP_Text found under the clicked row.
        string s = obj.GetComponentInChildren<TMP_Text>().text;
        // Clones of the alias prefab store the name as an alias, which later picks the nickname
        // colour and the alias flag used for saved ranks; any other source stores it as a plain
        // profile name.
        if (obj.name.Contains("AliasPrefab"))
        {
            configManager.GetComponent<ConfigManager>().SetProfileName(s, true);
        }
        else
        {
            configManager.GetComponent<ConfigManager>().SetProfileName(s, false);
        }
        // This starts a new request only when scoreState is -1; during a run it advances the
        // current step one extra time instead.
        GetPlayerScores();
    }

    public void ToggleAlpha()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow1").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        // The flag flips before the sprite is picked, so the arrow matches the order SortAlpha
        // uses.
        isTitleASC = !isTitleASC;
        arrow.GetComponent<Image>().sprite = isTitleASC ? arrowUp : arrowDown;
        // Resetting the other two columns hides their arrows and resets their flags, so only one
        // column shows a sort arrow.
        ResetScore();
        ResetRank();
        SortAlpha();
    }

    public void ToggleRank()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow3").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        // Unlike the other toggles, the sprite here is chosen from the flag before it flips. After
        // ResetRank the flag is true, so the first click shows arrowUp and sorts by rank number
        // descending: 3, 2, 1, then -1 for unrated games.
        arrow.GetComponent<Image>().sprite = isRankASC ? arrowUp : arrowDown;
        isRankASC = !isRankASC;
        ResetTitle();
        ResetScore();
        SortRank();
    }

    public void ToggleScore()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow2").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        // After ResetScore the flag is true, so the first click flips it to false and sorts
        // highest score first with arrowDown.
        isScoreASC = !isScoreASC;
        arrow.GetComponent<Image>().sprite = isScoreASC ? arrowUp : arrowDown;
        ResetTitle();
        ResetRank();
        SortScore();
    }

    public void SortAlpha()
    {
        // Sorts the game elements of the scores document by title as text and rebuilds the list.
        // The rows are new, so the star thresholds panel for the old selection is hidden.
        XPathNavigator nav = apiManager.GetComponent<APIManager>().xmlPlayerScores.CreateNavigator();
        XPathExpression s = nav.Compile("//games/game");
        s.AddSort("@title", isTitleASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Text);
        LoadGamesList(nav.Select(s));
        transform.Find("StarInfo").GetComponent<CanvasGroup>().alpha = 0;
    }

    public void SortRank()
    {
        XPathNavigator nav = apiManager.GetComponent<APIManager>().xmlPlayerScores.CreateNavigator();
        XPathExpression s = nav.Compile("//games/game");
        // Sorts on the rank attribute that CalcPlayerRanks writes into the scores document,
        // compared as numbers.
        s.AddSort("@rank", isRankASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Number);
        LoadGamesList(nav.Select(s));
        transform.Find("StarInfo").GetComponent<CanvasGroup>().alpha = 0;
    }

    public void SortScore()
    {
        XPathNavigator nav = apiManager.GetComponent<APIManager>().xmlPlayerScores.CreateNavigator();
        XPathExpression s = nav.Compile("//games/game");
        // score[1] sorts on the first score child of each game as a number, which is the same
        // value each row displays.
        s.AddSort("score[1]", isScoreASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Number);
        LoadGamesList(nav.Select(s));
        transform.Find("StarInfo").GetComponent<CanvasGroup>().alpha = 0;
    }

    public void SelectGame(GameObject obj)
    {
        // The previous row loses its open button and highlight before the new one gets them, so at
        // most one row is highlighted.
        if (selected != null)
        {
            selected.transform.Find("ButtonOpen").gameObject.SetActive(false);
            SetRowColor(selected, Color.white);
        }
        selected = obj;
        selected.transform.Find("ButtonOpen").gameObject.SetActive(true);
        SetRowColor(selected, Color.yellow);
        XmlDocument hss = apiManager.GetComponent<APIManager>().hssTable.manifest;
        // The first text under the row holds the title, and the first manifest game with that
        // title supplies the thresholds.
        string title = obj.GetComponentsInChildren<TMP_Text>()[0].text;
        XmlNode scores = hss.SelectNodes("//manifest/game").Cast<XmlElement>().FirstOrDefault(g => g.GetAttribute("title") == title)?.SelectSingleNode("scores");
        GameObject starInfo = transform.Find("StarInfo").gameObject;
        // If no manifest game matches, scores is null and the first attribute read throws, which
        // the catch below handles by hiding the panel. The n0 format adds group separators for the
        // current culture, so 12500 becomes 12,500 under an English culture.
        try
        {
            int goldInt = int.Parse(scores.Attributes["gold"].Value);
            starInfo.GetComponentsInChildren<TMP_Text>()[0].text = goldInt.ToString("n0");

            int silverInt = int.Parse(scores.Attributes["silver"].Value);
            starInfo.GetComponentsInChildren<TMP_Text>()[1].text = silverInt.ToString("n0");

            starInfo.GetComponent<CanvasGroup>().alpha = 1;
        }
        catch (Exception e)
        {
            // If the game has no numeric thresholds, StarInfo is hidden.
            Debug.Log("Star Info parse error: " + e.ToString());
            starInfo.GetComponent<CanvasGroup>().alpha = 0;
        }
    }

    public void OpenDialog(GameObject obj)
    {
        // Outside elements are dimmed even when the WiFi message replaces the requested panel.
        DisableElements();
        // NOTE: If user selects Settings while connected to BitKit2 WiFi
        if (obj.name.Equals("SettingsPanel") && 
            configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi &&
            bkManager.GetComponent<BKManager>().GetComInstance().IsDeviceConnected())
        {
            // Settings is blocked when communication is over WiFi and the device is connected. The
            // WiFi panel opens instead, and the requested panel stays hidden.
            wifiPanel.GetComponentInChildren<TMP_Text>().text = BKResources.WiFiNoInternet1 + BKResources.WiFiNoInternet2;
            wifiPanel.GetComponent<Animator>().SetBool("isHidden", false);
            return;
        }
        // NOTE: If user selects Change Alias, or selects Change Profile Info, or selects Change PIN
        transform.Find("StarInfo").gameObject.GetComponent<CanvasGroup>().alpha = 0;
        // These panels are opened from Settings, and NickPanel is opened from AliasesPanel, so the
        // parent is hidden while the child is shown; CloseDialog shows the parent again.
        if (obj.name.Equals("AliasesPanel") || obj.name.Equals("InfoPanel") || obj.name.Equals("PinPanel"))
        {
            transform.Find("SettingsPanel").GetComponent<Animator>().SetBool("isHidden", true);
        }
        // NOTE: If user selects New Alias
        if (obj.name.Equals("NickPanel"))
        {
            transform.Find("AliasesPanel").GetComponent<Animator>().SetBool("isHidden", true);
        }
        if (obj.name.Equals("PinPanel"))
        {
            // NOTE: If user selects Change PIN, clear text input field
            obj.GetComponentsInChildren<TMP_Text>()[1].text = string.Empty;
        }
        // NOTE: Load current PIN and list of Aliases
        if (obj.name.Equals("SettingsPanel") || obj.name.Equals("AliasesPanel"))
        {
            // AliasPanel.Init reloads its data on every opening, before the panel becomes visible.
            obj.GetComponent<AliasPanel>().Init();
        }
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        // Child panels return to their parent without re-enabling the outside elements, since the
        // parent dialog is still open. Only top-level panels such as ConfirmPanel or SettingsPanel
        // reach the final else branch.
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        // NOTE: If user selects Change Alias, or selects Change Profile Info, or selects Change PIN 
        // (AliasesPanel is pop-up)
        if (obj.name.Equals("AliasesPanel") || obj.name.Equals("InfoPanel") || obj.name.Equals("PinPanel"))
        {
            // NOTE:Go back to Settings panel, setup Aliases list
            transform.Find("SettingsPanel").GetComponent<AliasPanel>().Init();
            transform.Find("SettingsPanel").GetComponent<Animator>().SetBool("isHidden", false);
        }
        // NOTE: If user selects New Alias (NickPanel is pop-up)
        else if (obj.name.Equals("NickPanel"))
        {
            // NOTE:Go back to Aliases
            transform.Find("AliasesPanel").GetComponent<Animator>().SetBool("isHidden", false);
        }
        else
        {
            // Fireworks started by RankEvent1 keep playing until a top-level dialog is closed
            // here.
            EnableElements();
            if (fireworks.GetComponent<ParticleSystem>().isPlaying)
            {
                fireworks.GetComponent<ParticleSystem>().Stop();
            }
            // Closing the confirm dialog resumes the event queue. When eventIndex has reached the
            // end, the queue is cleared and the machine goes idle; otherwise state 2 makes the
            // next Update run the next event. With an empty queue, scoreState is left untouched.
            if (events.Count > 0)
            {
                if (eventIndex == events.Count)
                {
                    scoreState = -1;
                    events.Clear();
                }
                else
                {
                    scoreState = 2; // NOTE: Run UI event
                }
            }
        }
    }

    /// <summary>
    /// NOTE: Disables attributes on UI Elements just outside overlay lightbox.
    /// </summary>
    public void DisableElements()
    {
        foreach (GameObject e in elements)
        {
            // Alpha 0.1 dims each element, and interactable false blocks input for the whole
            // CanvasGroup, children included.
            e.GetComponent<CanvasGroup>().alpha = 0.1f;
            e.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    /// <summary>
    /// NOTE: Enables attributes on UI Elements just outside overlay lightbox.
    /// </summary>
    public void EnableElements()
    {
        foreach (GameObject e in elements)
        {
            e.GetComponent<CanvasGroup>().alpha = 1f;
            e.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    /// <summary>
    /// Medals list UI callback method.
    /// </summary>
    public void MedalInfo(GameObject medal)
    {
        // The medal's description is the inner text of its manifest element, found by the title
        // shown on the button.
        XmlDocument hss = apiManager.GetComponent<APIManager>().hssTable.manifest;
        string title = medal.GetComponentInChildren<TMP_Text>().text;
        confirmText = hss.SelectSingleNode("//manifest//medals/medal[@title='" + title + "']").InnerText;
        OpenConfirmDialog();
    }

    private void OpenConfirmDialog()
    {
        // The confirm panel's first TMP_Text receives confirmText before OpenDialog shows the
        // panel and dims the outside elements.
        GameObject confirmPanel = transform.Find("ConfirmPanel").gameObject;
        confirmPanel.GetComponentInChildren<TMP_Text>().text = confirmText;
        OpenDialog(confirmPanel);
    }

    /// <summary>
    /// One step of the request cycle per call. -1 starts a request and moves to 0; 0 waits for the
    /// API manager to clear isScoresRequest; 1 grades the results and fills the screen; 2 runs the
    /// next queued event; 3 waits 45 frames and opens the confirm dialog; 4 does nothing until
    /// CloseDialog moves on.
    /// </summary>
    private void GetPlayerScores()
    {
        // START NEW REQUEST
        if (scoreState == -1)
        {
            // Set first so the Update calls that follow poll for the response instead of sending a
            // second request.
            scoreState = 0;
            transform.Find("ErrorText").gameObject.SetActive(false);
            string currentAlias =
                configManager.GetComponent<ConfigManager>().GetProfileName();
            GameObject nick = profileCard.transform.Find("Nickname").gameObject;
            nick.GetComponent<TMP_Text>().text = currentAlias;
            // The name is kept so that CalcPlayerRanks reads and stores the saved rank for the
            // profile this request was made for.
            profileName = currentAlias;
            if (configManager.GetComponent<ConfigManager>().isProfileAlias)
            {
                nick.GetComponent<TMP_Text>().color = configManager.GetComponent<ConfigManager>().aliasColor;
            }
            else
            {
                nick.GetComponent<TMP_Text>().color = configManager.GetComponent<ConfigManager>().textColor;
            }
            apiManager.GetComponent<APIManager>().GetPlayerScores(false);
        }
        // WAIT FOR API RESPONSE
        else if (scoreState == 0)
        {
            // State 1 begins only after the API manager reports isScoresRequest as false.
            if (!apiManager.GetComponent<APIManager>().isScoresRequest)
            {
                scoreState = 1;
            }
        }
        // FINALIZE REQUEST AND CHECK FOR UI EVENT
        else if (scoreState == 1)
        {
            // LoadPlayerMedals runs before CalcPlayerRanks saves new medals, so a medal earned in
            // this run still appears unearned until its event lights it. The rank attributes are
            // written before SortAlpha builds rows from them.
            LoadPlayerMedals();
            CalcPlayerRanks();
            SortAlpha();
            if (events.Count > 0)
            {
                eventIndex = 0; // NOTE: reset
                scoreState = 2; // NOTE: Run UI event
            }
            else
            {
                scoreState = -1; // NOTE: Reset to repeat INTERVAL
            }
        }
        // RUN UI EVENT
        else if (scoreState == 2)
        {
            // The event only plays effects and sets confirmText; the dialog itself opens later in
            // state 3.
            events[eventIndex++].Invoke();
            frames = 0;
            scoreState = 3;
        }
        // WAIT FOR AUDIO TO STOP, THEN SHOW DIALOG
        else if (scoreState == 3)
        {
            // Counts Update calls, not time, so the pause depends on frame rate: 45 frames is 0.75
            // s at 60 frames per second.
            frames++;
            if (frames == 45)
            {
                OpenConfirmDialog();
                // State 4 has no branch, so the machine waits here until CloseDialog sets 2 or -1.
                scoreState = 4;
            }
        }
    }

    private void CalcPlayerRanks()
    {
        // Each scored game gets a rank attribute: 1 when its score reaches the manifest's gold
        // threshold, 2 when it reaches silver, 3 below that, and -1 when the game has no gold
        // threshold or a value fails to parse. For example, with gold 50000 and silver 20000, a
        // score of 30000 gets rank 2.
        int gold = 0;
        int silver = 0;
        int bronze = 0;
        XmlDocument xmlScores = apiManager.GetComponent<APIManager>().xmlPlayerScores;
        XmlDocument hss = apiManager.GetComponent<APIManager>().hssTable.manifest;
        foreach (XmlNode n in xmlScores.SelectNodes("//games/game"))
        {
            if (n != null)
            {
                string id = n.Attributes["id"].Value;
                XmlNode scores = hss.SelectSingleNode("//manifest//game[@id='" + id + "']/scores");
                // If the game already carries a rank attribute from an earlier run, appending one
                // with the same name replaces it.
                XmlAttribute a = xmlScores.CreateAttribute("rank");
                a.Value = "-1"; // NOTE: default is NO award
                n.Attributes.Append(a);
                if (scores.Attributes["gold"] != null && !scores.Attributes["gold"].Value.Equals(string.Empty))
                {
                    int gInt = 0;
                    int sInt = 0;
                    int currInt = 0;
                    // Counters change only after all three values parse, so a failed parse leaves
                    // the rank at -1 and counts nothing. currInt in the log stays 0 when the
                    // failure happens at or before the score parse.
                    try
                    {
                        gInt = int.Parse(scores.Attributes["gold"].Value);
                        sInt = int.Parse(scores.Attributes["silver"].Value);
                        currInt = int.Parse(n.SelectSingleNode("score").InnerText);
                        if (currInt >= gInt)
                        {
                            gold++;
                            a.Value = "1";
                        }
                        else if (currInt >= sInt)
                        {
                            silver++;
                            a.Value = "2";
                        }
                        else
                        {
                            // Any score below silver counts as bronze, including zero.
                            bronze++;
                            a.Value = "3";
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("Score parse failed: " + id + ":" + currInt.ToString() + " = " + e.ToString());
                    }
                }
            }
        }
        goldText.GetComponent<TMP_Text>().text = gold.ToString();
        silverText.GetComponent<TMP_Text>().text = silver.ToString();
        bronzeText.GetComponent<TMP_Text>().text = bronze.ToString();
        // Medal checks run before the rank-up check, so their events are queued, and shown, ahead
        // of a rank event.
        CalcPlayerMedals(gold + silver + bronze);
        XmlNode ranks = hss.SelectSingleNode("//manifest/ranks");
        int gamesInt = int.Parse(ranks.Attributes["games"].Value);
        int starsInt = int.Parse(ranks.Attributes["stars"].Value);
        int goldInt = int.Parse(ranks.Attributes["gold"].Value);
        int silverInt = int.Parse(ranks.Attributes["silver"].Value);
        int bronzeInt = int.Parse(ranks.Attributes["bronze"].Value);
        // The maximum assumes gold in every one of the manifest's games. Example: games 10 and
        // weights gold 3, silver 2, bronze 1; a player with 2 gold, 3 silver and 1 bronze gets (6
        // + 6 + 1) / 30 * 100 = 43.3 percent.
        int maxInt = gamesInt * goldInt;
        float currPerc = (((float)gold * (float)goldInt) + ((float)silver * (float)silverInt) + ((float)bronze * (float)bronzeInt)) / (float)maxInt * 100f;
        float percInt = 0f;
        float spreadInt = 0f;
        string level = string.Empty;
        string rank = string.Empty;
        // Ranks are read in document order, and the first whose perc plus 0.9 reaches currPerc
        // wins, so the manifest must list them by rising perc. With perc 43 the bound is 43.9, and
        // 43.3 matches. If none matches, level and rank stay empty, while the later int.Parse of
        // level needs a number.
        foreach (XmlNode r in ranks.SelectNodes("rank"))
        {
            percInt = int.Parse(r.Attributes["perc"].Value) + 0.9f;
            spreadInt = int.Parse(r.Attributes["spread"].Value);
            if (currPerc <= percInt)
            {
                level = r.Attributes["level"].Value;
                // The title is looked up again by level, so it comes from the first rank element
                // carrying that level.
                rank = ranks.SelectSingleNode("rank[@level='" + level + "']").Attributes["title"].Value;
                break;
            }
        }
        // After the break, percInt and spreadInt still hold the matched rank's values, which the
        // progress bar uses below.
        profileCard.transform.Find("Rank").GetComponentInChildren<TMP_Text>().text = rank;
        GameObject slider = profileCard.GetComponentInChildren<Slider>().gameObject;
        slider.transform.Find("Level").GetComponentInChildren<TMP_Text>().text = level;
        // Reset on each run because level 5 shows the gold star and level 6 swaps in the gold
        // sprite.
        slider.transform.Find("Level").GetComponent<Image>().sprite = blueLevel;
        slider.transform.Find("GoldStar").gameObject.SetActive(false);

        if (level.Equals("5")) // INT!
        {
            // At level 5 the bar tracks gold games against the manifest's stars target: 6 gold of
            // 20 fills it to 0.3 and reads 6/20.
            float sliderValue = (float)gold / (float)starsInt; // !!
            slider.GetComponent<Slider>().value = sliderValue;
            slider.transform.Find("Exp").GetComponent<TMP_Text>().text = gold.ToString() + "/" + starsInt.ToString();
            slider.transform.Find("GoldStar").gameObject.SetActive(true);
        }
        else if (level.Equals("6"))
        {
            // Level 6 shows a full bar, and the Exp text is left as it was.
            slider.GetComponent<Slider>().value = 1f;
            slider.transform.Find("Level").GetComponent<Image>().sprite = goldLevel;
        }
        else
        {
            // Progress within the band that ends at percInt and spans spread points. With percInt
            // 43.9, currPerc 43.3 and spread 10, val = 1 - 0.06 = 0.94, shown as 94%.
            float val = 1f - ((percInt - currPerc) / spreadInt);
            slider.GetComponent<Slider>().value = val;
            slider.transform.Find("Exp").GetComponent<TMP_Text>().text = ((int)(100 * val)).ToString() + "%";
        }
        // NOTE: Check for Rank up
        bool isAlias = configManager.GetComponent<ConfigManager>().isProfileAlias;
        // The saved rank is read for this request's name and alias flag. Only a higher level
        // stores a new rank and queues a celebration, so a drop never triggers one.
        int savedRank = configManager.GetComponent<ConfigManager>().GetRank(profileName, isAlias);
        if (int.Parse(level) > savedRank)
        {
            configManager.GetComponent<ConfigManager>().SetRank(profileName, isAlias, int.Parse(level));
            // savedRank is the rank stored before this update, so leaving level 5 plays the
            // second, larger celebration.
            if (savedRank == 5)
            {
                events.Add(new Action(() => RankEvent2()));

            }
            else
            {
                events.Add(new Action(() => RankEvent1()));
            }
        }
    }

    /// <summary>
    /// Checks each manifest medal the player has not yet earned. An empty rom_ids makes it a star
    /// medal, earned when the number of graded games reaches count. A rom_ids of * counts the games
    /// whose score reaches points and needs count of them. Otherwise, any one listed game reaching
    /// points earns the medal.
    /// </summary>
    private void CalcPlayerMedals(int stars)
    {
        XmlDocument hss = apiManager.GetComponent<APIManager>().hssTable.manifest;
        XmlDocument scores = apiManager.GetComponent<APIManager>().xmlPlayerScores;
        foreach (XmlNode n in hss.SelectNodes("//manifest/medals/medal"))
        {
            string title = n.Attributes["title"].Value;
            string[] romIds = n.Attributes["rom_ids"].Value.Split(',');
            // An unparsable count becomes 0, so a star medal with such a count is awarded on its
            // first check.
            int.TryParse(n.Attributes["points"].Value, out int points);
            int.TryParse(n.Attributes["count"].Value, out int count);
     
            if (!configManager.GetComponent<ConfigManager>().GetMedal(title))
            {
                // !!! ROM_ID is always comma session (for now)
                if (romIds[0].Equals(string.Empty))
                {
                    if (stars >= count)
                    {
                        AwardMedal(title);
                    }
                }
                else if (romIds[0].Equals("*"))
                {
                    int medal = 0;
                    foreach (XmlNode s in scores.SelectNodes("//games/game"))
                    {
                        // A game without a parsable score counts as below points.
                        if (int.TryParse(s.SelectSingleNode("score")?.InnerText, out int score) && score >= points)
                        {
                            medal++;
                        }
                    }
                    // Example: points 10000 and count 3, with scores 12000, 9000, 15000 and 20000,
                    // give medal = 3, enough to award.
                    if (medal >= count)
                    {
                        AwardMedal(title);
                    }
                }
                else
                {
                    foreach (string id in romIds)
                    {
                        // The id is inserted without quotes, so XPath compares the id attribute as
                        // a number; a listed id that matches no game is skipped.
                        XmlNode entry = scores.SelectSingleNode("//games/game[@id=" + id + "]");
                        if (entry != null)
                        {
                            try
                            {
                                if (int.Parse(entry.SelectSingleNode("score").InnerText) >= points)
                                {
                                    AwardMedal(title);
                                    // break stops after the first qualifying game, so the medal is
                                    // queued only once.
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Debug.Log("Score parse failed: " + id + ":" + entry.SelectSingleNode("score").InnerText + " = " + e.ToString());
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the last medal row whose label equals the title, or null if none does. Clones carry
    /// the prefab name plus Unity's (Clone) suffix, which the Contains check accepts.
    /// </summary>
    private GameObject FindMedal(string name)
    {
        GameObject medal = null;
        foreach (GameObject m in medalsButtons)
        {
            if (m.name.Contains("MedalPrefab") && m.GetComponentInChildren<TMP_Text>().text.Equals(name))
            {
                medal = m;
            }
        }
        return medal;
    }

    private void AwardMedal(string title)
    {
        // FindMedal runs when the event is invoked, not now, so it finds the row built by the
        // latest LoadPlayerMedals. The medal is saved at once, so the next run's check skips it
        // even before its event has played.
        events.Add(new Action(() => MedalEvent(FindMedal(title))));
        configManager.GetComponent<ConfigManager>().SetMedal(title);
    }

    /// <summary>
    /// Each event plays its effect and sets confirmText; state 3 opens the confirm dialog with that
    /// text 45 frames later.
    /// </summary>
    private void RankEvent1()
    {
        // GameObject.Find only returns active objects, so the audio object must be active in the
        // scene.
        GameObject.Find("AudioCongrats").GetComponentInChildren<AudioSource>().Play();
        fireworks.GetComponent<ParticleSystem>().Play();
        confirmText = strRankConfirm;
    }

    private void RankEvent2()
    {
        GameObject.Find("AudioNoWay").GetComponentInChildren<AudioSource>().Play();
        explosion.GetComponent<ParticleSystem>().Play();
        confirmText = strRankConfirm;
    }

    private void MedalEvent(GameObject medal)
    {
        GameObject.Find("AudioYeah").GetComponentInChildren<AudioSource>().Play();
        explosion.GetComponent<ParticleSystem>().Play();
        // Lights the row the same way LoadPlayerMedals shows an earned medal.
        medal.GetComponent<CanvasGroup>().alpha = 1f;
        medal.GetComponentInChildren<Image>().sprite = goldMedal;
        confirmText = strMedalConfirm;
    }

    private void LoadPlayerMedals()
    {
        // NOTE: destroy list, if exisis
        foreach (GameObject g in medalsButtons)
        {
            Destroy(g);
        }
        // Cleared at once because Destroy only takes effect at the end of the frame; FindMedal
        // then sees only the rows added below.
        medalsButtons.Clear();
        // NOTE: load list
        XmlNodeList medals = apiManager.GetComponent<APIManager>().hssTable.manifest.SelectNodes("//manifest/medals/medal");
        // The template is found by exact name among active objects, so its clones, named with a
        // (Clone) suffix, are never returned here.
        GameObject prefab = GameObject.Find("MedalPrefab");
        GameObject content = medalsList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (XmlNode n in medals)
        {
            string title = n.Attributes["title"].Value;
            GameObject row = Instantiate(prefab);
            // Passing false keeps the prefab's local layout values instead of preserving its world
            // position under the new parent.
            row.transform.SetParent(content.transform, false);
            row.GetComponentInChildren<TMP_Text>().text = title;
            if (configManager.GetComponent<ConfigManager>().GetMedal(title))
            {
                row.GetComponent<CanvasGroup>().alpha = 1f;
                row.GetComponentInChildren<Image>().sprite = goldMedal;
            }
            medalsButtons.Add(row);
        }
    }

    private void LoadGamesList(XPathNodeIterator iterator)
    {
        // NOTE: destroy list, if exisis
        foreach (GameObject g in gamesButtons)
        {
            Destroy(g);
        }
        gamesButtons.Clear();
        // NOTE: load list
        GameObject prefab = GameObject.Find("PlayerPrefab");
        GameObject content =
            gamesList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        while (iterator.MoveNext())
        {
            string title = iterator.Current.GetAttribute("title", "");
            string score = String.Empty;
            string rank = iterator.Current.GetAttribute("rank", "");
            // Games rated -1 get no row at all, while a game without a rank attribute reads as an
            // empty string and is shown.
            if (!rank.Equals("-1"))
            {
                try
                {
                    // The score and initials are read before the row is instantiated, so a score
                    // that is not an integer throws before any row exists and the game is left
                    // out.
                    score = iterator.Current.SelectSingleNode("score[1]").ValueAsInt.ToString("n0");
                    string initials = iterator.Current.SelectSingleNode("score[1]").GetAttribute("initials", "");
                    GameObject row = Instantiate(prefab);
                    row.transform.SetParent(content.transform, false);
                    row.GetComponentsInChildren<TMP_Text>()[0].text = title;
                    row.GetComponentsInChildren<TMP_Text>()[1].text = initials;
                    row.GetComponentsInChildren<TMP_Text>()[2].text = score;
                    // Rank 3 keeps the prefab's own image.
                    if (rank.Equals("1"))
                    {
                        row.GetComponentsInChildren<Image>()[1].sprite = goldStar;
                    }
                    else if (rank.Equals("2"))
                    {
                        row.GetComponentsInChildren<Image>()[1].sprite = silverStar;
                    }
                    gamesButtons.Add(row);
                }
                catch (Exception e)
                {
                    Debug.Log("Score parse failed: " + title + ":" + score + " = " + e.ToString());
                }
            }
        }
        XmlDocument xmlScores = apiManager.GetComponent<APIManager>().xmlPlayerScores;
        // After the sorted rows, manifest games whose app value is present, nonempty and not 0,
        // and that have no entry in the scores document, are appended as dim placeholders. They
        // therefore sit at the end whatever the sort.
        foreach (XmlNode g in apiManager.GetComponent<APIManager>().hssTable.manifest.SelectNodes("//manifest/game"))
        {
            // NOTE: If the game has a HOME apps folder, AND the game is not in the scores list ... append zero score!
            if (g.Attributes["app"] != null && !g.Attributes["app"].Value.Equals(string.Empty) && !g.Attributes["app"].Value.Equals("0"))
            {
                string title = g.Attributes["title"].Value;
                // Matched by title here, whereas CalcPlayerRanks matches games by id.
                if (!xmlScores.SelectNodes("//games/game").Cast<XmlElement>().Any(x => x.GetAttribute("title") == title))
                {
                    GameObject row = Instantiate(prefab);
                    row.transform.SetParent(content.transform, false);
                    row.GetComponent<CanvasGroup>().alpha = 0.2f;
                    // Placeholders hide the star image and show only the title.
                    row.GetComponentsInChildren<Image>()[1].gameObject.SetActive(false);
                    row.GetComponentsInChildren<TMP_Text>()[0].text = title;
                    row.name = title; // final flag for RELEASE to show in Games list
                    gamesButtons.Add(row);
                }
            }
        }
    }

    private void ResetTitle()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow1").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        // Left false so the next ToggleAlpha flips it to true and sorts A to Z with arrowUp.
        isTitleASC = false;
    }

    private void ResetRank()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow3").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        isRankASC = true;
    }

    private void ResetScore()
    {
        GameObject arrow = gamesView.transform.Find("SortArrow2").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        isScoreASC = true;
    }

    private void SetRowColor(GameObject obj, Color c)
    {
        // Only the first two texts, the title and the initials, are recoloured; the score keeps
        // its colour.
        obj.GetComponentsInChildren<TMP_Text>()[0].color = c;
        obj.GetComponentsInChildren<TMP_Text>()[1].color = c;
    }
}
