/*
 * Runs the high-score screens: a games list showing each game's top score, and a per-game list of
 * ranked scores. Update advances GetScores once per frame while a request is in flight, and sets
 * the profile, upload and refresh buttons from the config and the device connection. GetScores is
 * a three-step state machine: at INIT it asks the API manager for all high scores or for one
 * game's scores, at 0 it waits for the API manager's isScoresRequest to turn false, and at 1 it
 * builds a list from the API manager's xmlHighScores and returns to INIT. Each sort toggle flips
 * its own direction flag, resets the other two columns and rebuilds the games list.
 */
using UnityEngine;
using System;
using System.Xml;
using System.Xml.XPath;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

public class ScoresInterface : MonoBehaviour
{
    public GameObject menu;
    public GameObject bkManager;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject gamesView; 
    public GameObject gamesList;
    public GameObject gameView;
    public GameObject gameList;
    public GameObject infoText;
    public GameObject wifiPanel;
    public GameObject profileButton;
    public GameObject uploadButton;
    public GameObject refreshButton;
    public Sprite arrowUp;
    public Sprite arrowDown;
    public GameObject[] elements;

    /// <summary>
    /// Request state: INIT (-1) is idle, 0 is waiting for the API manager, 1 is ready to build a
    /// list. Any value other than INIT makes Update call GetScores every frame.
    /// </summary>
    int scoreState = INIT;
    /// <summary>
    /// Starts true, while the title and nickname flags start false. ToggleScore flips the flag
    /// before sorting, so the first click on the score column gives true to false, which is a
    /// descending sort.
    /// </summary>
    bool isScoreASC = true;
    /// <summary>
    /// Chooses both the request GetScores sends and the list it builds. True means all games
    /// through LoadGamesList; false means the scores of gameID through LoadGameList.
    /// </summary>
    bool isHighScoresRequest;
    int gameID;
    /// <summary>
    /// RefreshScores sets this to false, and the finished request calls ToggleAlpha, which flips it
    /// to true. Refreshed results are therefore sorted by title in ascending order.
    /// </summary>
    bool isTitleASC;
    bool isNicknameASC;
    /// <summary>
    /// Read again from the API manager before each use, so it always reflects the API manager's
    /// latest download.
    /// </summary>
    XmlDocument xmlHighScores;
    /// <summary>
    /// The highlighted games row. A second click on the same row opens the game view.
    /// </summary>
    GameObject selected;
    GameObject header;
    /// <summary>
    /// Rows are kept here so the next load can destroy them before it builds new ones.
    /// </summary>
    List<GameObject> gamesButtons = new List<GameObject>();
    List<GameObject> gameButtons = new List<GameObject>();
    /// <summary>
    /// Set only in Start, and only when appID is 9 or less. While it is false, Update keeps the
    /// upload button disabled.
    /// </summary>
    private bool isAppCurrent;
    const int INIT = -1;

    // Start is called before the first frame update
    public void Start() 
    {
        // ViewPanel holds the column arrows SortArrow1 to SortArrow3. The title arrow is shown
        // first because the refresh path sorts by title.
        header = gamesView.transform.Find("ViewPanel").gameObject;
        header.transform.Find("SortArrow1").GetComponent<CanvasGroup>().alpha = 1;

        // An appID above 9 leaves isAppCurrent false, and Update then writes this message again
        // every frame.
        if (biosManager.GetComponent<BiosManager>().appID > 9)
        {
            infoText.GetComponentInChildren<TMP_Text>().text = "Please update BitKit2 app to enable High Score uploading.";
        }
        else
        {
            isAppCurrent = true;
        }
    }

    // Update is called once per frame
    public void Update() 
    {
        // Moves the request state machine one step per frame until it returns to INIT.
        if (scoreState != INIT)
        {
            GetScores();
        }
        
        if (configManager.GetComponent<ConfigManager>().GetProfileName().Equals(string.Empty))
        {
            profileButton.GetComponent<Button>().interactable = false;
        }
        else
        {
            profileButton.GetComponent<Button>().interactable = true;
        }

        IComInterface bkSerialDevice = bkManager.GetComponent<BKManager>().GetComInstance();
        // && binds tighter than ||, so this reads as (device present and disconnected) or app
        // outdated. With a null com instance and a current app, the upload button is enabled.
        if(bkSerialDevice != null && !bkSerialDevice.IsDeviceConnected() || !isAppCurrent)
        {
            uploadButton.GetComponent<Button>().interactable = false;

            if(!isAppCurrent)
            {
                infoText.GetComponentInChildren<TMP_Text>().text = "Please update BitKit2 app to enable High Score uploading.";
            }
            else
            {
                infoText.GetComponentInChildren<TMP_Text>().text = "Connect to the BitKit2 to upload high scores.";
            }
        }
        else
        {
            uploadButton.GetComponent<Button>().interactable = true;
            // Clears the info text once uploading is possible.
            infoText.GetComponentInChildren<TMP_Text>().text = string.Empty;
        }

        // bkSerialDevice is not null-checked here as it is above, so a missing com instance throws
        // on every frame that the method is WiFi.
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi && bkSerialDevice.IsDeviceConnected())
        {
            // Refresh is blocked in the same WiFi-connected state in which SelectGame shows the
            // no-internet dialog.
            refreshButton.GetComponent<Button>().interactable = false;
        }
        else
        {
            refreshButton.GetComponent<Button>().interactable = true;
        }
    }

    /// <summary>
    /// Each row shows the game title, the value of its first score child and that score's name. The
    /// iterator's order, set by the sort methods, becomes the row order.
    /// </summary>
    public void LoadGamesList(XPathNodeIterator iterator)
    {
        // Destroy all buttons first
        foreach (GameObject button in gamesButtons)
        {
            UnityEngine.Object.Destroy(button);
        }

        gamesButtons.Clear(); // clear list
        // GameObject.Find returns only active objects, so GamesPrefab must be active in the scene.
        var prefab = GameObject.Find("GamesPrefab");
        var content = gamesList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

        while (iterator.MoveNext())
        {
            string title = iterator.Current.GetAttribute("title", "");
            // score[1] is the first score child (XPath counts from 1). Each game element needs at
            // least one score child; without one, SelectSingleNode returns null and these lines
            // throw outside the try below.
            string nickname = iterator.Current.SelectSingleNode("score[1]").GetAttribute("nickname", "");
            string initials = iterator.Current.SelectSingleNode("score[1]").GetAttribute("initials", "");
            string score = string.Empty;

            try
            {
                // ValueAsInt parses the node text; text that is not an integer throws, and the
                // catch skips only that row. "n0" adds group separators and no decimals, for
                // example 1234567 becomes "1,234,567" under an English culture.
                score = iterator.Current.SelectSingleNode("score[1]").ValueAsInt.ToString("n0");

                // Long nicknames are cut to their first 15 characters; a 20-character name keeps
                // characters 0 to 14.
                if (nickname.Length > 15)
                {
                    nickname = nickname.Substring(0, 15);
                }

                GameObject obj = Instantiate(prefab);
                obj.transform.SetParent(content.transform, false);
                // Text order in the prefab: 0 is the title, 1 the score, 2 the name.
                obj.GetComponentsInChildren<TMP_Text>()[0].text = title;
                obj.GetComponentsInChildren<TMP_Text>()[1].text = score;
                
                if(initials.Equals(string.Empty))
                {
                    obj.GetComponentsInChildren<TMP_Text>()[2].text = nickname;
                }
                else
                {
                    // With initials the cell reads like "ABC (nick)" and uses the smaller 28-point
                    // font to fit.
                    obj.GetComponentsInChildren<TMP_Text>()[2].text = initials + " (" + nickname + ")";
                    obj.GetComponentsInChildren<TMP_Text>()[2].fontSize = 28;
                }

                gamesButtons.Add(obj);
            }
            catch(Exception e)
            {
                Debug.Log("Score parse failed: " + title + ":" + score + " = " + e.ToString());
            }
        }

        // 1 is the top of a ScrollRect, so each rebuild starts scrolled to the first row.
        gamesList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Builds the ranked rows for one game. GetScores passes the score elements already sorted best
    /// first, so the rank counter numbers them in that order.
    /// </summary>
    public void LoadGameList(XPathNodeIterator iterator)
    {        
        // Destroy all buttons first
        foreach (GameObject button in gameButtons)
        {
            UnityEngine.Object.Destroy(button);
        }

        gameButtons.Clear(); // clear list
        var prefab = GameObject.Find("GamePrefab");
        var content = gameList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        // The player's own nickname from the config, used below to highlight their rows.
        string nickname = configManager.GetComponent<ConfigManager>().nickname;

        int rank = 1;

        while (iterator.MoveNext())
        {
            string date = iterator.Current.GetAttribute("date", "");
            string nick = iterator.Current.GetAttribute("nickname", "");
            string initials = iterator.Current.GetAttribute("initials", "");
            string score = string.Empty;

            try
            {
                // The score element's own text is the value. A parse failure throws before the
                // rank is shown, so a skipped row uses no rank number.
                score = iterator.Current.ValueAsInt.ToString("n0");

                if (nick.Length > 15)
                {
                    nick = nick.Substring(0, 15);
                }

                GameObject obj = Instantiate(prefab);
                obj.transform.SetParent(content.transform, false);
                // Post-increment: the first row shows 1, then the counter moves to 2.
                obj.GetComponentsInChildren<TMP_Text>()[0].text = (rank++).ToString();

                if (initials.Equals(string.Empty))
                {
                    obj.GetComponentsInChildren<TMP_Text>()[1].text = nick;
                }
                else
                {
                    obj.GetComponentsInChildren<TMP_Text>()[1].text = initials + " (" + nick + ")";
                    obj.GetComponentsInChildren<TMP_Text>()[1].fontSize = 28;
                }

                // Columns: 0 is the rank, 1 the name, 2 the score, 3 the date.
                obj.GetComponentsInChildren<TMP_Text>()[2].text = score;
                obj.GetComponentsInChildren<TMP_Text>()[3].text = date;

                // Highlight the player's own scores
                if(!nickname.Equals(string.Empty) && nick.Equals(nickname))
                {
                    // An empty config nickname turns the highlight off, so no row matches when no
                    // profile is set.
                    SetRowColor(obj, Color.yellow);
                }

                gameButtons.Add(obj);
            }
            catch (Exception e)
            {
                Debug.Log("Score parse failed: " + score + " = " + e.ToString());
            }
        }

        // Resets the scroll to the top after the rebuild.
        gameList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;
    }

    /* Button selection event */
    public void SelectGame(GameObject obj)
    {
        // While connected over WiFi, the row is not selected and the WiFi dialog is shown instead.
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi && bkManager.GetComponent<BKManager>().GetComInstance().IsDeviceConnected())
        {
            wifiPanel.GetComponentInChildren<TMP_Text>().text = "Internet access is not available while\n" +
                                                     "connected to BitKit2 WiFi.\n" +
                                                     "\nClick Disconnect button on\n" + 
                                                     "the Menu screen, and try again.";
            OpenDialog(wifiPanel);
            return;
        }

        // First click highlights the row and shows its ButtonOpen. A second click on the same row
        // opens the game view and loads that game's scores.
        if (selected != null)
        {
            if (selected.Equals(obj)) // open game view
            {
                OpenDialog(gameView);
                // The title is read from the row's first text field.
                string title = obj.GetComponentsInChildren<TMP_Text>()[0].text;
                xmlHighScores = apiManager.GetComponent<APIManager>().xmlHighScores;
                // The game is looked up by its displayed title, compared as text, so any title
                // matches. A title with no matching game throws.
                gameID = int.Parse(xmlHighScores.SelectNodes("//games/game").Cast<XmlElement>().First(g => g.GetAttribute("title") == title).GetAttribute("id"));
                // False selects the single-game path. GetScores sets the state to 0 and sends the
                // request, and Update finishes it on later frames.
                isHighScoresRequest = false;
                GetScores();
                return;
            }

            // The previous row's open button is hidden and its colour restored before the new row
            // is highlighted.
            selected.transform.Find("ButtonOpen").gameObject.SetActive(false);
            SetRowColor(selected, Color.white);
        }

        obj.transform.Find("ButtonOpen").gameObject.SetActive(true);

        selected = obj;
        SetRowColor(selected, Color.yellow);
    }

    /* Sort methods */
    public void SortAlpha()
    {
        // Each sort reads the document again and rebuilds the list from the game elements, ordered
        // by their title attribute as text.
        xmlHighScores = apiManager.GetComponent<APIManager>().xmlHighScores;

        XPathNavigator navi = xmlHighScores.CreateNavigator();
        XPathExpression querry = navi.Compile($"//games/game");
        querry.AddSort("@title", isTitleASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Text);
        LoadGamesList(navi.Select(querry));
    }

    public void SortScore()
    {
        xmlHighScores = apiManager.GetComponent<APIManager>().xmlHighScores;

        XPathNavigator navi = xmlHighScores.CreateNavigator();
        XPathExpression querry = navi.Compile($"//games/game");
        // XmlDataType.Number compares the first score by its value, so 900 sorts before 1000 in
        // ascending order; a Text sort would put "1000" first.
        querry.AddSort("score[1]", isScoreASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Number);
        LoadGamesList(navi.Select(querry));
    }

    public void SortNickname()
    {
        xmlHighScores = apiManager.GetComponent<APIManager>().xmlHighScores;

        XPathNavigator navi = xmlHighScores.CreateNavigator();
        XPathExpression querry = navi.Compile($"//games/game");
        // Orders the games by the nickname attribute of their first score.
        querry.AddSort("score[1]/@nickname", isNicknameASC ? XmlSortOrder.Ascending : XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Text);
        LoadGamesList(navi.Select(querry));
    }

    public void ToggleAlpha()
    {
        GameObject arrow = header.transform.Find("SortArrow1").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        // The flag is flipped before sorting, so the stored flag and the arrow sprite always match
        // the order on screen.
        isTitleASC = !isTitleASC;
        arrow.GetComponent<Image>().sprite = isTitleASC ? arrowUp : arrowDown; 
        // Hides the other columns' arrows and restores their flags, so the next click on one of
        // them starts from a fixed direction.
        ResetScore();
        ResetNickname();
        SortAlpha();
    }

    public void ToggleScore()
    {
        GameObject arrow = header.transform.Find("SortArrow2").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        isScoreASC = !isScoreASC;
        arrow.GetComponent<Image>().sprite = isScoreASC ? arrowUp : arrowDown;
        // Title and nickname go back to false, so their first click flips them to true and sorts
        // ascending.
        ResetTitle();
        ResetNickname();
        SortScore();
    }

    public void ToggleNickname()
    {
        GameObject arrow = header.transform.Find("SortArrow3").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 1;
        isNicknameASC = !isNicknameASC;
        arrow.GetComponent<Image>().sprite = isNicknameASC ? arrowUp : arrowDown;
        ResetTitle();
        ResetScore();
        SortNickname();
    }

    /* Open a dialog */
    public void OpenDialog(GameObject obj)
    {
        // The shared elements are dimmed and blocked while the dialog's Animator shows it
        // (isHidden false). CloseDialog reverses both steps.
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    /* Close the dialog */
    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }

    /* Refresh the high scores */
    public void RefreshScores()
    {
        // Preset to false because ToggleAlpha flips it to true when the download finishes.
        // GetScores starts a new request only from INIT, so a click while a request is running
        // sends nothing new.
        isTitleASC = false;
        isHighScoresRequest = true;
        GetScores();   
    }

    /* Force a download of high score services */
    public void DownloadHSS()
    {
        // The shared elements stay dimmed while the BiosManager handles the request.
        DisableElements();
        biosManager.GetComponent<BiosManager>().DoHSSRequest();
    }

    /* Disable button, textbox, and other elements */
    public void DisableElements()
    {
        // Each entry needs a CanvasGroup. Alpha 0.1 dims the element and interactable false blocks
        // input.
        foreach (var item in elements)
        {
            item.GetComponent<CanvasGroup>().alpha = 0.1f;
            item.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    /* Enable button, textbox, and other elements */
    public void EnableElements()
    {
        foreach (var item in elements)
        {
            item.GetComponent<CanvasGroup>().alpha = 1f;
            item.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    private void GetScores()
    {
        if (scoreState == INIT)
        {
            // The state is set to 0 before the request goes out, so Update keeps polling from the
            // next frame.
            scoreState = 0;

            if (isHighScoresRequest)
            {
                // The all-games request dims the elements; step 1 enables them again.
                DisableElements();
                apiManager.GetComponent<APIManager>().GetHighScores();
                return;
            }

            apiManager.GetComponent<APIManager>().GetGameScores(gameID);
            return;
        }
    
        if (scoreState == 0)
        {
            // 0 = requesting, 1 = complete
            if (apiManager.GetComponent<APIManager>().isScoresRequest == false)
            {
                scoreState = 1;
            }

            return;
        }

        if(scoreState == 1)
        {
            // The all-games path ends in ToggleAlpha, which resets the score and nickname columns
            // and sorts by title.
            if (isHighScoresRequest)
            {
                EnableElements();
                ToggleAlpha();
            }
            else
            {
                xmlHighScores = apiManager.GetComponent<APIManager>().xmlHighScores;

                XPathNavigator navi = xmlHighScores.CreateNavigator();
                // gameID is placed into the predicate; for example 7 gives
                // //games/game[@id='7']/score.
                XPathExpression querry = navi.Compile($"//games/game[@id='" + gameID + "']/score");
                // Ranked by each score node's own value, best first.
                querry.AddSort(".", XmlSortOrder.Descending, XmlCaseOrder.None, "", XmlDataType.Number);
                LoadGameList(navi.Select(querry));
            }

            // Back to INIT, so Update stops calling GetScores until the next request.
            scoreState = INIT;
        }
    }

    private void SetRowColor(GameObject obj, Color c)
    {
        // Colours up to the first four text fields. The bounds check covers games rows, which have
        // only three.
        for (int i = 0; i < 4; i++)
        {
            if (i < obj.GetComponentsInChildren<TMP_Text>().Length)
            {
                obj.GetComponentsInChildren<TMP_Text>()[i].color = c;
            }
        }
    }

    private void ResetTitle()
    {
        GameObject arrow = header.transform.Find("SortArrow1").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        // Restores the starting direction, so the next ToggleAlpha flips to ascending.
        isTitleASC = false;
    }

    private void ResetScore()
    {
        GameObject arrow = header.transform.Find("SortArrow2").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        isScoreASC = true;
    }

    private void ResetNickname()
    {
        GameObject arrow = header.transform.Find("SortArrow3").gameObject;
        arrow.GetComponent<CanvasGroup>().alpha = 0;
        arrow.GetComponent<Image>().sprite = arrowUp;
        isNicknameASC = false;
    }
}
