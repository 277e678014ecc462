/*
 * Builds the upload list from the API manager's XmlScores. A game is listed only if the player has
 * no stored best for it in xmlPlayerScores, or if its score is higher. A listed game is marked for
 * upload by setting its upload attribute to "1", unless its "id-score" key is in the config's
 * exclude list, in which case the row is dimmed. ToggleGame switches a row between included and
 * excluded and updates the attribute, the config excludes and the submit button. Initials go into
 * the game element's initials attribute, and every row is matched to its game by the displayed
 * title.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Xml;
using System;
using TMPro;

public class ScoresPanel : MonoBehaviour
{
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject uploaderInterface;
    public GameObject initialsPanel;
    public List<GameObject> gamesButtons = new List<GameObject>();
    /// <summary>
    /// Set by LoadList. ToggleGame and SubmitInitials then edit the attributes of its game
    /// elements.
    /// </summary>
    public XmlDocument xmlScores { get; internal set; }

    /// <summary>
    /// Set by SelectGame. ToggleGame and SubmitInitials read it, so a row must be selected first.
    /// </summary>
    private GameObject selected;
    private const string strInitialsError = "Only 1-3 alpha chars allowed";

    /* Generate the Game Scores list */
    public void LoadList()
    {
        // Destroy all buttons first
        foreach (GameObject button in gamesButtons)
        {
            UnityEngine.Object.Destroy(button);
        }

        gamesButtons.Clear(); // clear list
        var prefab = GameObject.Find("ScorePrefab");
        var panel = GameObject.Find("ScoreButtons");
        XmlDocument xmlPlayerScores = apiManager.GetComponent<APIManager>().xmlPlayerScores;

        // Get all player scores
        xmlScores = apiManager.GetComponent<APIManager>().XmlScores;

        XmlNodeList node = xmlScores.SelectNodes("//games/game");
        Debug.Log(xmlScores.OuterXml);

        // Load high scores list
       foreach (XmlNode score in node)
        {
            string id = score.Attributes["id"].Value;
            string title = score.Attributes["title"].Value;
            // The player's stored best for the same id is the first score child of that game.
            XmlNode userScore = xmlPlayerScores.SelectSingleNode("//games/game[@id='" + id + "']/score[1]");

            try
            {
                int scoreHigh = 0;
                
                if(userScore != null)
                {
                    // Non-numeric text makes int.Parse throw, and the catch skips that game.
                    scoreHigh = int.Parse(userScore.InnerText); // high score               
                }                

                int scoreGame = int.Parse(score.InnerText); // game score 

                Debug.Log("SCORE1: " + scoreHigh + ", SCORE2: " + scoreGame);

                // Worked cases: best 5000 and game 4200 is not listed; game 6000 is listed. With
                // no stored best, the game is always listed.
                if (userScore == null|| scoreGame > scoreHigh)
                {
                    string scoreStr = scoreGame.ToString("n0");

                    // Instatiate the button and add it to list
                    GameObject obj = Instantiate(prefab);
                    obj.transform.SetParent(panel.transform, false);
                    obj.GetComponentsInChildren<TMP_Text>()[0].text = title;
                    obj.GetComponentsInChildren<TMP_Text>()[1].text = scoreStr;

                    // The key joins id and score, so id 12 with 6000 gives "12-6000", the same
                    // form ToggleGame builds.
                    if (!configManager.GetComponent<ConfigManager>().IsExcluded(id+"-"+score.InnerText))
                    {
                        // Only the value is set here, so the upload attribute must already exist
                        // on the element.
                        score.Attributes["upload"].Value = "1";
                    }
                    else
                    {
                        // An excluded row is still listed, but dimmed, and its upload attribute is
                        // left unchanged.
                        ExcludeScore(obj);
                    }
                    
                    gamesButtons.Add(obj);
                }
            }
            catch(Exception e)
            {
                Debug.Log("Score parse failed: " + title + ":" + score.InnerText + " = " + e.ToString());
            }
        }

       // Fix excludes list if more scores have been played
       List<string> excludes = new List<string>();

       foreach (var item in configManager.GetComponent<ConfigManager>().GetExcludes())
       {
            // ids[0] is the game id and ids[1] the excluded score. The score is compared with the
            // game's current text as a string, so "12-6000" is stale once game 12 holds 6500.
            string[] ids = item.Split('-');
            XmlNode node1 = xmlScores.SelectSingleNode("//games/game[@id='" + ids[0] + "']");
            
            if(node1 == null || !node1.InnerText.Equals(ids[1]))
            {
                excludes.Add(item);
            }
       }

       // The stale keys are passed with false, the same flag ToggleGame sends when a row is
       // included again.
       configManager.GetComponent<ConfigManager>().ToggleExcludes(excludes, false);
    }

    /* Button selection event */
    public void SelectGame(GameObject obj)
    {
        if (selected != null)
        {
            // Hides the previous row's close button.
            selected.transform.Find("ButtonClose").gameObject.SetActive(false);

            // Hide Initials prompt if available
            GameObject InitialsLabel = selected.transform.Find("Initials").gameObject;
            
            // Italic marks the initials placeholder prompt. Only that prompt is hidden; real
            // initials, set to Normal style, stay visible.
            if (InitialsLabel.GetComponent<TMP_Text>().fontStyle == FontStyles.Italic)
            {
                InitialsLabel.SetActive(false);
            }
        }

        obj.transform.Find("ButtonClose").gameObject.SetActive(true);
        obj.transform.Find("Initials").gameObject.SetActive(true);
        selected = obj;
    }

    /* Toggle selected game upload eligibility */
    public void ToggleGame()
    {
        GameObject buttonClose = selected.transform.Find("ButtonClose").gameObject;
        // The state is read back from the close button's alpha: exactly 0.4 means excluded and
        // flips to 1, and any other value flips to 0.4.
        float alpha = buttonClose.GetComponent<Button>().image.color.a == 0.4f ? 1f : 0.4f;
        buttonClose.GetComponent<Button>().image.color = new Color(1f, 1f, 1f, alpha);
        selected.GetComponentsInChildren<TMP_Text>()[0].alpha = alpha;
        selected.GetComponentsInChildren<TMP_Text>()[1].alpha = alpha;

        // The selected row's title finds its game element; the first title match wins.
        XmlNode node = xmlScores.SelectNodes("//games/game").Cast<XmlElement>().First(g => g.GetAttribute("title") == selected.GetComponentsInChildren<TMP_Text>()[0].text);
        node.Attributes["upload"].Value = alpha == 1f ? "1" : "0";

        // Builds the same "id-score" key that LoadList checks.
        string excludeStr = node.Attributes["id"].Value + "-" + node.InnerText;

        // True adds the exclusion; false removes it.
        configManager.GetComponent<ConfigManager>().ToggleExclude(excludeStr, alpha == 1f ? false : true);

        // Check for empty score list
        if (xmlScores.SelectNodes("//games/game[@upload='1']").Count == 0)
        {
            uploaderInterface.GetComponent<UploaderInterface>().EnableSubmit(false);
        }
        else
        {
            uploaderInterface.GetComponent<UploaderInterface>().EnableSubmit(true);
        }
    }

    public void ExcludeScore(GameObject _selected)
    {
        // Uses the same 0.4 alpha as ToggleGame, so toggling such a row later includes it again.
        _selected.transform.Find("ButtonClose").gameObject.GetComponent<Button>().image.color = new Color(1f, 1f, 1f, 0.4f); ;
        _selected.GetComponentsInChildren<TMP_Text>()[0].alpha = 0.4f;
        _selected.GetComponentsInChildren<TMP_Text>()[1].alpha = 0.4f;
    }

    /* Set Initials */
    public void SetIntials(GameObject obj)
    {
        // The field is prefilled only with real initials, never with the italic prompt.
        if(obj.GetComponent<TMP_Text>().fontStyle != FontStyles.Italic)
        {
            initialsPanel.GetComponentInChildren<TMP_InputField>().text = obj.GetComponent<TMP_Text>().text;
        }
        else
        {
            initialsPanel.GetComponentInChildren<TMP_InputField>().text = string.Empty;
        }

        // Dims this panel while the initials dialog is open; a valid submit restores it.
        gameObject.transform.GetComponent<CanvasGroup>().alpha = 0.1f;
        initialsPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    /* Submit initials */
    public void SubmitInitials(GameObject obj)
    {
        string initials = obj.GetComponent<TMP_InputField>().text;

        // Check legit initials
        if (initials.Length > 0 && initials.Length < 4 && System.Text.RegularExpressions.Regex.IsMatch(initials, "^[a-zA-Z]*$"))
            {
                // Accepted input is 1 to 3 ASCII letters. For example "AB" passes, while "A1" and
                // "ABCD" fail. The regex alone would accept an empty string, but the length check
                // rejects it.
                XmlNode node = xmlScores.SelectNodes("//games/game").Cast<XmlElement>().First(g => g.GetAttribute("title") == selected.GetComponentsInChildren<TMP_Text>()[0].text);
                // Written into the game element's existing initials attribute.
                node.Attributes["initials"].Value = initials;

                gameObject.transform.GetComponent<CanvasGroup>().alpha = 1f;
                initialsPanel.GetComponent<Animator>().SetBool("isHidden", true);

                // Update view
                selected.transform.Find("Initials").GetComponent<TMP_Text>().text = initials;
                // Normal style marks the label as real initials, so SelectGame stops hiding it.
                selected.transform.Find("Initials").GetComponent<TMP_Text>().fontStyle = FontStyles.Normal;
                selected.transform.Find("Initials").GetComponent<TMP_Text>().color = configManager.GetComponent<ConfigManager>().textColor;
        }
        else
        {
            // On failure the dialog stays open and the error goes to its second text field.
            initialsPanel.GetComponentsInChildren<TMP_Text>()[1].text = strInitialsError;
        }
    }
}
