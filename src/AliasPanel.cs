/*
 * Manages a panel where bitkits are grouped under aliases and kept in step with a REST service
 * through APIManager. aliasTable maps each bitkit name to its alias and aliasCount counts the
 * bitkits per alias, so an alias button is destroyed once its last bitkit leaves it. Each server
 * operation (adding an alias, loading aliases, saving, finding a bitkit by pin, loading initials)
 * is a state machine: a public call enters its INIT case, and Update runs the later cases, which
 * send one request, wait for isRESTRequest to clear and then read response. A panel named
 * "SettingsPanel" shows read-only buttons, a "No Alias" group, the current profile selection and
 * an initials filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AliasPanel : MonoBehaviour
{
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject nickPanel;
    public GameObject pinPanel;
    public GameObject bitkitList;
    public GameObject aliasList;
    public GameObject toggle;

    /// <summary>
    /// Buttons created here, kept so they can be found by their label text and destroyed on reload.
    /// </summary>
    private List<GameObject> bitkitButtons = new List<GameObject>();
    private List<GameObject> aliasButtons = new List<GameObject>();
    /// <summary>
    /// Key is the bitkit name and value is its alias label. A bitkit has at most one alias, while
    /// an alias may group many bitkits.
    /// </summary>
    private Dictionary<string, string> aliasTable = new Dictionary<string, string>();
    /// <summary>
    /// Alias label to the number of bitkits in aliasTable that use it; PruneAlias drops the entry
    /// and the button at zero.
    /// </summary>
    private Dictionary<string, int> aliasCount = new Dictionary<string, int>();

    private GameObject bitkit;
    private GameObject selected;

    private const int INIT = -1;
    /// <summary>
    /// Each state field holds the next case to run. INIT means idle, and Update calls the matching
    /// method only while the field is not INIT.
    /// </summary>
    private int aliasState = INIT;
    private int loadState = INIT;
    private int saveState = INIT;
    private int bitkitState = INIT;
    private int initialState = INIT;
    /// <summary>
    /// These indices are post-incremented when a request is sent, so they equal the list count once
    /// the last response has been handled.
    /// </summary>
    private int aliasIndex;
    private int bitkitIndex;
    private string aliasName = string.Empty;
    private string pin = string.Empty;
    private List<string> bitkits = new List<string>();
    /// <summary>
    /// Bitkits for which the alias lookup returned nothing.
    /// </summary>
    private List<string> bitkitSolo = new List<string>();
    /// <summary>
    /// "alias:bitkit" strings as loaded from the server, with quotes removed. SaveAliases turns
    /// this list into the pairs still to be added.
    /// </summary>
    private List<string> aliasPairs = new List<string>();
    /// <summary>
    /// Loaded pairs that no longer match aliasTable, to be deleted on save.
    /// </summary>
    private List<string> aliasOrphans = new List<string>();
    /// <summary>
    /// Distinct initials gathered across all bitkits. After loading, index 0 holds a " * "
    /// placeholder.
    /// </summary>
    private List<string> initials = new List<string>();
    
    private readonly string strAliasError1 = "Duplicate Alias name, please try again";
    private readonly string strAliasError2 = "Only 3-15 alphanumeric chars allowed";
    private readonly string strAliasError3 = "Alias is already taken, please try again";
    private readonly string strAliasError4 = "Bitkit exists w/ name, connect to app first";
    private readonly string strPinError1 = "Pin Number must be 5 digits";
    private readonly string strPinError2 = "Invalid pin number, BitKit not found";
    private readonly string strPinError3 = "Bitkit has already been added";
    
    void Update()
    {
        if (aliasState != INIT)
        {
            AddAlias(bitkit);
        }
        if (loadState != INIT)
        {
            LoadAliases();
        }
        if (saveState != INIT)
        {
            SaveAliases();
        }
        if (bitkitState != INIT)
        {
            GetBitkit();
        }
        if (initialState != INIT)
        {
            LoadInitials();
        }
    }

    public void Init()
    {
        // The lists are cleared so that opening the panel again does not add to old entries.
        // Loading only starts when ConfigManager has at least one bitkit.
        bitkits.Clear();
        bitkitSolo.Clear();
        aliasPairs.Clear();
        aliasOrphans.Clear();
        aliasTable.Clear();
        aliasCount.Clear();
        if (configManager.GetComponent<ConfigManager>().GetBitkits().Count > 0)
        {
            LoadBitkits();
            LoadAliases();
        }
        if (transform.name.Equals("SettingsPanel"))
        {
            // The filter toggle stays locked on the settings panel until LoadInitials fills its
            // dropdowns.
            toggle.GetComponent<CanvasGroup>().interactable = false;
        }
    }
    
    public void SaveDialog()
    {
        transform.parent.GetComponent<ProfileInterface>().SetProfileAlias(selected);
        transform.parent.GetComponent<ProfileInterface>().CloseDialog(transform.gameObject);
    }
    
    public void CancelDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        // Which child is made fully visible again depends on this panel's own name.
        if (transform.name.Equals("AliasesPanel"))
        {
            transform.Find("AliasPanel").GetComponent<CanvasGroup>().alpha = 1f;
        }
        else
        {
            transform.Find("FilterPanel").GetComponent<CanvasGroup>().alpha = 1f;
        }
    }
    
    public void SubmitPin(GameObject obj)
    {
        pin = obj.GetComponent<TMP_InputField>().text;
        // A pin of any length other than five characters shows the length error and sends no
        // request.
        if (pin.Length != 5)
        {
            pinPanel.GetComponentsInChildren<TMP_Text>()[1].text = strPinError1;
        }
        else
        {
            // With bitkitState at INIT this call only moves it to 0; Update sends the lookup on a
            // later frame.
            GetBitkit();
        }
    }

    public void ClickAlias(GameObject obj)
    {
        selected = obj;
    }
    
    public void SubmitAlias(GameObject obj)
    {
        string alias = obj.GetComponent<TMP_InputField>().text;
        bool regex = System.Text.RegularExpressions.Regex.IsMatch(alias, @"^[a-zA-Z0-9]*$");
        // Accepts 3–15 ASCII letters or digits that are not already an alias in aliasTable. For
        // example, "ab" fails on length and "my_kit" fails the pattern. On success the server
        // check is sent, and aliasState 0 lets Update poll for its answer.
        if (alias.Length > 2 && alias.Length < 16 && regex && !aliasTable.ContainsValue(alias))
        {
            aliasName = alias;
            transform.parent.gameObject.GetComponent<ProfileInterface>().CloseDialog(nickPanel);
            apiManager.GetComponent<APIManager>().CheckAlias(alias);
            aliasState = 0;
        }
        else
        {
            GameObject nickError = nickPanel.transform.GetChild(0).transform.Find("NickErrorText").gameObject;
            // The duplicate message takes precedence, even when the name also breaks the format
            // rule.
            if (aliasTable.ContainsValue(alias))
            {
                nickError.GetComponentInChildren<TMP_Text>().text = strAliasError1;
            }
            else
            {
                nickError.GetComponentInChildren<TMP_Text>().text = strAliasError2;
            }
        }
    }

    public void AddAlias(GameObject obj)
    {
        GameObject nickError = nickPanel.transform.GetChild(0).transform.Find("NickErrorText").gameObject;
        switch (aliasState)
        {
            // Entered from a bitkit button's click. The dialog is prefilled with the bitkit's own
            // label unless that label is already used as an alias, and the button is kept in
            // bitkit for the later cases.
            case INIT:
                string nick = obj.GetComponentInChildren<TMP_Text>().text;
                if (!aliasTable.ContainsValue(nick))
                {
                    nickPanel.GetComponentInChildren<TMP_InputField>().text = nick;
                }
                nickError.GetComponentInChildren<TMP_Text>().text = string.Empty;
                transform.parent.gameObject.GetComponent<ProfileInterface>().OpenDialog(nickPanel);
                bitkit = obj;
            break;
            case 0:
                // Waits for the CheckAlias request sent by SubmitAlias to finish.
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    aliasState = 1;
                }
            break;
            case 1:
                string resp = apiManager.GetComponent<APIManager>().response;
                // Reset before branching, so a rejection leaves the machine idle with the dialog
                // reopened for another attempt.
                aliasState = INIT;
                // && binds tighter than ||. The alias is accepted when the response is exactly
                // "OK" in quotes, or when it says "Bitkit exists" and aliasName is the label of a
                // bitkit listed here.
                if (resp.Equals("\"OK\"") || resp.Contains("Bitkit exists") && (FindBitkit(aliasName) != null))
                {
                    // SubmitAlias already rejected labels present in aliasTable, so a fresh button
                    // is cloned from the scene object named AliasPrefab.
                    GameObject aliasButton = Instantiate(GameObject.Find("AliasPrefab"));
                    aliasButton.transform.SetParent(aliasList.transform, false);
                    aliasButton.GetComponentInChildren<TMP_Text>().text = aliasName;
                    aliasButtons.Add(aliasButton);
                    AddAlias(bitkit.GetComponentInChildren<TMP_Text>().text, aliasButton);
                }
                else
                {
                    if (resp.Contains("Bitkit exists"))
                    {
                        nickError.GetComponentInChildren<TMP_Text>().text = strAliasError4;
                    } 
                    else
                    {
                        nickError.GetComponentInChildren<TMP_Text>().text = strAliasError3;
                    }
                    transform.parent.gameObject.GetComponent<ProfileInterface>().OpenDialog(nickPanel);
                }
            break;
        }
    }

    public void AddAlias(string nick, GameObject alias)
    {
        // MoveAlias first updates the table and counts. Each bitkit is then placed directly after
        // its alias button, so the most recently added bitkit of a group appears first under it.
        MoveAlias(nick, alias);
        GameObject bitkitButton = FindBitkit(nick);
            bitkitButton.transform.SetParent(aliasList.transform, false);
            bitkitButton.transform.SetSiblingIndex(alias.transform.GetSiblingIndex() + 1);
    }

    public void RemoveAlias(string nick)
    {
        // nick must be a key of aliasTable, or the indexer throws KeyNotFoundException. The bitkit
        // button goes back to bitkitList.
        string prev = aliasTable[nick];
        aliasCount[prev]--;
        aliasTable.Remove(nick);
        PruneAlias(prev);
        FindBitkit(nick).transform.SetParent(bitkitList.transform, false);
    }

    public void SaveAliases()
    {
        switch (saveState)
        {
            case INIT:
                // Diffs the loaded pairs against aliasTable. Example: loaded ["A:k1","A:k2"] with
                // table {k1:A, k2:B} gives orphan "A:k2". Of the remaining pairs, "A:k1" is
                // dropped as already on the server and "B:k2" is added, so aliasPairs ends as
                // ["B:k2"].
                aliasIndex = 0;
                foreach (string pair in aliasPairs)
                {
                    string[] kv = pair.Split(':');
                    if (!aliasTable.ContainsKey(kv[1]) || !aliasTable[kv[1]].Equals(kv[0]))
                    {
                        aliasOrphans.Add(pair);
                    }
                }
                foreach (string orphan in aliasOrphans)
                {
                    aliasPairs.Remove(orphan);
                }
                // A pair already present is unchanged on the server, so it is removed and only new
                // pairs are left to send.
                foreach (string key in aliasTable.Keys)
                {
                    string pair = aliasTable[key] + ":" + key;
                    if (!aliasPairs.Contains(pair))
                    {
                        aliasPairs.Add(pair);
                    } 
                    else
                    {
                        aliasPairs.Remove(pair);
                    }
                }
                saveState = 0;
            break;
            case 0:
                // With no pairs nothing is sent. Case 1 then sees aliasIndex 0 equal to a count of
                // 0 and moves straight on to the deletions.
                if (aliasPairs.Count > 0)
                {
                    apiManager.GetComponent<APIManager>().AddAlias(aliasPairs[aliasIndex++]);
                }
                saveState = 1;
            break;
            case 1:
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    // Cases 0 and 1 alternate, sending one request and waiting for it, until every
                    // pair has been sent.
                    if (aliasIndex == aliasPairs.Count)
                    {
                        aliasIndex = 0;
                        saveState = 2;
                    }
                    else
                    {
                        saveState = 0;
                    }
                }
            break;
            case 2:
                if (aliasOrphans.Count > 0)
                {
                    apiManager.GetComponent<APIManager>().DeleteAlias(aliasOrphans[aliasIndex++]);
                }
                saveState = 3;
            break;
            case 3:
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    if (aliasIndex == aliasOrphans.Count)
                    {
                        // After the last deletion has finished, the machine goes idle and the
                        // dialog closes. aliasOrphans is emptied by Init.
                        saveState = INIT;
                        transform.parent.GetComponent<ProfileInterface>().CloseDialog(transform.gameObject);
                    }
                    else
                    {
                        saveState = 2;
                    }
                }
            break;
        }
    }

    public void SetInitials(int val)
    {
        // val is the dropdown index. Index 0 is the " * " placeholder, sent as an empty string.
        // Other indices read initials directly, which lines up because the dropdown options were
        // built from that same list.
        if (val != 0)
        {
            string initials = this.initials[val];
            configManager.GetComponent<ConfigManager>().SetInitials(initials);
        }
        else
        {
            configManager.GetComponent<ConfigManager>().SetInitials(string.Empty);
        }
    }

    public void SetVerb(int val)
    {
        configManager.GetComponent<ConfigManager>().SetFilterVerb(val);
    }

    private void PruneAlias(string prev)
    {
        // Removed only when the count is exactly zero. Destroy takes effect at the end of the
        // frame, and FindAlias's null check then skips the destroyed button.
        if (aliasCount.ContainsKey(prev) && aliasCount[prev] == 0)
        {
            GameObject aliasButton = FindAlias(prev);
            if (aliasButton != null)
            {
                Destroy(aliasButton);
            }
            aliasCount.Remove(prev);
        }
    }

    private void MoveAlias(string nick, GameObject alias)
    {
        // The new alias is counted before the old one is decremented. Reassigning a bitkit to its
        // current alias therefore goes 1 → 2 → 1, never reaches zero and keeps the button.
        string text = alias.GetComponentInChildren<TMP_Text>().text;
        if (aliasCount.ContainsKey(text))
        {
            aliasCount[text]++;
        }
        else
        {
            aliasCount.Add(text, 1);
        }
        if (aliasTable.ContainsKey(nick))
        {
            string prev = aliasTable[nick];
            aliasCount[prev]--;
            PruneAlias(prev);
            aliasTable[nick] = text;
        }
        else
        {
            aliasTable.Add(nick, text);
        }
    }

    private GameObject FindAlias(string name)
    {
        GameObject result = null;
        // The last match wins. The "AliasPrefab" name filter leaves out the "No Alias" divider,
        // because Unity clones keep their source object's name plus "(Clone)".
        foreach (GameObject button in aliasButtons)
        {
            if (button != null && button.name.Contains("AliasPrefab") && button.GetComponentInChildren<TMP_Text>().text.Equals(name))
            {
                result = button;
            }
        }
        return result;
    }

    private GameObject FindBitkit(string name)
    {
        GameObject result = null;
        foreach (GameObject button in bitkitButtons)
        {
            // Same lookup as FindAlias over the bitkit buttons, which LoadBitkits rebuilds.
            if (button.name.Contains("BitkitPrefab") && button.GetComponentInChildren<TMP_Text>().text.Equals(name))
            {
                result = button;
            }
        }
        return result;
    }

    private void LoadBitkits()
    {
        // Previous buttons are destroyed before the list is rebuilt from ConfigManager.
        foreach (GameObject button in bitkitButtons)
        {
            Destroy(button);
        }
        bitkitButtons.Clear();

        GameObject prefab = GameObject.Find("BitkitPrefab");
        foreach (string bitkit in configManager.GetComponent<ConfigManager>().GetBitkits())
        {
            // Empty entries get no button.
            if (!bitkit.Equals(string.Empty))
            {
                string name = bitkit;
                if (name.Length > 15)
                {
                    name.Substring(0, 15);
                }
                GameObject bitkitButton = Instantiate(prefab);
                // With a bitkit list the button is placed there and cannot be clicked. Without one
                // it stays unparented and cannot be dragged.
                if (bitkitList != null)
                {
                    bitkitButton.transform.SetParent(bitkitList.transform, false);
                    bitkitButton.GetComponent<Button>().interactable = false;
                }
                else
                {
                    bitkitButton.GetComponent<DragDrop>().dragable = false;
                }
                
                bitkitButton.GetComponentsInChildren<TMP_Text>()[0].text = bitkit;
                bitkitButtons.Add(bitkitButton);
            }
        }
    }

    private void LoadAliases()
    {
        switch (loadState)
        {
            case INIT:
                foreach (GameObject button in aliasButtons)
                {
                    Destroy(button);
                }
                aliasButtons.Clear();
                // bitkits is taken from the button labels, so it follows ConfigManager's order
                // minus empty names.
                foreach (GameObject bitkitButton in bitkitButtons)
                {
                    bitkits.Add(bitkitButton.GetComponentInChildren<TMP_Text>().text);
                }
                bitkitIndex = 0;
                loadState = 0;
            break;
            case 0:
                // One alias request per bitkit. Because of the post-increment, bitkitIndex - 1 is
                // the bitkit being answered in case 2.
                apiManager.GetComponent<APIManager>().GetAlias(bitkits[bitkitIndex++]);
                loadState = 1;
            break;
            case 1:
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    loadState = 2;
                }
            break;
            case 2:
                string response = apiManager.GetComponent<APIManager>().response;
                // A quoted "OK" or an empty response means the bitkit has no alias. Otherwise
                // "\"team:kit1\"" becomes "team:kit1", with kv[0] the alias and kv[1] the bitkit.
                // An existing alias button is reused, so bitkits that share an alias end up under
                // one button.
                if (!response.Equals("\"OK\"") && !response.Equals(string.Empty))
                {
                    string pair = response.Replace("\"", "");
                    aliasPairs.Add(pair);
                    string[] kv = pair.Split(':');
                    GameObject aliasButton = FindAlias(kv[0]);
                    if (aliasButton == null)
                    {
                        aliasButton = Instantiate(GameObject.Find("AliasPrefab"));
                        aliasButton.transform.SetParent(aliasList.transform, false);
                        aliasButton.GetComponentInChildren<TMP_Text>().text = kv[0];
                        if (transform.name.Equals("SettingsPanel"))
                        {
                            aliasButton.GetComponent<DragDrop>().dragable = false;
                        }
                        aliasButtons.Add(aliasButton);
                    }
                    AddAlias(kv[1], aliasButton);
                }
                else
                {
                    bitkitSolo.Add(bitkits[bitkitIndex - 1]);
                }
                if (bitkitIndex == bitkits.Count)
                {
                    // Only on the settings panel, bitkits without an alias are moved to the end,
                    // after a "No Alias" divider. The profile's button is then selected, looked up
                    // as an alias or as a bitkit according to isProfileAlias.
                    if (transform.name.Equals("SettingsPanel"))
                    {
                        if (bitkitSolo.Count > 0)
                        {
                            GameObject aliasButton = Instantiate(GameObject.Find("DivPrefab"));
                            aliasButton.transform.SetParent(aliasList.transform, false);
                            aliasButton.transform.SetAsLastSibling();
                            aliasButton.GetComponentInChildren<TMP_Text>().text = "No Alias";
                            aliasButtons.Add(aliasButton);
                            foreach (string bitkit in bitkitSolo)
                            {
                                GameObject bitkitButton = FindBitkit(bitkit);
                                bitkitButton.transform.SetParent(aliasList.transform, false);
                                bitkitButton.transform.SetAsLastSibling();
                            }
                        }
                        string profileName = configManager.GetComponent<ConfigManager>().GetProfileName();
                        if (configManager.GetComponent<ConfigManager>().isProfileAlias)
                        {
                            selected = FindAlias(profileName);
                        } 
                        else
                        {
                            selected = FindBitkit(profileName);
                        }
                        selected.GetComponent<Button>().Select();
                        
                    }
                    loadState = INIT;
                    if (transform.name.Equals("SettingsPanel"))
                    {
                        // Initials loading starts only after the alias pass ends, because both
                        // passes walk the list with bitkitIndex.
                        LoadInitials();
                    }
                }
                else
                {
                    loadState = 0;
                }
            break;
        }
    }

    private void GetBitkit()
    {
        switch (bitkitState)
        {
            case INIT:
                // INIT only advances the state, so the request goes out on the next frame's
                // Update.
                bitkitState = 0;
            break;
            case 0:
                apiManager.GetComponent<APIManager>().GetBitkit(pin);
                bitkitState = 1;
            break;
            case 1:
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    bitkitState = 2;
                }
            break;
            case 2:
                bitkitState = INIT;
                string response = apiManager.GetComponent<APIManager>().response;
                // A found bitkit comes back as its quoted name; a quoted "OK" or an empty response
                // means no bitkit has that pin. A name already listed here reopens the dialog with
                // the duplicate error instead of being added.
                if (!response.Equals("\"OK\"") && !response.Equals(string.Empty))
                {
                    string bitkit = response.Replace("\"", "");
                    if (FindBitkit(bitkit) == null)
                    {
                        configManager.GetComponent<ConfigManager>().AddBitkit(bitkit);
                        transform.parent.GetComponent<ProfileInterface>().CloseDialog(pinPanel);
                    }
                    else
                    {
                        transform.parent.GetComponent<ProfileInterface>().OpenDialog(pinPanel);
                        pinPanel.GetComponentsInChildren<TMP_Text>()[1].text = strPinError3;
                    }
                }
                else
                {
                    transform.parent.GetComponent<ProfileInterface>().OpenDialog(pinPanel);
                    pinPanel.GetComponentsInChildren<TMP_Text>()[1].text = strPinError2;
                }
            break;
        }
    }

    private void LoadInitials()
    {
        switch (initialState)
        {
            case INIT:
                // Starts only when bitkits exist. Otherwise the state stays INIT and the toggle
                // stays as it was.
                if (bitkits.Count > 0)
                {
                    initials.Clear();
                    bitkitIndex = 0;
                    initialState = 0;
                }
            break;
            case 0:
                apiManager.GetComponent<APIManager>().GetInitials(bitkits[bitkitIndex++]);
                initialState = 1;
            break;
            case 1:
                if (!apiManager.GetComponent<APIManager>().isRESTRequest)
                {
                    initialState = 2;
                }
            break;
            case 2:
                string response = apiManager.GetComponent<APIManager>().response;
                if (!response.Equals("\"OK\"") && !response.Contains("Bitkit not found"))
                {
                    // For example, ["AB","CD"] with quotes is stripped to "AB,CD" and split into
                    // AB and CD. Each is kept once, in the order first seen.
                    string[] entries = response.Replace("\"", "").Replace("[", "").Replace("]", "").Split(',');
                    foreach (string initial in entries)
                    {
                        if (!this.initials.Contains(initial))
                        {
                            this.initials.Add(initial);
                        }
                    }
                }
                if (bitkitIndex == bitkits.Count)
                {
                    // The placeholder is inserted after collecting, which shifts the initials so
                    // that dropdown indices match the list SetInitials reads.
                    initials.Insert(0, " * ");
                    toggle.GetComponentsInChildren<TMP_Dropdown>()[1].ClearOptions();
                    toggle.GetComponentsInChildren<TMP_Dropdown>()[1].AddOptions(initials);
                    toggle.GetComponent<CanvasGroup>().interactable = true;
                    // Dropdown 0 is the verb filter and dropdown 1 the initials, going by child
                    // order.
                    toggle.GetComponentsInChildren<TMP_Dropdown>()[0].value = configManager.GetComponent<ConfigManager>().GetFilterVerb();
                    string initialx = configManager.GetComponent<ConfigManager>().GetInitials();
                    List<TMP_Dropdown.OptionData> menuOptions = toggle.GetComponentsInChildren<TMP_Dropdown>()[1].options;
                    int index = 0;
                    // The stored initials are selected by matching each option's text; the list
                    // holds no duplicates.
                    foreach (TMP_Dropdown.OptionData option in menuOptions)
                    {
                        if (option.text.Equals(initialx))
                        {
                            toggle.GetComponentsInChildren<TMP_Dropdown>()[1].value = index;
                        }
                        index++;
                    }
                    initialState = INIT;
                }
                else
                {
                    initialState = 0;
                }
            break;
        }
    }
}
