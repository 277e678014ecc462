/*
 * Runs the games screen for a connected device. It lists the games installed on the device, which
 * it reads from the FAT held by the config manager, followed by games queued to add. The user can
 * uncheck installed games to remove them or import ROM zip archives; the extracted files are
 * checked against the manifest, and the changes are then synced to the device. Start prepares
 * local folders, downloads missing shared .bin files and fills the game and remix info lists. A
 * public call to SyncGames while syncState is -1 starts a sync; from then on Update calls it every
 * frame, stepping from bundling to sending commands one at a time whenever the bios manager is
 * idle, and finally refreshing the FAT. The id lists and the validSets, invalidSets and activeSets
 * tables are shared between the row callbacks, the import coroutine and the sync.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using SimpleFileBrowser;
using Leguar.SegmentDisplay;
using System;

public class GameInterface : MonoBehaviour
{
    /// <summary>
    /// Orders rows by the text of their second TMP_Text, which holds the game id as set by
    /// AddGamePrefab. The comparison is a string comparison, so "12" sorts before "9".
    /// </summary>
    private class SortByRomID : IComparer<GameObject>
    {
        int IComparer<GameObject>.Compare(GameObject a, GameObject b)
        {
            string s1 = a.GetComponentsInChildren<TMPro.TMP_Text>()[1].text;
            string s2 = b.GetComponentsInChildren<TMPro.TMP_Text>()[1].text;
            return s1.CompareTo(s2);
        }
    }
    /// <summary>
    /// Orders rows by their first TMP_Text. That is the title for game rows and the zip name for
    /// the manifest info and remix rows.
    /// </summary>
    private class SortByAlpha : IComparer<GameObject>
    {
        int IComparer<GameObject>.Compare(GameObject a, GameObject b)
        {
            string s1 = a.GetComponentsInChildren<TMPro.TMP_Text>()[0].text;
            string s2 = b.GetComponentsInChildren<TMPro.TMP_Text>()[0].text;
            return s1.CompareTo(s2);
        }
    }
    /// <summary>
    /// Holds the installed rows first, then one row per addIDS entry in the same order.
    /// SortUpOption and SortDownOption depend on this, locating a queued row at romCount plus its
    /// index in addIDS.
    /// </summary>
    private List<GameObject> installedButtons = new List<GameObject>();
    private List<GameObject> availableButtons = new List<GameObject>();
    private List<GameObject> mameInfoItems = new List<GameObject>();
    private List<GameObject> remixItems = new List<GameObject>();
    private List<GameObject> romInfoItems = new List<GameObject>();

    /// <summary>
    /// romIDS holds the installed ids that are still checked and removeIDS the installed ids
    /// unchecked for removal. addIDS holds the queued ids in upload order, and availIDS the rows
    /// checked in the import dialog.
    /// </summary>
    private List<string> romIDS = new List<string>();
    private List<string> removeIDS = new List<string>();
    private List<string> addIDS = new List<string>();
    private List<string> availIDS = new List<string>();

    /// <summary>
    /// Each table maps a game id to a Hashtable from rom file name to extracted path. The value is
    /// an empty string for a missing rom and the original "=" name for a shared rom. activeSets
    /// keeps the tables of queued ids for CreateGameBundle, and Reset does not clear it.
    /// </summary>
    private Hashtable validSets = new Hashtable();
    private Hashtable invalidSets = new Hashtable();
    private Hashtable activeSets = new Hashtable();

    /// <summary>
    /// commands are run in order during sync; each "save" command takes the next targets entry
    /// through targetIdx, so both lists must stay paired by position.
    /// </summary>
    private List<string> commands = new List<string>();
    private List<string> targets = new List<string>();
    /// <summary>
    /// Sync phase: -1 idle, 1 bundling queued games, 2 sending commands, 3 waiting for the final
    /// bios request before refreshing.
    /// </summary>
    private int syncState = -1;

    public GameObject bkManager, biosManager, apiManager, configManager, installedView, romsPanel, progressPanel, infoPanel, romInfoPanel;
    public SegmentDisplay segmentRemove, segmentAdd;
    public GameObject installedList, availableList, gameList, remixList, romInfoList, installedText, emptyText;
    public GameObject addButton, zipButton, syncButton, resetButton, remixButton;

    public GameObject[] elements;

    /// <summary>
    /// Lets Update build the installed list only once per bios-ready period; Reset clears it so the
    /// list is rebuilt after the next reconnect.
    /// </summary>
    private bool isFatLoaded;
    private HSSTable manifest;
    /// <summary>
    /// romCount is the installed row count set by UpdateInstalledGames. cmdIndex and targetIdx
    /// track progress through commands and targets, and bundled counts the addIDS entries already
    /// bundled.
    /// </summary>
    private int romCount, cmdIndex, targetIdx, downloaded, bundled;
    /// <summary>
    /// The queued row whose remove and sort buttons are currently shown.
    /// </summary>
    private GameObject selectedOption;

    /// <summary>
    /// Set by DownloadRemix and read by the save coroutine, both as the default file name and as
    /// the suffix of the remix URL.
    /// </summary>
    private string remixName;
    /// <summary>
    /// Makes a lost connection run Reset only once, even though Update calls ToggleInterface(false)
    /// every frame while disconnected.
    /// </summary>
    private bool interfaceDisabled;

    /// <summary>
    /// Clears device and sync state only; the import rows, validSets, invalidSets, activeSets and
    /// the manifest lists are left as they are.
    /// </summary>
    private void Reset()
    {
        foreach (GameObject x in installedButtons)
        {
            Destroy(x);
        }
        installedButtons.Clear();
        romIDS.Clear();
        removeIDS.Clear();
        addIDS.Clear();
        availIDS.Clear();
        syncState = -1;
        commands.Clear();
        targets.Clear();
        selectedOption = null;
        isFatLoaded = false;
        cmdIndex = 0;
        targetIdx = 0;
        downloaded = 0;
        bundled = 0;
    }

    private void Start()
    {
        // Keeps Update from building the installed list until the bios manager reports ready.
        isFatLoaded = false;
        manifest = apiManager.GetComponent<APIManager>().hssTable;
        FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
        FileBrowser.SetDefaultFilter(".zip");
        try
        {
            // The extraction folder is wiped on every start because UnzipFile reuses any existing
            // folder without extracting again.
            string rompath = Path.Combine(Application.persistentDataPath, "roms");
            if (Directory.Exists(rompath)) Directory.Delete(rompath, true);
            Directory.CreateDirectory(rompath);

            string binpath = Path.Combine(Application.persistentDataPath, "bin");
            if (!Directory.Exists(binpath)) Directory.CreateDirectory(binpath);

            List<string> downloads = new List<string>();
            // Rom entries whose name starts with "=" are shared files that are not taken from user
            // archives. Each one not listed in RomDecode.zeropad is expected as "<name>.bin" in
            // persistent data and is queued once if it is absent or empty.
            XmlNodeList parentRow = manifest.manifest.SelectNodes("//manifest/game/rom[starts-with(@name,\"=\")]");
            foreach (XmlNode romfile in parentRow)
            {
                string filename = romfile.Attributes["name"].Value.Replace("=", string.Empty);
                if (!RomDecode.zeropad.ContainsKey(filename))
                {
                    filename += ".bin";
                    if (!downloads.Contains(filename))
                    {
                        if (!FileBrowserHelpers.FileExists(Path.Combine(Application.persistentDataPath, filename)) ||
                            FileBrowserHelpers.GetFilesize(Path.Combine(Application.persistentDataPath, filename)) == 0)
                        {
                            downloads.Add(filename);
                        }
                    }
                }
            }
            // OpenDialog dims the screen, and DownloadFiles re-enables it when done; with nothing
            // to download the screen is enabled at once.
            if (downloads.Count > 0)
            {
                progressPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.GamesInitMsg;
                OpenDialog(progressPanel);
                UpdateProgressBar(0f, string.Empty);
                downloaded = 0;
                StartCoroutine(DownloadFiles(BKResources.binURL, downloads));
            }
            else EnableElements();

            // The info lists come from the manifest alone, so they are built without waiting for
            // the downloads.
            UpdateGameList();
            UpdateRemixList();
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    private void Update()
    {
        // Any frame without a device disables the screen; ToggleInterface guards against repeating
        // the reset.
        if (!bkManager.GetComponent<BKManager>().GetComInstance().IsDeviceConnected()) ToggleInterface(false);
        else
        {
            // When the device is present, the bios is ready and the list is not yet loaded, the
            // interface is enabled and the installed list is built once.
            if (!isFatLoaded && biosManager.GetComponent<BiosManager>().isBiosReady)
            {
                ToggleInterface(true);
                UpdateInstalledGames();
                isFatLoaded = true;
            }
        }
        // The remix button is usable only while the device is not connected over WiFi.
        remixButton.GetComponent<UnityEngine.UI.Button>().interactable = !bkManager.GetComponent<BKManager>().IsWiFiConnected();

        // Advances the sync state machine one step per frame once a sync has started.
        if (syncState != -1) SyncGames();
        UpdateSegmentDisplay(segmentRemove, removeIDS.Count);
        UpdateSegmentDisplay(segmentAdd, addIDS.Count);
    }

    /// <summary>
    /// When disabling for the first time, it resets state and updates the view actions. Otherwise
    /// the flag simply follows the argument: enabling clears it, and repeated disabling leaves it
    /// true.
    /// </summary>
    public void ToggleInterface(bool enable)
    {
        zipButton.GetComponent<CanvasGroup>().interactable = enable;
        resetButton.GetComponent<CanvasGroup>().interactable = enable;
        emptyText.GetComponent<TMPro.TMP_Text>().text = enable ? BKResources.GamesEmpty : BKResources.GamesNoConnect;
        emptyText.GetComponent<CanvasGroup>().alpha = enable ? 0 : 1;

        if (!enable && !interfaceDisabled)
        {
            Reset();
            interfaceDisabled = true;
            ToggleViewActions();
        }
        else interfaceDisabled = !enable;
    }

    public void ToggleInstalledGames(bool on)
    {
        ToggleGames(installedButtons, on);
    }

    public void ToggleAvailableGames(bool on)
    {
        ToggleGames(availableButtons, on);
    }

    /// <summary>
    /// Rows whose prefab has no Toggle are skipped.
    /// </summary>
    public void ToggleGames(List<GameObject> buttons, bool on)
    {
        foreach (GameObject x in buttons)
        {
            if (x.GetComponentInChildren<UnityEngine.UI.Toggle>() != null)
            {
                x.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn = on;
            }
        }
    }

    /// <summary>
    /// Drops a queued game from addIDS and removes its row; its activeSets entry stays.
    /// </summary>
    public void RemoveOption(GameObject option)
    {
        string id = GetOptionID(option);
        addIDS.Remove(id);
        installedButtons.Remove(option);
        Destroy(option);
        ToggleViewActions();
    }

    /// <summary>
    /// Shows or hides the remove and sort buttons of a queued row.
    /// </summary>
    private void ToggleOptionRow(GameObject obj, bool b)
    {
        obj.transform.Find("RemoveButton").gameObject.SetActive(b);
        obj.transform.Find("SortUpButton").gameObject.SetActive(b);
        obj.transform.Find("SortDownButton").gameObject.SetActive(b);
    }

    /// <summary>
    /// Dispatches a row click by prefab name, using Contains because instantiated copies carry a
    /// "(Clone)" suffix. Installed and import rows flip their checkbox, and a queued row becomes
    /// the selected one, hiding the buttons of the row selected before.
    /// </summary>
    public void ToggleOption(GameObject option)
    {
        if (option.name.Contains("InstalledPrefab") || option.name.Contains("AvailablePrefab"))
        {
            option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn = !option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn;
        }
        else if (option.name.Contains("AddedPrefab"))
        {
            if (selectedOption != null) ToggleOptionRow(selectedOption, false);
            selectedOption = option;
            ToggleOptionRow(option, true);
        }
    }

    /// <summary>
    /// For an installed row, unchecking id 5 moves it from romIDS to removeIDS and turns the title
    /// red. Checking it again restores it to romIDS, drops it from removeIDS and turns the title
    /// white. For an import row, the check state adds or drops the id in availIDS and colours the
    /// title white or gray.
    /// </summary>
    public void OnOptionChanged(GameObject option)
    {
        string id = GetOptionID(option);
        bool on = option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn;
        Color c = Color.white;

        if (option.name.Contains("InstalledPrefab"))
        {
            if (romIDS.Contains(id) && !on)
            {
                romIDS.Remove(id);
                removeIDS.Add(id);
                c = configManager.GetComponent<ConfigManager>().redColor;
            }
            else if(!romIDS.Contains(id) & on)
            {
                romIDS.Add(id);
                if (removeIDS.Contains(id)) removeIDS.Remove(id);
            }
        }
        else
        {
            if (!on)
            {
                c = Color.gray;
                availIDS.Remove(id);
            }
            else
            {
                c = Color.white;
                if (!availIDS.Contains(id)) availIDS.Add(id);
            }
        }
        option.GetComponentsInChildren<TMPro.TMP_Text>()[0].color = c;
        ToggleViewActions();
    }

    /// <summary>
    /// Which panel's buttons are updated depends on whether the installed view is visible (alpha
    /// 1). A 0.2 alpha marks a button as having nothing to do.
    /// </summary>
    private void ToggleViewActions()
    {
        if (installedView.GetComponent<CanvasGroup>().alpha == 1)
        {
            GameObject checkAll = installedView.transform.Find("ViewPanel").transform.Find("CheckAll").gameObject;
            GameObject uncheckAll = installedView.transform.Find("ViewPanel").transform.Find("UncheckAll").gameObject;

            // With no device, both bulk buttons are dimmed, the count is blanked and sync is
            // blocked.
            if (interfaceDisabled)
            {
                checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                installedText.GetComponent<TMPro.TMP_Text>().text = string.Empty;
                syncButton.GetComponent<UnityEngine.UI.Button>().interactable = false;
                return;
            }

            // Sync is possible only when something is queued to add or marked for removal.
            if (addIDS.Count > 0 || removeIDS.Count > 0) syncButton.GetComponent<UnityEngine.UI.Button>().interactable = true;
            else syncButton.GetComponent<UnityEngine.UI.Button>().interactable = false;

            if (romIDS.Count == 0)
            {
                checkAll.GetComponent<CanvasGroup>().alpha = 1f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
            }
            else
            {
                // Check-all is dimmed when no installed game is unchecked.
                if (removeIDS.Count == 0) checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                else checkAll.GetComponent<CanvasGroup>().alpha = 1f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
            }
        }
        else
        {
            GameObject checkAll = romsPanel.transform.Find("Panel").transform.Find("CheckAll").gameObject;
            GameObject uncheckAll = romsPanel.transform.Find("Panel").transform.Find("UncheckAll").gameObject;
            if (availIDS.Count > 0)
            {
                addButton.GetComponent<UnityEngine.UI.Button>().interactable = true;
                // Check-all is dimmed when every valid set is already checked.
                if (availIDS.Count == validSets.Keys.Count) checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                else checkAll.GetComponent<CanvasGroup>().alpha = 1f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
            }
            else
            {
                addButton.GetComponent<UnityEngine.UI.Button>().interactable = false;
                checkAll.GetComponent<CanvasGroup>().alpha = 1f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
            }
        }
    }

    /// <summary>
    /// Moves a queued game one place earlier, both in addIDS and in installedButtons. For example,
    /// with romCount 3 and addIDS [10,11,12], moving 12 gives [10,12,11], and its row moves from
    /// index 5 to index 4. The sibling indices are then reassigned so the display follows the list
    /// order. The first entry stays where it is.
    /// </summary>
    public void SortUpOption(GameObject obj)
    {
        string id = GetOptionID(obj);
        int i = addIDS.IndexOf(id);
        if (i == 0) return;
        else {
            addIDS.Remove(id);
            addIDS.Insert(i - 1, id);

            i += romCount;
            GameObject target = installedButtons[i];
            installedButtons.Remove(target);
            installedButtons.Insert(i - 1, target);
            for (int j = 0; j < installedButtons.Count; j++) installedButtons[j].transform.SetSiblingIndex(j);
        }
    }

    /// <summary>
    /// Mirror of SortUpOption, moving one place later; the last entry stays where it is.
    /// </summary>
    public void SortDownOption(GameObject obj)
    {
        string id = GetOptionID(obj);
        int i = addIDS.IndexOf(id);
        if (i + 1 == addIDS.Count) return;
        else {
            addIDS.Remove(id);
            addIDS.Insert(i + 1, id);
            
            i += romCount;
            GameObject target = installedButtons[i];
            installedButtons.Remove(target);
            installedButtons.Insert(i + 1, target);
            for (int j = 0; j < installedButtons.Count; j++) installedButtons[j].transform.SetSiblingIndex(j);
        }
    }

    /// <summary>
    /// Takes a value from 0 to 1 and truncates the percentage, so 0.666 shows "66%". An empty msg
    /// keeps the previous status text.
    /// </summary>
    private void UpdateProgressBar(float value, string msg)
    {
        progressPanel.GetComponentInChildren<UnityEngine.UI.Slider>().value = value;
        progressPanel.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = ((int)(value * 100)).ToString() + "%";
        if (msg != string.Empty) progressPanel.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = msg;
    }

    /// <summary>
    /// Dims and locks the background elements, then unhides the dialog through its Animator
    /// "isHidden" flag.
    /// </summary>
    public void OpenDialog(GameObject obj)
    {
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    /// <summary>
    /// Closing the rom details returns to the import list only when the import produced several
    /// sets, that is, at least one valid and one invalid, or two or more invalid. A single invalid
    /// set opened the details directly, so closing it goes back to the main screen.
    /// </summary>
    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
        if (obj.name.Contains("RomInfo"))
        {
            if ((validSets.Count > 0 && invalidSets.Count > 0) || invalidSets.Count > 1) OpenDialog(romsPanel);
        }
    }

    public void CancelDialog(GameObject obj)
    {
        CloseDialog(obj);
    }

    public void DisableElements()
    {
        foreach (GameObject x in elements)
        {
            x.GetComponent<CanvasGroup>().alpha = 0.1f;
            x.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    public void EnableElements()
    {
        foreach (GameObject x in elements)
        {
            x.GetComponent<CanvasGroup>().alpha = 1f;
            x.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    /// <summary>
    /// Clears state, requests "get-fat" from the bios manager, and lets WaitFatRequest store the
    /// reply and rebuild the list.
    /// </summary>
    public void Refresh()
    {
        Reset();
        biosManager.GetComponent<BiosManager>().DoBiosRequest("get-fat", true);
        StartCoroutine(WaitFatRequest());
    }

    public void SyncGames()
    {
        switch (syncState)
        {
            // Queues the removal commands first, so they run before any "save" added in phase 1.
            case -1:
                commands.Clear();
                if (removeIDS.Count > 0)
                {
                    // When every installed game is unchecked, one "format 0" replaces the per-game
                    // erases; for example, romCount 4 with 4 unchecked gives a single format.
                    if (removeIDS.Count == romCount) commands.Add("format 0"); //--- Format Everything
                    else
                    {
                        foreach (string id in removeIDS) 
                        {
                            commands.Add("erase " + id + ",1"); //--- Remove Selected Games
                        }
                    }
                }
                // Phase 1 bundles one queued game per frame.
                syncState = 1;

                bundled = 0;
                OpenDialog(progressPanel);
                progressPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.GamesSyncMsg;
                break;

            case 1:
                if (bundled < addIDS.Count)
                {
                    //--- Create Game Bundle Code
                    string id = addIDS[bundled];
                    // A bundle path and its "save" command are appended together, keeping targets
                    // and commands aligned.
                    targets.Add(CreateGameBundle(id));

                    //--- Build HSS Commands for Add Process
                    XmlNode g = manifest.GetGameByID(id);
                    // The block count comes from the game's "blocks" attribute and defaults to "1"
                    // when it is missing or empty, giving for example "save 12,2".
                    string numBlocks = "1";
                    if (g.Attributes["blocks"] != null && !g.Attributes["blocks"].Value.Equals(string.Empty)) numBlocks = g.Attributes["blocks"].Value;
                    commands.Add("save " + id + "," + numBlocks); //--- Add Selected Games

                    // The progress is set before the increment, so four games show 0, 25, 50 and
                    // 75%.
                    UpdateProgressBar((float)bundled / (float)addIDS.Count, "Generating files...");
                    bundled++;
                }
                else
                {
                    syncState = 2;
                    if (removeIDS.Count > 0)
                    {
                        UpdateProgressBar(0f, "Removing games...");
                    }
                }
                break;

            case 2:
                // Phase 2 sends the next command only while the bios manager has no bios or update
                // request pending.
                bool biosReq = biosManager.GetComponent<BiosManager>().isBiosRequest;
                bool updateReq = biosManager.GetComponent<BiosManager>().isUpdateRequest;
                if (cmdIndex < commands.Count && !biosReq && !updateReq)
                {
                    string cmd = commands[cmdIndex++];
                    if (cmd.Contains("save"))
                    {
                        string path = targets[targetIdx];
                        string count = (targetIdx + 1).ToString() + " of " + targets.Count.ToString();
                        UpdateProgressBar(0f, "Uploading games (" + count + ")");
                        // The upload address follows the block count in the command: ",2" gives
                        // 0x0400, ",3" gives 0x0600, ",4" gives 0x0800, and anything else gives
                        // 0x0200.
                        int addr = 0x0200;
                        if (cmd.Contains(",2")) addr = 0x0400;
                        else if (cmd.Contains(",3")) addr = 0x0600;
                        else if (cmd.Contains(",4")) addr = 0x0800;
                        biosManager.GetComponent<BiosManager>().DoUpdateRequest(path, cmd, addr, "ProgressBar_Games");
                        targetIdx++;
                    }
                    else
                    {
                        biosManager.GetComponent<BiosManager>().DoBiosRequest(cmd, false);
                        // Progress for erase and format commands is cmdIndex divided by the number
                        // of games marked for removal.
                        UpdateProgressBar((float)cmdIndex / (float)removeIDS.Count, string.Empty);
                    }
                }
                else if (cmdIndex == commands.Count && !biosReq && !updateReq)
                {
                    syncState = 3;
                    biosManager.GetComponent<BiosManager>().DoBiosRequest("spi-close", false);
                    CloseDialog(progressPanel);
                    infoPanel.GetComponentInChildren<TMPro.TMP_Text>().text = BKResources.GamesFinished;
                    OpenDialog(infoPanel);
                }
                break;

            case 3:
                // Phase 3 waits for "spi-close" to complete. Refresh then calls Reset, which sets
                // syncState back to -1 and ends the loop.
                if (!biosManager.GetComponent<BiosManager>().isBiosRequest)
                {
                    Refresh();
                    Debug.Log("Sync finished.");
                }
                break;
        }
    }

    public void AddZip()
    {
        DisableElements();
        StartCoroutine(ShowLoadDialogCoroutine());
    }
    IEnumerator ShowLoadDialogCoroutine()
    {
        // Lets the user pick several files or folders; the result lists are rebuilt from scratch
        // for every pick.
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, BKResources.GamesLoadTitle, BKResources.GamesLoadButton);

        List<string> result = new List<string>();
        validSets.Clear();
        invalidSets.Clear();
        result.Clear();
        if (FileBrowser.Success)
        {
            for (int i = 0; i < FileBrowser.Result.Length; i++)
            {
                // Each archive is extracted to roms/<text before the first dot>, so "pacman.zip"
                // goes to roms/pacman.
                string[] namelist = FileBrowserHelpers.GetFilename(FileBrowser.Result[i]).Split(".", System.StringSplitOptions.None);
                string outputDir = UnzipFile(FileBrowser.Result[i], namelist[0]);
                if (!outputDir.Equals(string.Empty))
                {
                    result.Add(namelist[0]);
                    try
                    {
                        List<FileSystemEntry> files = FileBrowserHelpers.GetEntriesInDirectory(outputDir, true);
                        foreach (FileSystemEntry entry in files)
                        {
                            // When an archive holds nested zips, the outer name is dropped and
                            // each inner zip is extracted and scanned under its own name.
                            if (entry.Extension.ToLower().Equals(".zip"))
                            {
                                result.Remove(namelist[0]);
                                string zipname = entry.Name.Replace(entry.Extension, string.Empty);
                                string subOut = UnzipFile(entry.Path, zipname);
                                if(!subOut.Equals(string.Empty)) result.Add(zipname);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e.ToString());
                    }
                }
            }
            // Then drops any valid set that already has a row, whether installed or queued, and
            // remembers it as a duplicate.
            ScanRomSets(result);

            List<string> invalid = new List<string>();
            foreach (string x in validSets.Keys)
            {
                if (IsGameListed(x)) invalid.Add(x);
            }
            foreach (string x in invalid)
            {
                validSets.Remove(x);
            }

            // Exactly one new complete set is queued directly, without showing the import list.
            if (validSets.Count == 1 && invalidSets.Count == 0)
            {
                foreach (string x in validSets.Keys)
                {
                    addIDS.Add(x);
                    activeSets[x] = validSets[x];
                }
                EnableElements();
                UpdateInstalledGames();
            }
            else if (validSets.Count == 0 && invalidSets.Count == 1)
            {
                string id = string.Empty;
                foreach (object x in invalidSets.Keys)
                {
                    id = (string) x;
                }
                ShowRomDetails(id);
            }
            else if (invalid.Count > 0 && validSets.Count == 0 && invalidSets.Count == 0)
            {
                infoPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.GamesDuplicateMsg;
                OpenDialog(infoPanel);
            }
            else if (validSets.Count == 0 && invalidSets.Count == 0)
            {
                infoPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.GamesNoRomsMsg;
                OpenDialog(infoPanel);
            }
            else
            {
                UpdateAvailableGames();
                addButton.GetComponentInChildren<UnityEngine.UI.Button>().interactable = (validSets.Count > 0);
                OpenDialog(romsPanel);
            }
        }
        else
        {
            // A cancelled pick only restores the screen.
            EnableElements();
        }
    }

    /// <summary>
    /// Queues every checked import row and copies its rom table into activeSets for bundling. Rows
    /// without a Toggle are skipped.
    /// </summary>
    public void AddGames()
    {
        CloseDialog(romsPanel);
        foreach (GameObject x in availableButtons)
        {
            UnityEngine.UI.Toggle t = x.GetComponentInChildren<UnityEngine.UI.Toggle>();
            if (t != null)
            {
                if (t.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn)
                {
                    string id = GetOptionID(x);
                    addIDS.Add(id);
                    activeSets[id] = validSets[id];
                }
            }
        }
        UpdateInstalledGames();
    }
    

    /// <summary>
    /// Replaces the import list with the missing-file details; closing those details reopens the
    /// list through CloseDialog.
    /// </summary>
    public void ShowUnavailableDetails(GameObject obj)
    {
        CloseDialog(romsPanel);
        string id = GetOptionID(obj);
        ShowRomDetails(id);
    }

    public void DownloadRemix(GameObject obj)
    {
        remixName = obj.GetComponentsInChildren<TMPro.TMP_Text>()[0].text;
        StartCoroutine(ShowSaveDialogCoroutine());
    }

    /// <summary>
    /// Downloads the named remix from the remix URL straight into the path the user picks.
    /// </summary>
    IEnumerator ShowSaveDialogCoroutine()
    {
        // Show a save file dialog 
        // when search for allowed extensions is false

        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, remixName, "Save As", "Save");

        if (FileBrowser.Success)
        {
            // Print path of selected file
            Debug.Log(FileBrowser.Result[0]);

            UnityWebRequest uwr = new UnityWebRequest(BKResources.remixURL + remixName, "GET");
            uwr.downloadHandler = new DownloadHandlerFile(FileBrowser.Result[0]);
            yield return uwr.SendWebRequest();
            uwr.Dispose();
        }
    }

    /// <summary>
    /// Lists only the roms whose path is empty, which marks them as missing. Alternatives are
    /// joined as "a or b", so "u1|u1a" shows "u1 or u1a is missing (&lt;zip&gt;)". The scroll
    /// position 0 shows the bottom of the list.
    /// </summary>
    private void ShowRomDetails(string id)
    {
        XmlNode game = manifest.GetGameByID(id);
        foreach (GameObject item in romInfoItems) Destroy(item);
        romInfoItems.Clear();

        GameObject container = romInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        Hashtable hashRoms = (Hashtable)invalidSets[id];

        foreach (string rom in hashRoms.Keys)
        {
            if ((string)hashRoms[rom] == string.Empty)
            {
                GameObject newItem = Instantiate(GameObject.Find("RomInfoPrefab"));
                newItem.transform.SetParent(container.transform, false);
                newItem.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = rom.Replace("|", " or ");
                newItem.GetComponentsInChildren<TMPro.TMP_Text>()[0].text += " is missing (" + game.Attributes["zip"].Value + ")";
                romInfoItems.Add(newItem);
            }
        }
        romInfoList.GetComponent<UnityEngine.UI.ScrollRect>().verticalNormalizedPosition = 0.0f;
        OpenDialog(romInfoPanel);
    }

    /// <summary>
    /// The id lives in a row's second TMP_Text, as set by AddGamePrefab.
    /// </summary>
    private string GetOptionID(GameObject obj)
    {
        return obj.GetComponentsInChildren<TMPro.TMP_Text>()[1].text;
    }

    private IEnumerator WaitFatRequest()
    {
        // Checks once per frame until the "get-fat" request finishes, then hands the raw reply to
        // the config manager.
        while (biosManager.GetComponent<BiosManager>().isBiosRequest)
        {
            yield return null;
        }
        byte[] response = biosManager.GetComponent<BiosManager>().GetBiosResponseData();
        configManager.GetComponent<ConfigManager>().SetFat(response);
        UpdateInstalledGames();
    }

    /// <summary>
    /// Returns the folder the archive was extracted to, or an empty string when the path contains
    /// no ".zip" or extraction throws. An existing folder is returned as it is, without extracting
    /// again.
    /// </summary>
    private string UnzipFile(string path, string dirname)
    {
        if (path.ToLower().Contains(".zip"))
        {
            try
            {
                //Only uncompress if the file is a zip
                string outputDir = Path.Combine(Application.persistentDataPath, "roms/" + dirname);
                if (FileBrowserHelpers.DirectoryExists(outputDir))
                {
                    return outputDir;
                }

                Directory.CreateDirectory(outputDir);
                ZipFile.ExtractToDirectory(path, outputDir);

                return outputDir;
            }
            catch(Exception e)
            {
                Debug.Log(e.ToString());
            }
            
        }
        return string.Empty;
    }

    private void ScanRomSets(List<string> dirs)
    {
        foreach (string dir in dirs)
        {
            // One folder name may match several manifest games; each is checked, and the folder
            // counts as complete if any of them is complete.
            XmlNodeList list = manifest.GetGamesByDirName(dir);
            bool complete = false;
            foreach (XmlNode x in list)
            {
                if (x != null) complete |= ParseFileList(dir, x);
            }
            // The extracted folder is deleted when none of its sets is complete, so importing it
            // again extracts it fresh.
            string outputDir = Path.Combine(Application.persistentDataPath, Path.Combine("roms", dir));
            if (!complete && Directory.Exists(outputDir))
            {
                Directory.Delete(outputDir, true);
            }
        }
    }

    /// <summary>
    /// Maps every file name under the folder, searched recursively, to its path, with later
    /// duplicates overwriting earlier ones. Each manifest rom then goes into foundRoms. For
    /// example, roms "a.bin", "=shared" and "b.bin|b2.bin" with files a.bin and b2.bin give {a.bin:
    /// path, shared: "=shared", b2.bin: path}, and the set is complete.
    /// </summary>
    private bool ParseFileList(string dir, XmlNode game)
    {
        Hashtable curFileset = new Hashtable();
        string outputDir = Path.Combine(Application.persistentDataPath, Path.Combine("roms", dir));

        List<FileSystemEntry> entries = FileBrowserHelpers.GetEntriesInDirectory(outputDir, true);
        foreach(FileSystemEntry entry in entries)
        {
            curFileset[entry.Name] = entry.Path;
        }
        Hashtable foundRoms = new Hashtable();
        XmlNodeList fileList = game.SelectNodes("rom");
        bool complete = true;
        foreach (XmlNode node in fileList)
        {
            string name = node.Attributes["name"].Value;
            string matchname = MatchFilename(name, curFileset);
            // Shared "=" roms are never looked for on disk; they always count as found.
            if (matchname != null || name.StartsWith('='))
            {
                if (name.StartsWith('='))
                {
                    matchname = name.Replace("=", string.Empty);
                    foundRoms[matchname] = name;
                }
                else foundRoms[matchname] = curFileset[matchname];
            }
            else
            {
                complete = false;
                foundRoms[name] = string.Empty;
                Debug.Log("Rom file " + name + " not found in " + dir);
            }
        }
        string id = game.Attributes["id"].Value;
        // The set is filed under the manifest id as valid or invalid; importing the same id again
        // overwrites it.
        if (complete) validSets[id] = foundRoms;
        else
        {
            invalidSets[id] = foundRoms;
        }
        
        return complete;
    }

    /// <summary>
    /// Builds the upload binary for one queued game from the rom paths in activeSets. Returns the
    /// created file path, or an empty string if creating or filling the file failed.
    /// </summary>
    private string CreateGameBundle(string id)
    {
        // Stays empty if the file is never created, and is reset to empty on any exception.
        string tempBin = string.Empty;
        try
        {
            XmlNode game = manifest.GetGameByID(id);
            string name = game.Attributes["name"].Value;
            XmlNodeList romlist = game.SelectNodes("rom");
            tempBin = FileBrowserHelpers.CreateFileInDirectory(Path.Combine(Application.persistentDataPath, "bin"), name + ".bin");
            Hashtable hashRoms = (Hashtable)activeSets[id];
            // Decoder state is cleared before each game, so separate bundles do not share it.
            RomDecode.Reset();

            foreach (XmlNode node in romlist)
            {
                // Rom names are stripped of "=" and matched against the stored table in manifest
                // order; for a shared rom the value passed on is its "=" name instead of a path.
                string romname = MatchFilename(node.Attributes["name"].Value.Replace("=", string.Empty), hashRoms);
                RomDecode.Decode((string)hashRoms[romname], tempBin, romname, name);
            }
        }
        catch (Exception e)
        {
            Debug.Log("Error bundling game binary: " + e.ToString());
            tempBin = string.Empty;
        }
        return tempBin;
    }

    /// <summary>
    /// Values below 10 get a leading zero, so 7 shows as "07"; larger values are set as text.
    /// </summary>
    private void UpdateSegmentDisplay(SegmentDisplay s, int value)
    {
        if (value < 10)
        {
            s[0].SetChar('0');
            s[1].SetChar(value.ToString()[0]);
        }
        else s.SetText(value.ToString());
    }

    /// <summary>
    /// Compares against every row's id, so both installed and queued games count as listed.
    /// </summary>
    private bool IsGameListed(string id)
    {
        List<string> newids = new List<string>();
        foreach (GameObject x in installedButtons) newids.Add(GetOptionID(x));
        return newids.Contains(id);
    }

    /// <summary>
    /// Clones the scene object with the given name under the container. The id must parse as an
    /// integer below 0xE0 and exist in the manifest, otherwise no row is made and null is returned;
    /// "300" or "abc" give null.
    /// </summary>
    private GameObject AddGamePrefab(GameObject container, string name, string id)
    {
        GameObject prefab = GameObject.Find(name);
        int gameID;

        if (int.TryParse(id, out gameID))
        {
            if (gameID < 0xE0)
            {
                XmlNode g = manifest.GetGameByID(gameID);
                if (g != null)
                {
                    GameObject newItem = Instantiate(prefab);
                    newItem.transform.SetParent(container.transform, false);
                    newItem.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = g.Attributes["title"].Value;
                    newItem.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = id;
                    return newItem;
                }
                Debug.Log("Game Not Found: " + gameID);
            }
        }
        return null;
    }

    private void UpdateInstalledGames()
    {
        // The list is rebuilt from the FAT ids followed by the queued ids, with queued rows shown
        // in green.
        GameObject container = installedList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        // The rows are rebuilt checked, so no installed game stays marked for removal.
        romIDS.Clear();
        removeIDS.Clear();

        foreach (GameObject x in installedButtons)
        {
            Destroy(x);
        }
        installedButtons.Clear();

        foreach (string id in configManager.GetComponent<ConfigManager>().GetFat())
        {
            GameObject g = AddGamePrefab(container, "InstalledPrefab", id);
            if (g != null)
            {
                installedButtons.Add(g);
                romIDS.Add(id);
            }
        }

        foreach (string id in addIDS)
        {
            GameObject g = AddGamePrefab(container, "AddedPrefab", id);
            if (g != null)
            {
                installedButtons.Add(g);
                g.GetComponentsInChildren<TMPro.TMP_Text>()[0].color = Color.green;
            }
        }

        if (installedButtons.Count == 0) emptyText.GetComponent<CanvasGroup>().alpha = 1;
        else emptyText.GetComponent<CanvasGroup>().alpha = 0;

        // The layout is updated first so the new scroll position applies to the new rows; with
        // queued games the list scrolls to the bottom, where they appear.
        Canvas.ForceUpdateCanvases();
        installedList.GetComponent<UnityEngine.UI.ScrollRect>().verticalNormalizedPosition = (addIDS.Count > 0) ? 0f : 1f;
        installedText.GetComponent<TMPro.TMP_Text>().text = "(" + romIDS.Count + ")";
        // romCount is the offset of the first queued row, which the sort methods use.
        romCount = romIDS.Count;
        // Every row is checked because the rebuilt state has no removals.
        ToggleGames(installedButtons, true);
        ToggleViewActions();
    }

    /// <summary>
    /// Builds a row for each valid set, followed by red rows for incomplete ones, then sorts them
    /// by title and checks them all.
    /// </summary>
    private void UpdateAvailableGames()
    {
        GameObject container = availableList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (GameObject x in availableButtons)
        {
            Destroy(x);
        }
        availableButtons.Clear();
        availIDS.Clear();

        foreach (string id in validSets.Keys)
        {
            GameObject g = AddGamePrefab(container, "AvailablePrefab", id);
            if (g != null)
            {
                availableButtons.Add(g);
            }
        }
        foreach (string id in invalidSets.Keys)
        {
            GameObject g = AddGamePrefab(container, "UnavailablePrefab", id);
            if (g != null)
            {
                availableButtons.Add(g);
                g.GetComponentsInChildren<TMPro.TMP_Text>()[0].color = configManager.GetComponent<ConfigManager>().redColor;
            }
        }

        availableButtons.Sort(new SortByAlpha());
        for (int j = 0; j < availableButtons.Count; j++) availableButtons[j].transform.SetSiblingIndex(j);
        availableList.GetComponent<UnityEngine.UI.ScrollRect>().verticalNormalizedPosition = 1f;
        ToggleGames(availableButtons, true);
        ToggleViewActions();
    }

    /// <summary>
    /// Lists the active manifest games that have a non-empty description, shown by zip name and
    /// sorted by it.
    /// </summary>
    private void UpdateGameList()
    {
        GameObject container = gameList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (GameObject item in mameInfoItems) Destroy(item);
        mameInfoItems.Clear();

        XmlNodeList gameRow = manifest.manifest.SelectNodes("//manifest/game[@active=1]");
        foreach (XmlNode game in gameRow)
        {
            if (game != null)
            {
                XmlNode desc = game.SelectSingleNode("description");
                if (desc != null && !desc.InnerText.Equals(string.Empty))
                {
                    GameObject newItem = Instantiate(GameObject.Find("MamePrefab"));
                    newItem.transform.SetParent(container.transform, false);
                    newItem.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = game.Attributes["zip"].Value;
                    newItem.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = desc.InnerText;
                    mameInfoItems.Add(newItem);
                }
            }
        }

        mameInfoItems.Sort(new SortByAlpha());
        for (int j = 0; j < mameInfoItems.Count; j++) mameInfoItems[j].transform.SetSiblingIndex(j);
    }

    /// <summary>
    /// Lists the active remixes by zip name and text, sorted by zip name; DownloadRemix reads the
    /// name back from the row.
    /// </summary>
    private void UpdateRemixList()
    {
        GameObject container = remixList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (GameObject item in remixItems) Destroy(item);
        remixItems.Clear();

        XmlNodeList gameRow = manifest.manifest.SelectNodes("//manifest/remixes/remix[@active=1]");
        foreach (XmlNode game in gameRow)
        {
            if (game != null)
            {
                GameObject newItem = Instantiate(GameObject.Find("RemixPrefab"));
                newItem.transform.SetParent(container.transform, false);
                newItem.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = game.Attributes["zip"].Value;
                newItem.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = game.InnerText;
                remixItems.Add(newItem);
            }
        }

        remixItems.Sort(new SortByAlpha());
        for (int j = 0; j < remixItems.Count; j++) remixItems[j].transform.SetSiblingIndex(j);
    }

    /// <summary>
    /// Downloads each file in turn straight to persistent data, then restores the screen.
    /// </summary>
    IEnumerator DownloadFiles(string url, List<string> filenames)
    {
        foreach (string filename in filenames)
        {
            UnityWebRequest uwr = new UnityWebRequest(url + '/' + filename, "GET");
            string filePath = Path.Combine(Application.persistentDataPath, filename);
            uwr.downloadHandler = new DownloadHandlerFile(filePath);
            yield return uwr.SendWebRequest();
            // A failed download is logged and its file removed, so the next start fetches it again.
            // It still counts towards progress, so the dialog always closes.
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(uwr.error);
                File.Delete(filePath);
            }
            uwr.Dispose();
            downloaded++;
            UpdateProgressBar((float)downloaded / (float)filenames.Count, string.Empty);
        }
        EnableElements();
        CloseDialog(progressPanel);
    }
    /// <summary>
    /// A manifest rom name may give an alternative as "a|b". The first name is tried, then the
    /// second, and further ones are ignored; null means neither exists, so "u1|u1a" matches u1a
    /// when only u1a is present.
    /// </summary>
    private string MatchFilename(string filename, Hashtable fileset)
    {
        Debug.Log("FILE=" + filename);
        string[] names = filename.Split('|', System.StringSplitOptions.None);
        if (fileset.Contains(names[0])) return names[0];
        else if(names.Length > 1 && fileset.Contains(names[1])) return names[1];
        else return null;
    }
}
