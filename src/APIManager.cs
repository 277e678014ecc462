/*
 * Runs Unity web requests against the REST endpoints under BKResources.server and stores their
 * results on the component for other scripts to read. Each public method raises a busy flag
 * (isRESTRequest, isNicknameRequest, isSubmitRequest or isScoresRequest) and starts a coroutine;
 * the coroutine clears that flag when it ends, including on failure, so callers poll the flag and
 * then read response, uploaded, xmlHighScores or xmlPlayerScores. Score responses arrive as JSON,
 * are read through the JSON-to-XML reader, and are rebuilt as <games><game id title><score
 * nickname date initials>value</score></game></games>, with titles taken from hssTable.
 * GetGameScores expects GetHighScores to have filled xmlHighScores first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using UnityEngine;
using UnityEngine.Networking;

public class APIManager : MonoBehaviour
{
    /// <summary>
    /// Must carry a ConfigManager component; the coroutines read cex, nickname, profile and filter
    /// settings from it and write the nickname back to it.
    /// </summary>
    public GameObject configManager;
    readonly string prefix = BKResources.server.Split("://")[0] + "://";
    readonly string restURL = BKResources.server.Split("://")[1];
    readonly string restSubmitURI = "/wp-json/cm/v2/submit";
    readonly string restAliasURI = "/wp-json/cm/v2/alias";
    readonly string restAddAliasURI = "/wp-json/cm/v2/add/alias";
    readonly string restDelAliasURI = "/wp-json/cm/v2/delete/alias";
    readonly string restGetAliasURI = "/wp-json/cm/v2/aliases";
    readonly string restNickURI = "/wp-json/cm/v1/nick";
    readonly string restScoresURI = "/wp-json/cm/v2/scores";
    readonly string restScoreURI = "/wp-json/cm/v2/score";
    readonly string restBitkitURI = "/wp-json/cm/v2/bitkit";
    readonly string restInitialsURI = "/wp-json/cm/v2/initials";
    readonly string restRegisterURI = "/wp-json/cm/v2/regBK2";
    /// <summary>
    /// Created in Awake and used to look up each game's title and "app" attribute by numeric id
    /// when score documents are built.
    /// </summary>
    public HSSTable hssTable { get; internal set; }
    public XmlDocument XmlScores { get; set; }
    public XmlDocument xmlHighScores { get; internal set; }
    public XmlDocument xmlPlayerScores { get; internal set; }
    /// <summary>
    /// The same flag is shared by all the alias, bitkit and initials calls, and they all write
    /// response, so start one of them at a time and read response only after the flag is false
    /// again.
    /// </summary>
    public bool isRESTRequest { get; internal set; }
    public bool isNicknameRequest { get; internal set; }
    public bool isSubmitRequest { get; internal set; }
    public bool isScoresRequest { get; internal set; }

    public string response { get; internal set; }

    /// <summary>
    /// Counts score uploads that returned success in the current UploadScores run; it is reset to 0
    /// when a run starts.
    /// </summary>
    public int uploaded { get; internal set; }

    public void Awake()
    {
        hssTable = new HSSTable();
    }

    /// <summary>
    /// Like the other one-line starters below, this appends the arguments as path segments to a GET
    /// URI, so the server sees them as "/serial/cex" after the endpoint path.
    /// </summary>
    public void RegisterBitKit(string serial, string cex)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restRegisterURI + "/" + serial + "/" + cex));
    }

    public void GetBitkit(string pin)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restBitkitURI + "/" + pin));
    }

    public void CheckAlias(string alias)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restAliasURI + "/" + alias));
    }

    public void GetAlias(string alias)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restGetAliasURI + "/" + alias));
    }

    public void DeleteAlias(string alias)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restDelAliasURI + "/" + alias));
    }

    public void AddAlias(string alias)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restAddAliasURI + "/" + alias));
    }

    public void GetInitials(string nick)
    {
        isRESTRequest = true;
        StartCoroutine(DoRequestREST(restInitialsURI + "/" + nick));
    }

    /// <summary>
    /// Shared GET for the simple endpoints: response is emptied only after the request completes,
    /// so it holds the previous value while the flag is true, and stays empty when the request
    /// fails.
    /// </summary>
    IEnumerator DoRequestREST(string reqURI)
    {
        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + reqURI);

        yield return req.SendWebRequest();

        response = string.Empty;
        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            response = req.downloadHandler.text;
        }
        isRESTRequest = false;
        yield break;
    }

    public void CheckNickname()
    {
        isNicknameRequest = true;
        StartCoroutine(CheckNicknameREST());
    }

    /// <summary>
    /// Fetches the nickname stored on the server for this device's cex and writes it into
    /// ConfigManager.
    /// </summary>
    IEnumerator CheckNicknameREST()
    {
        string cex = configManager.GetComponent<ConfigManager>().cex;

        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + restNickURI + "/" + cex);
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            // The body is compared as a JSON string literal including its quotes; these two
            // replies mean no nickname, so an empty one is stored and the reply is kept in
            // response for the caller.
            if (req.downloadHandler.text.Equals("\"OK\"") || req.downloadHandler.text.Equals("\"Bitkit ID not found\""))
            {
                configManager.GetComponent<ConfigManager>().SetNickname(string.Empty);
                response = req.downloadHandler.text;
            }
            else
            {
                // Any other reply is taken as the nickname itself, with its JSON quotes stripped.
                // On a failed request neither the nickname nor response is changed.
                configManager.GetComponent<ConfigManager>().SetNickname(req.downloadHandler.text.Replace("\"", ""));
            }
        }
        isNicknameRequest = false;
        yield break;
    }

    public void SetNickname(string nick)
    {
        isNicknameRequest = true;
        StartCoroutine(SetNicknameREST(nick));
    }

    /// <summary>
    /// Asks the server to assign nick to this cex; only the exact reply "OK" (with JSON quotes)
    /// stores nick locally.
    /// </summary>
    IEnumerator SetNicknameREST(string nick)
    {
        string cex = configManager.GetComponent<ConfigManager>().cex;

        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + "/" + restNickURI + "/" + nick + "/" + cex);
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            // Any other successful reply clears the local nickname and leaves the server's text in
            // response for display.
            if (!req.downloadHandler.text.Equals("\"OK\""))
            {
                configManager.GetComponent<ConfigManager>().SetNickname(string.Empty);
                response = req.downloadHandler.text;
            }
            else
            {
                configManager.GetComponent<ConfigManager>().SetNickname(nick);
            }
        }
        isNicknameRequest = false;
        yield break;
    }

    public void UploadScores(XmlDocument xmlScoreList)
    {
        isSubmitRequest = true;
        uploaded = 0;
        StartCoroutine(UploadScoresREST(xmlScoreList));
    }

    /// <summary>
    /// Submits each game one request at a time, waiting for each before starting the next, and
    /// counts successes in uploaded.
    /// </summary>
    IEnumerator UploadScoresREST(XmlDocument xmlScoreList)
    {
        XmlNodeList xmlGames = xmlScoreList.SelectNodes("//games/game");

        Debug.Log(xmlScoreList.OuterXml);

        foreach (XmlNode game in xmlGames)
        {
            // Games marked with upload="0" are skipped; every other game is sent, using the
            // element's text as the score.
            if (game.Attributes["upload"].Value != "0")
            {
                string romid = game.Attributes["id"].Value;
                string initials = game.Attributes["initials"].Value;
                string score = game.InnerText;
                string cex = configManager.GetComponent<ConfigManager>().cex;

                // Declared outside a using block because it is assigned in two branches, so it is
                // disposed explicitly after each result is handled.
                UnityWebRequest req;
                // With no initials the URI ends .../romid/score/cex; otherwise initials are
                // inserted before cex as an extra segment.
                if (initials.Equals(string.Empty))
                {
                    req = UnityWebRequest.Get(prefix + restURL + "/" + restSubmitURI + "/" + romid + "/" + score + "/" + cex);
                }
                else
                {
                    req = UnityWebRequest.Get(prefix + restURL + "/" + restSubmitURI + "/" + romid + "/" + score + "/" + initials + "/" + cex);
                }
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log(req.url + "\n" + req.error);
                }
                else
                {
                    uploaded++;
                }
                req.Dispose();
            }
        }
        isSubmitRequest = false;
        yield break;
    }

    public void GetHighScores()
    {
        isScoresRequest = true;
        StartCoroutine(GetHighScoresREST());
    }

    /// <summary>
    /// Loads the full high-score list and replaces xmlHighScores with a fresh document on success;
    /// on a network or parse failure the previous document is kept.
    /// </summary>
    IEnumerator GetHighScoresREST()
    {
        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + restScoresURI);
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            XmlDocument xmlDoc = new XmlDocument();
            // The JSON-to-XML reader maps the top-level value to <root> and each array element to
            // <item>, which is why the paths below read root/item/games/item.
            XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(req.downloadHandler.text), new XmlDictionaryReaderQuotas());
            try { xmlDoc.Load(jsonReader); }
            catch (System.Exception e) { Debug.Log(req.url + "\n" + e.Message); isScoresRequest = false; yield break; }
            xmlHighScores = new XmlDocument();
            XmlElement newGamesRoot = xmlHighScores.CreateElement("games");

            XmlNodeList xmlGames = xmlDoc.SelectNodes("//root/item/games/item");
            foreach (XmlNode jsongame in xmlGames)
            {
                string romid = jsongame.SelectSingleNode("id").InnerText;
                /* filter apps */
                if (!hssTable.GetGameByID(int.Parse(romid)).Attributes["app"].Value.Equals("0"))
                {
                    XmlElement newGame = xmlHighScores.CreateElement("game");
                    XmlAttribute newID = xmlHighScores.CreateAttribute("id");
                    XmlAttribute newTitle = xmlHighScores.CreateAttribute("title");
                    newID.Value = romid;
                    newTitle.Value = hssTable.GetGameByID(int.Parse(newID.Value)).Attributes["title"].Value;
                    newGame.Attributes.Append(newID);
                    newGame.Attributes.Append(newTitle);
                    newGamesRoot.AppendChild(newGame);


                    // Every score the server lists for the game is copied in server order, with
                    // nick renamed to the nickname attribute.
                    XmlNodeList xmlGameScores = jsongame.SelectNodes("scores/item");
                    foreach (XmlNode score in xmlGameScores)
                    {
                        XmlElement newScore = xmlHighScores.CreateElement("score");
                        XmlAttribute newNickname = xmlHighScores.CreateAttribute("nickname");
                        XmlAttribute newInitials = xmlHighScores.CreateAttribute("initials");
                        XmlAttribute newDate = xmlHighScores.CreateAttribute("date");
                        newNickname.Value = score.SelectSingleNode("nick").InnerText;
                        newDate.Value = score.SelectSingleNode("date").InnerText;
                        newInitials.Value = score.SelectSingleNode("initials").InnerText;
                        newScore.Attributes.Append(newNickname);
                        newScore.Attributes.Append(newDate);
                        newScore.Attributes.Append(newInitials);
                        newScore.InnerText = score.SelectSingleNode("score").InnerText;
                        newGame.AppendChild(newScore);
                    }
                }
            }

            // The root is attached only after all games are built, so readers see either the old
            // document or a complete new one.
            xmlHighScores.AppendChild(newGamesRoot);
        }
        isScoresRequest = false;
        yield break;
    }

    public void GetGameScores(int romid)
    {
        isScoresRequest = true;
        StartCoroutine(GetGameScoresREST(romid));
    }

    /// <summary>
    /// Fetches the scores of one game and splices them into the matching game in xmlHighScores,
    /// which must already contain that id.
    /// </summary>
    IEnumerator GetGameScoresREST(int romid)
    {
        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + restScoreURI + "/" + romid.ToString());
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(req.downloadHandler.text), new XmlDictionaryReaderQuotas());
            try { xmlDoc.Load(jsonReader); }
            catch (System.Exception e) { Debug.Log(req.url + "\n" + e.Message); isScoresRequest = false; yield break; }
            XmlNode jsonGame = xmlDoc.SelectSingleNode("//root/item/games/item");
            XmlNode game = xmlHighScores.SelectSingleNode("//games/game[@id='" + romid + "']");
            // The list is replaced only when the game currently holds exactly one score: that
            // entry is removed and all scores from this response are appended, so a game already
            // expanded or empty stays as it is.
            if (game.SelectNodes("score").Count == 1)
            {
                game.RemoveChild(game.SelectSingleNode("score"));
                XmlNodeList xmlGameScores = jsonGame.SelectNodes("scores/item");
                foreach (XmlNode score in xmlGameScores)
                {
                    XmlElement newScore = xmlHighScores.CreateElement("score");
                    XmlAttribute newNickname = xmlHighScores.CreateAttribute("nickname");
                    XmlAttribute newInitials = xmlHighScores.CreateAttribute("initials");
                    XmlAttribute newDate = xmlHighScores.CreateAttribute("date");
                    newNickname.Value = score.SelectSingleNode("nick").InnerText;
                    newDate.Value = score.SelectSingleNode("date").InnerText;
                    newInitials.Value = score.SelectSingleNode("initials").InnerText;
                    newScore.Attributes.Append(newNickname);
                    newScore.Attributes.Append(newDate);
                    newScore.Attributes.Append(newInitials);
                    newScore.InnerText = score.SelectSingleNode("score").InnerText;
                    game.AppendChild(newScore);
                }
            }
        }
        isScoresRequest = false;
        yield break;
    }

    public void GetPlayerScores(bool forceBitkit)
    {
        isScoresRequest = true;
        if (forceBitkit)
        {
            StartCoroutine(GetPlayerScoresREST(configManager.GetComponent<ConfigManager>().nickname, false));
        }
        else
        {
            StartCoroutine(GetPlayerScoresREST(configManager.GetComponent<ConfigManager>().GetProfileName(), configManager.GetComponent<ConfigManager>().isProfileAlias));
        }
    }

    /// <summary>
    /// Builds the player's filtered score query and keeps only the best score per game in
    /// xmlPlayerScores.
    /// </summary>
    IEnumerator GetPlayerScoresREST(string name, bool isProfileAlias)
    {
        string playerbk = string.Empty;
        // Names that are not profile aliases are queried under the extra "/bitkit" path segment.
        if (!isProfileAlias)
            playerbk = "/bitkit";

        /* filter by initials - if suplied */
        string initials = configManager.GetComponent<ConfigManager>().GetInitials();
        int filterVerb = configManager.GetComponent<ConfigManager>().GetFilterVerb();
        // Filter verb 0 appends ":ALL" or ":" plus the initials, verb 1 appends ":1" plus initials
        // only when initials exist, and any other verb appends ":NONE" or ":2" plus initials; for
        // example name "bob", verb 2 and initials "ABC" give ".../scores/bitkit/bob:2ABC" when the
        // name is not an alias.
        if (filterVerb == 0)
        {
            if (initials.Equals(string.Empty))
                name = name + ":ALL";
            else
                name = name + ":" + initials;
        }
        else if (filterVerb == 1)
        {
            if (!initials.Equals(string.Empty))
                name = name + ":1" + initials;
        }
        else
        {
            if (initials.Equals(string.Empty))
                name = name + ":NONE";
            else
                name = name + ":2" + initials;
        }

        using UnityWebRequest req = UnityWebRequest.Get(prefix + restURL + restScoresURI + playerbk + "/" + name);
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(req.url + "\n" + req.error);
        }
        else
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(req.downloadHandler.text), new XmlDictionaryReaderQuotas());
            try { xmlDoc.Load(jsonReader); }
            catch (System.Exception e) { Debug.Log(req.url + "\n" + e.Message); isScoresRequest = false; yield break; }
            xmlPlayerScores = new XmlDocument();
            XmlElement newGamesRoot = xmlPlayerScores.CreateElement("games");

            XmlNodeList xmlGames = xmlDoc.SelectNodes("//root/item/games/item");
            foreach (XmlNode jsongame in xmlGames)
            {
                // Every game in the reply gets a game element, even when no score is kept for it
                // below.
                XmlElement newGame = xmlPlayerScores.CreateElement("game");
                XmlAttribute newID = xmlPlayerScores.CreateAttribute("id");
                XmlAttribute newTitle = xmlPlayerScores.CreateAttribute("title");
                newID.Value = jsongame.SelectSingleNode("id").InnerText;
                newTitle.Value = hssTable.GetGameByID(int.Parse(newID.Value)).Attributes["title"].Value;
                newGame.Attributes.Append(newID);
                newGame.Attributes.Append(newTitle);
                newGamesRoot.AppendChild(newGame);


                XmlNodeList xmlGameScores = jsongame.SelectNodes("scores/item");
                // Starting at 0 means only positive scores can be chosen; strict ">" keeps the
                // first of equal scores, so "500", "abc", "700", "700" selects the first 700.
                int max_score = 0;
                XmlNode max_score_node = null;
                foreach (XmlNode score in xmlGameScores)
                {
                    try
                    {
                        // Text that is not a whole number within int range throws; it is caught,
                        // logged and that entry is skipped without stopping the loop.
                        int this_score = int.Parse(score.SelectSingleNode("score").InnerText);
                        if (this_score > max_score)
                        {
                            max_score = this_score;
                            max_score_node = score;
                        }

                    }
                    catch (System.Exception e)
                    {
                        Debug.Log("Score parse failed: " + score.SelectSingleNode("score").InnerText + " = " + e);
                    }
                }
                /* skip zero scores */
                if (max_score > 0)
                {
                    XmlElement newScore = xmlPlayerScores.CreateElement("score");
                    XmlAttribute newNickname = xmlPlayerScores.CreateAttribute("nickname");
                    XmlAttribute newInitials = xmlPlayerScores.CreateAttribute("initials");
                    XmlAttribute newDate = xmlPlayerScores.CreateAttribute("date");
                    newNickname.Value = max_score_node.SelectSingleNode("nick").InnerText;
                    newDate.Value = max_score_node.SelectSingleNode("date").InnerText;
                    newInitials.Value = max_score_node.SelectSingleNode("initials").InnerText;
                    newScore.Attributes.Append(newNickname);
                    newScore.Attributes.Append(newDate);
                    newScore.Attributes.Append(newInitials);
                    newScore.InnerText = max_score_node.SelectSingleNode("score").InnerText;
                    newGame.AppendChild(newScore);
                }
            }


            // As with high scores, the root is attached after every game has been built; on
            // failure the old xmlPlayerScores stays in place.
            xmlPlayerScores.AppendChild(newGamesRoot);

        }
        isScoresRequest = false;
        yield break;
    }
}
