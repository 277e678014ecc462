/*
 * Coordinates firmware and BIOS updates for a device reached through an IComInterface helper. It
 * loads an XML update manifest, downloads the files it lists into persistent storage with CRC
 * checks, and then replays a manifest script of text commands and Xmodem file uploads. Update
 * polls a set of request flags each frame and advances one step of the active request or script
 * state machine; most of these share the requestState counter. OnDataReceived, registered by
 * ConfigHelper, gathers device replies and clears isCMDRequest, which every step waits on before
 * moving on. A connection starts with DoACKRequest, whose prompt reply starts the version
 * sequence; high-score dumps, debug snapshots and console terminal commands reuse the same command
 * and transfer machinery.
 */
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IngameDebugConsole;
using SimpleFileBrowser;

public class BiosManager : MonoBehaviour
{
  /// <summary>
  /// Working copy of the manifest. LoadUpdateXML rebuilds it on every Reset, and RunUpdateScript
  /// appends cloned core commands into its terminal node, so those additions last only until the
  /// next reload.
  /// </summary>
  public XmlDocument xmlUpdate;
  public GameObject bkManager;
  public GameObject bleInterface;
  public GameObject serialInterface;
  public GameObject apiManager;
  public GameObject configManager;
  public GameObject debugManager;

  public GameObject view;
  public GameObject scoresView;
  public GameObject uploaderView;

  public GameObject firmInfo;
  public GameObject biosInfo;
  public GameObject infoText;
  public Button firmButton;
  public Button biosButton;
  public Button wizardButton;

  /// <summary>
  /// Dialogs are shown and hidden through their Animator's isHidden flag.
  /// </summary>
  public GameObject updatePanel;
  public GameObject infoPanel;
  public GameObject errorPanel;
  public GameObject connMsgPanel;
  public GameObject biosPanel;
  public GameObject optionsPanel;
  public GameObject hssPanel;
  public GameObject firmInfoList;
  /// <summary>
  /// Release-note rows created from the script's note nodes; each LoadUpdateXML destroys and
  /// rebuilds them.
  /// </summary>
  public List<GameObject> firmInfoItems = new List<GameObject>();

  public Sprite greenButton;
  public Sprite redButton;
  public Sprite greenInfo;
  public Sprite redInfo;
  public Sprite wizardOn;
  public Sprite wizardOff;

  /// <summary>
  /// Buttons disabled while a dialog opened through OpenDialog is shown, and re-enabled by
  /// CloseDialog.
  /// </summary>
  public GameObject[] elements;

  /// <summary>
  /// updateID, biosID, appID and bundleID come from the first script node's id, bios, app and
  /// bundle attributes; a value that fails to parse becomes 0.
  /// </summary>
  public int updateID = 0;
  public int biosID = 0;
  public float appID = 0;
  public float bundleID = 0;
  /// <summary>
  /// Package version text the device reports through "get-pref pkg"; set to updateID after a
  /// firmware script succeeds.
  /// </summary>
  public string pkgVersion;
  /// <summary>
  /// BIOS version from the "vn" reply, truncated to an integer; set to biosID after a BIOS script
  /// finishes.
  /// </summary>
  public int biosVersion = 0;

  public bool isBiosReady = false;
  public bool isWizardMode = true;
  public bool isUpdateValid = false;

  /// <summary>
  /// isBiosRequest, isUpdateRequest, isDownloadRequest and isFetchFirmware make Update call their
  /// step methods once per frame until those methods clear them; isACKRequest instead makes Update
  /// only time the handshake.
  /// </summary>
  public bool isACKRequest = false;
  public bool isBiosRequest = false;
  public bool isUpdateRequest = false;
  public bool isDownloadRequest = false;
  public bool isFetchFirmware = false;
  /// <summary>
  /// Selects BIOS handling in RunUpdateScript and DoUpdateRequest: a different progress text, no
  /// wait for a closing prompt after an upload, and a disconnect when the script ends.
  /// </summary>
  public bool isBiosUpdate = false;

  /// <summary>
  /// Maps a target id to its download URL after LoadUpdateXML, and to the local file path once
  /// DownloadFile or RunUpdateScript resolves it; the "bios" entry comes from the bios script. crcs
  /// holds the optional "lo,hi" decimal CRC string for each id.
  /// </summary>
  private Hashtable targets = new Hashtable();
  private Hashtable crcs = new Hashtable();

  /// <summary>
  /// Script node being run. LoadUpdateXML points it at the script whose id equals updateID, and
  /// DoUpdateScript can switch it to the bios script.
  /// </summary>
  private XmlNode _script = null;
  /// <summary>
  /// keys, fileIndex, downloaded and failed track one download pass. fileIndex counts coroutines
  /// started, downloaded counts those finished whatever their result, and failed lists keys to
  /// retry.
  /// </summary>
  private List<string> keys = new List<string>();
  private int fileIndex = 0;
  private int downloaded = 0;
  private List<string> failed = new List<string>();
  /// <summary>
  /// Set after a first pass with failures, so the next pass fetches only the failed keys; a second
  /// failing pass ends the fetch.
  /// </summary>
  private bool retryDownload = false;

  /// <summary>
  /// Clone of the downloaded manifest root, kept so later reloads rebuild xmlUpdate from memory
  /// instead of the network.
  /// </summary>
  private XmlNode _xmlUpdate = null;
  /// <summary>
  /// Script commands selected in RunUpdateScript state 1. cmdIndex is the next one to run, and
  /// targetIdx numbers file uploads for the progress text.
  /// </summary>
  private XmlNodeList commands = null;
  private int cmdIndex = 0;
  private int targetIdx = 0;
  /// <summary>
  /// cmdCRC holds the expected CRC in the device's "lo:hi" form for cmdTarget, the preference key
  /// it is stored under. cmdUpdate is the upload command sent after the CRC check.
  /// </summary>
  private string cmdCRC =  string.Empty;
  private string cmdTarget = string.Empty;
  private string cmdUpdate = string.Empty;
  /// <summary>
  /// Last Xmodem packet number seen during an upload; -1 makes the first frame count as progress.
  /// </summary>
  private int packet = -1;
  /// <summary>
  /// 0 runs the full script, a value below 0xE0 selects terminal commands by their group attribute,
  /// and a value above 0xE0 selects a single core by id.
  /// </summary>
  private int cmdGroup = 0;
  /// <summary>
  /// When true, uploads ignore the CRC stored on the device and always resend the file.
  /// </summary>
  private bool skipCRC = false;
  private bool isDownloading = false;
  private bool isFirmwareDownloaded = false;
  private bool isXMLDownloaded = false;

  /// <summary>
  /// ackTime measures the handshake wait. timer is shared between that wait and the two-second
  /// resend of the Xmodem start request. timeout counts frames without upload progress.
  /// </summary>
  private float ackTime = 0;
  private float timer = 0;
  private int timeout = 0;

  private bool isCMDRequest = false;
  private bool isVersionRequest = false;
  private bool isHSSRequest = false;
  private bool isDebugTerminal = false;

  private bool isDebugRequest = false;
  private bool isBetaUpdate = false;
  private string downloadPath;

  /// <summary>
  /// Step counter shared by the version, BIOS, update, download, HSS and debug request methods. -1
  /// means idle, and each call advances one step. Because all of them share it, two of these
  /// requests must not run at once.
  /// </summary>
  private int requestState = -1;
  /// <summary>
  /// -1 before a script starts, 1 while filtering cores, 2 while sending commands, 3 after success
  /// and 4 after a send error; 0 does nothing. Update drives the script whenever the value isn't
  /// -1.
  /// </summary>
  private int scriptState = -1;
  /// <summary>
  /// cmdString is the command with its trailing newline; cmdResponse accumulates the text reply
  /// until the '&gt;' prompt.
  /// </summary>
  private string cmdString = null;
  private string cmdResponse = null;
  /// <summary>
  /// Binary reply buffer, filled from offset readCnt. A reply, prompt included, has to fit in its
  /// 276 bytes, since CopyTo throws beyond that.
  /// </summary>
  private byte[] cmdResponseData = new byte[276];
  private bool isBinary = false;
  private int readCnt = 0;
  private int cmdIdx = 0;
  /// <summary>
  /// One-byte buffer for sending a command one character at a time outside Bios76 mode. cmdIdx is
  /// the next character, and cmdSent turns true once the echo phase ends.
  /// </summary>
  private byte[] cmdBuffer = new byte[1];
  private bool cmdSent = false;
  /// <summary>
  /// PlayerPrefs key holding the bundle id (see GetBundleID) of the last file set downloaded in
  /// full.
  /// </summary>
  private string pkgCacheName = "PKGCache";

  /// <summary>
  /// Set for serial links by DoACKRequest, and by GetBiosVersion for versions above 7.5. When set,
  /// commands go out as one string instead of character by character.
  /// </summary>
  private bool isBios76 = false;

  private IComInterface helper = null;
  private BKStreamManager stream;
  private GameObject progressBar;
  private List<GameObject> optionsButtons = new List<GameObject>();
  private List<string> optionIDS = new List<string>();
  private List<string> coreIDS = new List<string>();

  private bool isAppCurrent = false;
  /// <summary>
  /// isAppCurrent and isBiosUpdated together enable the firmware buttons in ToggleUpdateInfo.
  /// </summary>
  private bool isBiosUpdated = false;
  /// <summary>
  /// Set once the first ACK timeout has sent CR/LF, so that pair goes out only once per handshake.
  /// </summary>
  private bool ackTimeout = false;

  /// <summary>
  /// Returns every request to idle, then reloads the manifest and decides whether firmware files
  /// must be fetched. A pending send error stops it before the reload, leaving the error for Update
  /// to report.
  /// </summary>
  void Reset()
  {
    isCMDRequest = false;
    isVersionRequest = false;
    isUpdateRequest = false;
    isDownloading = false;
    isFetchFirmware = false;
    isFirmwareDownloaded = false;
    retryDownload = false;
    stream.isReceiveRequest = false;
    stream.isSendRequest = false;
    ackTimeout = false;
    requestState = -1;
    scriptState = -1;
    cmdGroup = 0;

    if (stream.isSendError) return;

    LoadUpdateXML();

    // A bundle id that differs from the cached one, or beta mode, forces a fresh download.
    // Otherwise the cache counts only if every target's file is still on disk. Example: cached
    // "42-3" against manifest id 43 gives "43-3", so the files are fetched again.
    if (!PlayerPrefs.GetString(pkgCacheName, string.Empty).Equals(GetBundleID()) || isBetaUpdate)
    {
      isFetchFirmware = true;

    }
    else
    {
      bool filesExist = true;
      foreach (string key in targets.Keys) if (!FileBrowserHelpers.FileExists(GetTargetPath(key))) filesExist = false;

      if (filesExist)
        isFirmwareDownloaded = true;
      else
        isFetchFirmware = true;
    }
  }

  /// <summary>
  /// Creates the stream manager in Awake so that the Reset called from Start finds it.
  /// </summary>
  void Awake()
  {
    stream = gameObject.AddComponent<BKStreamManager>();
  }

  void Start()
  {
    // Console commands for beta manifests, the storage path, stream speed and raw terminal
    // commands.
    DebugLogConsole.AddCommand<bool>("beta", "Enable/Disable beta update", SetBetaUpdate);
    DebugLogConsole.AddCommand("path", "Displays temporary files path", DisplayPath);
    DebugLogConsole.AddCommand<int>("speed", "Set stream speed", SetStreamSpeed);
    DebugLogConsole.AddCommand<string>("cmd", "Execute terminal command", TerminalCmd);
    Reset();

    // Seeds coreIDS with every core the manifest lists, so all cores start selected; text index 1
    // of each option holds the core id.
    foreach (GameObject option in optionsButtons)
    {
      string id = option.GetComponentsInChildren<TMPro.TMP_Text>()[1].text;
      coreIDS.Add(id);
    }

    ToggleViewActions();

    // A manifest app value above 9 shows a blocking notice and leaves isAppCurrent false, which
    // keeps firmware updates disabled. A manifest that never loaded leaves appID at 0, which
    // counts as current.
    if (appID > 9f)
    {
      biosPanel.GetComponentInChildren<TMPro.TMP_Text>().text = "App version (%) is available\nfrom vendor.example/downloads\n\nFirmware update and High Score uploading disabled.\n".Replace("%", appID.ToString());
      bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
    }
    else
    {
      isAppCurrent = true;
    }
  }

  /// <summary>
  /// Per-frame driver. A pending handshake is timed first and blocks all other work. After that,
  /// each active request gets one step, and the manifest, network and send-error dialogs are
  /// checked again.
  /// </summary>
  void Update()
  {
    if (isACKRequest)
    {
      ackTime += Time.deltaTime;
      timer += Time.deltaTime;
      // After ComAck1Timeout a single CR/LF is sent. If no prompt arrives by ComAck2Timeout, the
      // link is dropped and the failure reported. Once ackTimeout is set, the first test fails, so
      // later frames check only the second limit.
      if (ackTime > BKResources.ComAck1Timeout && !ackTimeout)
      {
        Debug.Log("ACK TIMEOUT.. SENDING CR/LN");
        ackTimeout = true;
        helper.SendByte(0x0D);
        helper.SendByte(0x0A);
      }
      else if (ackTime > BKResources.ComAck2Timeout)
      {
        Debug.Log("ACK TIMEOUT");
        isACKRequest = false;
        ackTimeout = false;
        helper.Disconnect();
        bkManager.GetComponent<BKManager>().OnConnectionFailed();
      }
      return;
    }

    if (isVersionRequest)
      DoVersionRequest();

    // Empty arguments are fine here because DoUpdateRequest uses its arguments only in its first
    // step, which has already run.
    if (isUpdateRequest)
      DoUpdateRequest(string.Empty, string.Empty, 0, string.Empty);

    if(isBiosRequest)
      DoBiosRequest(string.Empty, false);

    if(isFetchFirmware)
      DownloadFirmwareFiles();

    // A lost connection during a script resets everything and replaces the progress dialog with
    // the connection message.
    if (scriptState != -1)
    {
      if (!helper.IsDeviceConnected())
      {
        Reset();
        CloseDialog(updatePanel);
        OpenDialog(connMsgPanel);
      }
      else
      {
        RunUpdateScript();
      }
    }

    // Only one of the two receives runs per frame; HSS wins when both flags are set.
    if (isHSSRequest || isDownloadRequest)
    {
      if (isHSSRequest)
        DoHSSRequest();
      else
        DoDownloadRequest(string.Empty, string.Empty);

      // While the transfer waits to start, Xmodem.SendC is repeated about every two seconds until
      // Xmodem leaves INIT.
      if (requestState == 1 && Xmodem.state == Xmodem.INIT)
      {
        if (timer > 2)
        {
          timer = 0;
          Xmodem.SendC(helper);
        }
        else {
          timer += Time.deltaTime;
        }
      }
    }

    // The helper is queried here on every frame that gets past the handshake. DoDebugRequest
    // clears doDebug after one reply.
    if (helper.IsDeviceConnected() && debugManager.GetComponent<DebugManager>().doDebug)
    {
      isDebugRequest = true;
      DoDebugRequest();
    }

    // Checking isHidden keeps these notices from reopening every frame while they are shown. A
    // missing or invalid manifest takes priority over the network notice, which is skipped for
    // Wi-Fi connections.
    if (!apiManager.GetComponent<APIManager>().hssTable.isManifestValid || !isUpdateValid)
    {
      if (biosPanel.GetComponent<Animator>().GetBool("isHidden"))
      {
        biosPanel.GetComponentInChildren<TMPro.TMP_Text>().text = BKResources.ComLoadData;
        bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
      }
    }
    else if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi && Application.internetReachability == NetworkReachability.NotReachable && biosPanel.GetComponent<Animator>().GetBool("isHidden"))
    {
      biosPanel.GetComponentInChildren<TMPro.TMP_Text>().text = BKResources.ComNetwork;
      bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
    }

    // The flag itself is not cleared here, so the panel opens again each time it is hidden while
    // the error stands.
    if (stream != null && stream.isSendError && errorPanel.GetComponent<Animator>().GetBool("isHidden"))
    {
      errorPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.UpdatesSendError;
      OpenDialog(errorPanel);
    }
  }

  /// <summary>
  /// Must run once a connection exists. It takes the active com interface from BKManager, routes
  /// its incoming data to OnDataReceived and passes it to the stream manager.
  /// </summary>
  public void ConfigHelper()
  {
    this.helper = bkManager.GetComponent<BKManager>().GetComInstance();
    this.helper.SetOnDataCallback(OnDataReceived);
    this.stream.SetHelper(helper);
  }

  /// <summary>
  /// Display names sit at text index 0 of each option; ids are at index 1.
  /// </summary>
  public List<string> GetCoreNames()
  {
    List<string> names = new List<string>();
    foreach (GameObject option in optionsButtons)
    {
      names.Add(option.GetComponentsInChildren<TMPro.TMP_Text>()[0].text);
    }
    return names;
  }

  /// <summary>
  /// Fills the firmware and BIOS rows by comparing the device package version with updateID.
  /// Example: "41" against 42 shows the red update state, while "42" or higher shows the green
  /// reinstall state; unparsable text counts as 0. The firmware buttons at indices 0 and 2 are
  /// enabled only when both the app and the BIOS are current.
  /// </summary>
  private void ToggleUpdateInfo()
  {
    int.TryParse(pkgVersion, out int firmID);
    firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = firmID.ToString();
    biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = biosVersion.ToString();

    if (firmID >= updateID)
    {
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[3].text = BKResources.UpdatesButtonReinstall;
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = BKResources.UpdatesFirmReinstall;
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
      firmInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
    }
    else {
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[3].text = BKResources.UpdatesButtonUpdate;
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = BKResources.UpdatesFirmUpdate.Replace("%", updateID.ToString());
      firmInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
      firmInfo.GetComponentInChildren<Button>().image.sprite = redButton;
    }

    if (isBiosUpdated)
    {
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[3].text = BKResources.UpdatesButtonReinstall;
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = BKResources.UpdatesBiosReinstall;
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
      biosInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
    }
    else
    {
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[3].text = BKResources.UpdatesButtonUpdate;
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = BKResources.UpdatesBiosUpdate.Replace("%", biosID.ToString());
      biosInfo.GetComponentsInChildren<TMPro.TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
      biosInfo.GetComponentInChildren<Button>().image.sprite = redButton;
    }

    if (isAppCurrent && isBiosUpdated)
    {
      firmInfo.GetComponentsInChildren<Button>()[0].interactable = true;
      firmInfo.GetComponentsInChildren<Button>()[2].interactable = true;
      infoText.GetComponentInChildren<TMPro.TMP_Text>().text = string.Empty;
    }
    else
    {
      firmInfo.GetComponentsInChildren<Button>()[0].interactable = false;
      firmInfo.GetComponentsInChildren<Button>()[2].interactable = false;
      if (!isAppCurrent)
        infoText.GetComponentInChildren<TMPro.TMP_Text>().text = "Please update BitKit2 app to enable firmware update.\n";
      else
        infoText.GetComponentInChildren<TMPro.TMP_Text>().text = "Please update Bios to enable firmware update.\n";
    }
  }

  /// <summary>
  /// Opening the options panel first syncs its toggles to the committed selection in coreIDS,
  /// discarding unsaved toggling. Every dialog disables the main view's buttons.
  /// </summary>
  public void OpenDialog(GameObject obj)
  {
    if (obj.name.Contains("OptionsPanel"))
    {
      foreach (GameObject option in optionsButtons)
      {
        option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn = false;
      }

      foreach (string id in coreIDS)
      {
        foreach (GameObject option in optionsButtons)
        {
          if (option.GetComponentsInChildren<TMPro.TMP_Text>()[1].text.Equals(id))
          {
            option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn = true;
          }
        }
      }
    }
    DisableElements();
    obj.GetComponent<Animator>().SetBool("isHidden", false);
  }

  /// <summary>
  /// Closing the options panel commits the working selection optionIDS to coreIDS; after Start,
  /// this is the only place coreIDS changes.
  /// </summary>
  public void CloseDialog(GameObject obj)
  {
    if (obj.name.Contains("OptionsPanel"))
    {
      coreIDS.Clear();
      foreach (string id in optionIDS)
      {
        coreIDS.Add(id);
      }
    }
    obj.GetComponent<Animator>().SetBool("isHidden", true);
    EnableElements();
  }

  /// <summary>
  /// Restores optionIDS from coreIDS first, so the commit inside CloseDialog copies back the
  /// unchanged selection.
  /// </summary>
  public void CancelDialog(GameObject obj)
  {
    if (obj.name.Contains("OptionsPanel"))
    {
      optionIDS.Clear();
      foreach (string id in coreIDS)
      {
        optionIDS.Add(id);
      }
    }
    CloseDialog(obj);
  }

  /// <summary>
  /// Reloads the manifest and redraws the version rows. It also ends RunUpdateScript by returning
  /// scriptState to -1.
  /// </summary>
  public void Refresh()
  {
    Reset();
    ToggleUpdateInfo();
  }

  /// <summary>
  /// value runs from 0 to 1 and the label truncates it; for example, 0.456 shows 45%. An empty
  /// message leaves its text unchanged.
  /// </summary>
  private void UpdateProgressBar(float value, string msg1, string msg2)
  {
    updatePanel.GetComponentInChildren<Slider>().value = value;
    updatePanel.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = ((int)(value*100)).ToString() + "%";
    if(msg1 != string.Empty) updatePanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = msg1;
    if(msg2 != string.Empty) updatePanel.GetComponentsInChildren<TMPro.TMP_Text>()[2].text = msg2;
  }

  private void DisableElements()
  {
    foreach (GameObject element in elements)
    {
      element.GetComponent<Button>().interactable = false;
    }
    view.GetComponent<CanvasGroup>().alpha = 0.1f;
  }

  public void EnableElements()
  {
    foreach (GameObject element in elements)
    {
      element.GetComponent<Button>().interactable = true;
    }
    view.GetComponent<CanvasGroup>().alpha = 1f;
  }

  /// <summary>
  /// Keeps the screen awake during transfers; false returns to the system setting.
  /// </summary>
  private void DisableDim(bool disable)
  {
    if (disable)
      Screen.sleepTimeout = SleepTimeout.NeverSleep;
    else
      Screen.sleepTimeout = SleepTimeout.SystemSetting;
  }

  /// <summary>
  /// Keeps optionIDS in step with one option's toggle without duplicating ids, then refreshes the
  /// check-all and uncheck-all buttons.
  /// </summary>
  public void ToggleOption(GameObject option)
  {
    string coreID = option.GetComponentsInChildren<TMPro.TMP_Text>()[1].text;
    bool isSelected = option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn;

    if (optionIDS.Contains(coreID) && !isSelected)
    {
      optionIDS.Remove(coreID);
    }
    else if (!optionIDS.Contains(coreID) && isSelected)
    {
      optionIDS.Add(coreID);

    }
    ToggleViewActions();
  }

  /// <summary>
  /// Options without a Toggle child are skipped.
  /// </summary>
  public void ToggleOptions(bool on)
  {
    foreach (GameObject option in optionsButtons)
    {
      if (option.GetComponentInChildren<UnityEngine.UI.Toggle>() != null)
      {
        option.GetComponentInChildren<UnityEngine.UI.Toggle>().isOn = on;
      }
    }
  }

  /// <summary>
  /// Wizard mode sets skipCRC for the next DoUpdateScript. With it off, every file is resent
  /// regardless of the CRC stored on the device.
  /// </summary>
  public void ToggleWizardMode()
  {
    isWizardMode = !isWizardMode;
    if (isWizardMode)
      wizardButton.image.sprite = wizardOn;
    else
      wizardButton.image.sprite = wizardOff;
  }

  /// <summary>
  /// Dims CheckAll when every core is selected and UncheckAll when none is; with a partial
  /// selection both stay fully visible.
  /// </summary>
  private void ToggleViewActions()
  {
    GameObject checkAll = optionsPanel.transform.GetChild(0).transform.Find("CheckAll").gameObject;
    GameObject uncheckAll = optionsPanel.transform.GetChild(0).transform.Find("UncheckAll").gameObject;
    if (optionIDS.Count == 0)
    {
      checkAll.GetComponent<CanvasGroup>().alpha = 1f;
      uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
    }
    else if (optionIDS.Count == optionsButtons.Count)
    {
      checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
      uncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
    }
    else
    {
      checkAll.GetComponent<CanvasGroup>().alpha = 1f;
      uncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
    }
  }

  /// <summary>
  /// Starts the connection handshake: Update times the wait, and OnDataReceived ends it on a '&gt;'
  /// prompt. Serial links switch straight to Bios76 whole-string commands, and each link type gets
  /// its own opening byte.
  /// </summary>
  public void DoACKRequest()
  {
    ackTime = 0;
    isACKRequest = true;
    if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodSerial)
    {
      isBios76 = true;
      helper.SendByte(0x05);
    }
    else
    {
      isBios76 = false;
      helper.SendByte(0x0F);
    }
  }

  /// <summary>
  /// Takes two calls. The first sends cmd. The second is held back by the isCMDRequest guard until
  /// the prompt arrives and then just ends the request. The reply stays readable through
  /// GetBiosResponse or GetBiosResponseData.
  /// </summary>
  public void DoBiosRequest(string cmd, bool binary)
  {
    if (isCMDRequest) return;
    
    switch (requestState)
    {
      case -1:
        requestState = 0;
        isBiosRequest = true;
        isBinary = binary;
        SendCommand(cmd);
        break;
      case 0:
        isBiosRequest = false;
        isBinary = false;
        requestState = -1;
        break;
    }
  }
  /// <summary>
  /// Runs once per frame while isFetchFirmware is set. The first call builds the key list and opens
  /// the progress dialog; later calls start one DownloadFile coroutine per frame. Example: 5 keys
  /// with 2 failures set retryDownload, the next call rebuilds the list from those 2, and a failure
  /// on that retry shows the download error and disables both update buttons.
  /// </summary>
  public void DownloadFirmwareFiles()
  {
    if (!isDownloading)
    {
      keys.Clear();
      if (!retryDownload)
      {
        foreach (string key in targets.Keys) keys.Add(key);
      }
      else
      {
        foreach (string key in failed) keys.Add(key);
      }
      failed.Clear();

      fileIndex = 0;
      downloaded = 0;
      OpenDialog(updatePanel);
      UpdateProgressBar(0, BKResources.UpdatesDownloadTitle, BKResources.UpdatesDownloading);
      isDownloading = true;
    }
    else
    {
      // The pass ends once every started coroutine has reported back. An empty target list ends on
      // the next frame, because downloaded and keys.Count are both 0.
      if (fileIndex < keys.Count)
      {
        StartCoroutine(DownloadFile(keys[fileIndex++]));
      }
      else if (downloaded == keys.Count)
      {
        isDownloading = false;
        if (failed.Count == 0)
        {
          isFetchFirmware = false;
          isFirmwareDownloaded = true;
          retryDownload = false;
          CloseDialog(updatePanel);
          // Recording the bundle id lets Reset trust these files later without downloading them
          // again.
          PlayerPrefs.SetString(pkgCacheName, GetBundleID());
          Debug.Log("Firmware files downloaded.");
        }
        else
        {
          if (!retryDownload)
          {
            retryDownload = true;
          }
          else
          {
            isFetchFirmware = false;
            isFirmwareDownloaded = false;
            retryDownload = false;
            firmButton.interactable = false;
            biosButton.interactable = false;
            CloseDialog(updatePanel);
            bkManager.GetComponent<BKManager>().ShowDownloadError();
            Debug.Log("Firmware download failed for " + failed.Count + " files.");
          }
        }
      }
    }
  }

  /// <summary>
  /// Update calls this once per frame while scriptState isn't -1; each value's meaning is given on
  /// the scriptState field.
  /// </summary>
  public void RunUpdateScript()
  {
    switch (scriptState)
    {
      case 0:
        break;
      case -1:
        // Resolves each target to its local file path. The keys are copied first because assigning
        // into the Hashtable while enumerating its Keys would invalidate the enumerator.
        keys.Clear();
        foreach (string key in targets.Keys) keys.Add(key);
        foreach (string key in keys)
        {
          string path = GetTargetPath(key);
          targets[key] = path;
        }
        scriptState = 1;
        break;
      case 1:
        // Drops the cores this run skips and removes their targets, so the upload count leaves
        // them out. These are unselected cores in a full update, all cores in a group repair, and
        // every other core in a single-core repair. Kept cores' commands are cloned into the
        // terminal node after its own commands.
        foreach(XmlNode core in _script.SelectNodes("core"))
        {
          string id = core.Attributes["id"].Value;
          if ((cmdGroup == 0 && !coreIDS.Contains(id)) || (cmdGroup != 0 && (cmdGroup > 0xE0 && cmdGroup.ToString() != id || cmdGroup > 0 && cmdGroup < 0xE0)))
          {
            string url = core.SelectSingleNode("cmd").Attributes["target"].Value;
            targets.Remove(url);
            continue;
          }
          XmlNode cmd = core.SelectSingleNode("cmd").Clone();
          _script.SelectSingleNode("terminal").AppendChild(cmd);
        }

        // Picks the commands to run; for example, cmdGroup 2 selects terminal commands with
        // group="2".
        if (cmdGroup == 0)
          commands = _script.SelectNodes("terminal/cmd");
        else if (cmdGroup < 0xE0)
          commands = _script.SelectNodes("terminal/cmd[@group=\"" + cmdGroup.ToString() + "\"]");
        else
          commands = _script.SelectNodes("terminal/cmd[@id=\"" + cmdGroup.ToString() + "\"]");

        foreach (XmlNode cmd in commands) Debug.Log(cmd.OuterXml);

        cmdIndex = 0;
        targetIdx = 0;
        scriptState = 2;
        OpenDialog(updatePanel);
        break;
      case 2:
        // Runs one command per frame, and only after the previous command and upload have
        // finished.
        if(cmdIndex < commands.Count && !isCMDRequest && !isUpdateRequest && !stream.isSendError)
        {
          XmlNode cmd = commands[cmdIndex++];
          if (cmd.Attributes["target"] != null)
          {
            if (!isBiosUpdate)
            {
              // Builds the progress text. targetIdx counts uploads so far. total is one less than
              // the remaining target count, or for a repair the number of the group's target
              // commands (1 for a single core). Example: 6 entries in targets give "Uploading FPGA
              // file (1 of 5)".
              int group = 0;
              int digit = ++targetIdx;
              int total = targets.Count-1;
              string txt = "FPGA file";
              if (cmd.Attributes["group"] != null)
                int.TryParse(cmd.Attributes["group"].InnerText, out group);

              if (group == 1) txt = "System data";
              else if (group == 2) txt = "System core";

              if (cmdGroup != 0)
              {
                total = 1;
                if(cmdGroup < 0xE0)
                  total = _script.SelectNodes("terminal/cmd[boolean(@target) and @group=\"" + cmdGroup.ToString() + "\"]").Count;
              }

              string count = digit.ToString() + " of " + total.ToString();
              UpdateProgressBar(0f, BKResources.UpdatesUploadTitle, "Uploading " + txt + " (" + count + ")");
            }
            else
            {
              UpdateProgressBar(0f, BKResources.UpdatesUploadTitle, BKResources.UpdatesBiosUpload);
            }

            // The manifest's "lo,hi" CRC becomes "lo:hi" so it can be compared with, and stored
            // as, the device preference named after the target id.
            string target = cmd.Attributes["target"].Value;
            string path = (string)targets[target];
            string key = (string)crcs[target];
            bool check = false;

            if (key != null && key != string.Empty)
            {
              cmdCRC = key.Replace(',', ':');
              cmdTarget = target;
              check = true;
            }

            // Upload size in blocks defaults to SectorSize. A size attribute replaces it, and
            // TryParse writes 0 if that text isn't a number.
            int size = BKResources.SectorSize;
            string blocks = cmd.Attributes["size"] != null ? cmd.Attributes["size"].Value : string.Empty;
            if(blocks != null && blocks != string.Empty)
              int.TryParse(blocks, out size);

            // Update finishes this upload through isUpdateRequest, and this state waits for it
            // before running the next command.
            DoUpdateRequest(path, check, cmd.InnerText, size, "ProgressBar_Update");
          }
          else
          {
            // Commands without a target are plain text commands.
            SendCommand(cmd.InnerText);
          }

          Debug.Log(cmd.OuterXml);
        }
        else if(cmdIndex == commands.Count && !isCMDRequest && !isUpdateRequest)
        {
          // With all commands done, the new version is recorded locally; the rows are redrawn only
          // in state 3.
          scriptState = 3;
          CloseDialog(updatePanel);
          if (!isBiosUpdate)
          {
            pkgVersion = updateID.ToString();
            infoPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.UpdatesFirmUpdated;
          }
          else
          {
            biosVersion = biosID;
            infoPanel.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = BKResources.UpdatesBiosUpdated;
          }
        }
        else if(stream.isSendError)
        {
          scriptState = 4;
          CloseDialog(updatePanel);
        }
        break;
      case 3:
        // The success dialog appears only for full updates, not repairs, and a BIOS update ends
        // with a disconnect.
        if(cmdGroup == 0)
          OpenDialog(infoPanel);

        if (isBiosUpdate) this.helper.Disconnect();
        Refresh();
        Debug.Log("Update finished.");
        break;
      case 4:
        // Refresh sets scriptState back to -1 but keeps the send error, so Reset skips the
        // manifest reload.
        Refresh();
        this.helper.Disconnect();
        Debug.Log("Upload error - Update aborted.");
        break;
    }
  }

  /// <summary>
  /// Selects the bios script or the firmware script matching updateID, then runs the first state
  /// directly to resolve file paths; Update carries on from state 1.
  /// </summary>
  public void DoUpdateScript(bool bios)
  {
    if (bios)
    {
      _script = xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]");
    }
    else
    {
      _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID.ToString() + "]");
    }
    isBiosUpdate = bios;
    skipCRC = !isWizardMode;
    cmdGroup = 0;
    RunUpdateScript();
  }

  /// <summary>
  /// Repairs always resend files. group goes into cmdGroup: below 0xE0 it names a terminal command
  /// group, above it a single core id.
  /// </summary>
  public void DoRepairScript(int group)
  {
    _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID.ToString() + "]");
    isBiosUpdate = false;
    skipCRC = true;
    cmdGroup = group;
    RunUpdateScript();
  }

  /// <summary>
  /// Reads the high-score data. It sends "get-hss" and starts an Xmodem receive after the reply.
  /// Progress is shown against 512 packets, so packet 128 shows 25%. When the transfer is done, it
  /// parses 256 pages of 256 bytes into the score table and switches to the uploader view.
  /// </summary>
  public void DoHSSRequest()
  {
    if (isCMDRequest) return;

    switch (requestState)
    {
      case -1:
        requestState = 0;
        isHSSRequest = true;
        SendCommand("get-hss");
        break;
      case 0:
        requestState = 1;
        stream.isReceiveRequest = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Xmodem.packet_number = 0;
        OpenDialog(hssPanel);
        break;
      case 1:
        GameObject ProgressBar_HSS = GameObject.Find("ProgressBar_HSS");
        ProgressBar_HSS.GetComponent<Slider>().value = Xmodem.packet_number/512f;
        ProgressBar_HSS.GetComponentInChildren<TMPro.TMP_Text>().text = ((int)(Xmodem.packet_number / 512f*100)).ToString() + "%";

        if (Xmodem.state == Xmodem.DONE)
        {
          stream.isReceiveRequest = false;
          Screen.sleepTimeout = SleepTimeout.SystemSetting;
          Xmodem.state = Xmodem.INIT;

          CloseDialog(hssPanel);
          HSSTable hssTable = apiManager.GetComponent<APIManager>().hssTable;
          hssTable.ResetScores();
          byte[] buffer = new byte[256];
          for (int i = 0; i < 256; ++i)
          {
            stream.GetPage(i, buffer);
            hssTable.ParseRecord(buffer);
          }
          apiManager.GetComponent<APIManager>().XmlScores = hssTable.GetScoresXml(false);
          requestState = 2;
        }
        break;
      case 2:
        isHSSRequest = false;
        requestState = -1;
        scoresView.SetActive(false);
        uploaderView.SetActive(true);
        break;
    }
  }

  /// <summary>
  /// Runs after the handshake, alternating between sending a command and using its reply. "vn"
  /// gives the BIOS version, "get-pref cex" goes to ConfigManager, "get-pref pkg" gives pkgVersion,
  /// and the binary "get-fat" reply becomes the FAT data. The last step starts output and marks the
  /// BIOS ready.
  /// </summary>
  private void DoVersionRequest()
  {
    if (isCMDRequest)
      return;

    switch (requestState)
    {
      case -1:
        requestState = 0;
        isBinary = false;
        biosVersion = 0;
        SendCommand("vn");
        break;
      case 0:
        requestState = 1;
        // GetBiosVersion may switch to Bios76 mode, so every later command in this sequence is
        // sent as a whole string.
        biosVersion = GetBiosVersion(cmdResponse);
        isBiosUpdated = CheckBiosVersion(biosVersion);
        if (!isBiosUpdated)
        {
          biosPanel.GetComponentInChildren<TMPro.TMP_Text>().text = BKResources.ComBiosVersion.Replace("%", biosID.ToString().TrimStart('0'));
          bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
        }
        break;
      case 1:
        requestState = 2;
        SendCommand("get-pref cex");
        break;
      case 2:
        configManager.GetComponent<ConfigManager>().SetCEX(cmdResponse);
        requestState = 3;
        break;
      case 3:
        requestState = 4;
        SendCommand("get-pref pkg");
        break;
      case 4:
        requestState = 5;
        pkgVersion = cmdResponse;
        isBinary = true;
        SendCommand("get-fat");
        break;
      case 5:
        configManager.GetComponent<ConfigManager>().SetFat(cmdResponseData);
        isBinary = false;
        requestState = -1;
        ToggleUpdateInfo();
        isVersionRequest = false;
        bkManager.GetComponent<BKManager>().StartOutput();
        isBiosReady = true;
        break;
    }
  }

  /// <summary>
  /// Overload without a CRC check, used for terminal uploads.
  /// </summary>
  public void DoUpdateRequest(string path, string cmd, int size, string panel)
  {
    DoUpdateRequest(path, false, cmd, size, panel);
  }

  /// <summary>
  /// Upload state machine. It sets up the stream, can read the device's stored CRC and skip the
  /// file on a match, sends the upload command, streams the file over Xmodem while watching for
  /// stalls, and finally stores the new CRC. The crc flag and the other arguments matter only in
  /// the first step.
  /// </summary>
  public void DoUpdateRequest(string path, bool crc, string cmd, int size, string panel)
  {
    if (isCMDRequest) return;
    switch (requestState)
    {
      case -1:
        requestState = 0;
        isUpdateRequest = true;
        progressBar = GameObject.Find(panel);
        stream.SetFilePath(path);
        stream.blocks = size;
        cmdUpdate = cmd;
        // With crc set and skipCRC off, the stored CRC is requested first. With skipCRC on, cmdCRC
        // is kept, so the new value is still saved after a forced upload. Without crc, cmdCRC is
        // cleared and nothing is saved.
        if (crc && !skipCRC)
        {
          SendCommand("get-pref " + cmdTarget);
        }
        else if(!crc)
        {
          cmdCRC = string.Empty;
        }
      break;
      case 0:
        requestState = 1;
        // A stored CRC equal to the expected one skips straight to the last step. Otherwise the
        // upload command is sent, and its reply, ended by a prompt or an Xmodem banner, releases
        // the next step.
        if(!skipCRC && cmdCRC != string.Empty && cmdResponse.Equals(cmdCRC))
        {
          requestState = 4;
          progressBar.GetComponentInChildren<TMPro.TMP_Text>().text = "100%";
          Debug.Log("Skipping file - CRC Match");
        }
        else
        {
          SendCommand(cmdUpdate);
        }
        break;
      case 1:
        requestState = 2;
        stream.isSendRequest=true;
        Xmodem.packet_number = 0;
        packet = -1;
        DisableDim(true);
      break;
      case 2:
        // Progress is packets sent over stream.blocks; for example, 64 of 256 shows 25%. timeout
        // counts consecutive frames with no new packet, so a stall of ComUpdateTimeout frames ends
        // the upload.
        progressBar.GetComponent<Slider>().value = (float)Xmodem.packet_number / (float)stream.blocks;
        progressBar.GetComponentInChildren<TMPro.TMP_Text>().text = ((int)((float)Xmodem.packet_number / (float)stream.blocks * 100)).ToString() + "%";
        if (packet != Xmodem.packet_number)
        {
          timeout = 0;
          packet = Xmodem.packet_number;
        }
        else timeout++;

        if (Xmodem.state == Xmodem.DONE || timeout == BKResources.ComUpdateTimeout)
        {
          requestState = 3;
          Xmodem.state = Xmodem.INIT;
          stream.isSendRequest = false;
          // Outside BIOS updates, the device's closing prompt is awaited like a command reply
          // before the next step. A BIOS upload instead clears isUpdateRequest at once, so Update
          // stops driving this method.
          if (!isBiosUpdate)
          {
            isCMDRequest = true;
            cmdResponse = string.Empty;
          }
          else
          {
            isUpdateRequest = false;
          }
          DisableDim(false);
          if (isDebugTerminal)
          {
            CloseDialog(updatePanel);
            isDebugTerminal = false;
          }
          // A stall is reported as a send error, which RunUpdateScript turns into an abort and
          // Update into the error dialog.
          if (timeout == BKResources.ComUpdateTimeout)
          {
            stream.isSendError = true;
            break;
          }
        }
      break;
      case 3:
        requestState = 4;
        // After a completed upload with a known CRC, the device stores that CRC so a later run can
        // skip the file.
        if (cmdCRC != string.Empty && timeout != BKResources.ComUpdateTimeout)
        {
          SendCommand("set-pref " + cmdTarget + "," + cmdCRC);
        }
      break;
      case 4:
        isUpdateRequest = false;
        requestState = -1;
      break;
    }
  }

  /// <summary>
  /// Terminal download. It sends cmd and starts an Xmodem receive after the reply, then writes
  /// 0x10000 bytes of the shared sector buffer to downloadPath. Progress assumes 512 packets, as in
  /// DoHSSRequest.
  /// </summary>
  public void DoDownloadRequest(string path, string cmd)
  {
    if (isCMDRequest) return;

    switch (requestState)
    {
      case -1:
        requestState = 0;
        isDownloadRequest = true;
        downloadPath = path;
        SendCommand(cmd);
        break;

      case 0:
        requestState = 1;
        stream.isReceiveRequest = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Xmodem.packet_number = 0;
        break;

      case 1:
        GameObject ProgressBar_Update = GameObject.Find("ProgressBar_Update");
        ProgressBar_Update.GetComponent<Slider>().value = Xmodem.packet_number/512f;
        ProgressBar_Update.GetComponentInChildren<TMPro.TMP_Text>().text = ((int)(Xmodem.packet_number / 512f*100)).ToString() + "%";

        if (Xmodem.state == Xmodem.DONE)
        {
          stream.isReceiveRequest = false;
          Screen.sleepTimeout = SleepTimeout.SystemSetting;
          Xmodem.state = Xmodem.INIT;

          CloseDialog(updatePanel);
          // The directory is what remains after the file name is removed from the path.
          string filename = Path.GetFileName(downloadPath);
          FileBrowserHelpers.CreateFileInDirectory(downloadPath.Replace(filename, string.Empty), filename);
          FileBrowserHelpers.AppendBytesToFile(downloadPath, BKStreamManager.sector, 0x10000);
          requestState = 2;
        }
        break;

      case 2:
        isDownloadRequest = false;
        requestState = -1;
        break;
    }
  }

  /// <summary>
  /// Gives the reset command one second before the link is closed.
  /// </summary>
  public IEnumerator ResetConnection()
  {
    SendCommand("reset");
    yield return new WaitForSeconds(1);
    helper.Disconnect();
  }

  public string GetBiosResponse()
  {
    return cmdResponse;
  }

  public byte[] GetBiosResponseData()
  {
    return cmdResponseData;
  }

  /// <summary>
  /// Fetches the manifest once, from the beta URL if enabled, and afterwards rebuilds it from the
  /// stored clone. A failed fetch logs and returns, leaving isUpdateValid, targets and the version
  /// values as they were. On success it reads the version attributes, fills targets and crcs, and
  /// rebuilds the core options and release notes from the selected script.
  /// </summary>
  private void LoadUpdateXML()
  {
    this.xmlUpdate = new XmlDocument();
    // A null resolver stops the document from loading external resources such as DTDs.
    this.xmlUpdate.XmlResolver = null;
    if (!isXMLDownloaded)
    {
      string url = BKResources.updateURL;
      if (isBetaUpdate) url = BKResources.betaURL;

      try
      {
        this.xmlUpdate.Load(url);
        this._xmlUpdate = this.xmlUpdate.DocumentElement.Clone();
        this.isUpdateValid = true;
        isXMLDownloaded = true;
      }
      catch (System.Exception e)
      {
        Debug.Log("Error loading update xml: " + e);
        return;
      }
    }
    else
    {
      this.xmlUpdate.LoadXml(_xmlUpdate.OuterXml);
    }

    // The version values come from the first script in document order. Example: bios="7.6" parses
    // to 7.6, and biosID becomes 7.
    int.TryParse(this.xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["id"].Value, out updateID);
    float.TryParse(this.xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bios"].Value, out float tempBios);
    biosID = (int)tempBios;
    float.TryParse(this.xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["app"].Value, out appID);
    float.TryParse(this.xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bundle"].Value, out bundleID);

    this._script = this.xmlUpdate.SelectSingleNode("//script[@id=" + updateID.ToString() + "]");
    targets.Clear();
    crcs.Clear();
    // A target needs both id and url; a missing crc only turns off verification for that target.
    foreach (XmlNode node in _script.SelectNodes("target"))
    {
      string id = string.Empty;
      string url = string.Empty;
      string crc = string.Empty;

      if (node.Attributes["id"] != null)
        id = node.Attributes["id"].Value;

      if (node.Attributes["crc"] != null)
        crc = node.Attributes["crc"].Value;

      if (node.Attributes["url"] != null)
        url = node.Attributes["url"].Value;

      if (id != string.Empty && url != string.Empty)
      {
        targets[id] = url;
        if (!crc.Equals(string.Empty))
        {
          crcs[id] = crc;
        }
      }
    }

    // Option buttons are rebuilt from the script's core nodes. optionIDS is cleared but coreIDS is
    // kept, so the committed core selection survives a reload when the ids match.
    foreach (GameObject go in optionsButtons)
    {
      Destroy(go);
    }
    optionsButtons.Clear();
    optionIDS.Clear();

    // GameObject.Find returns only active objects, so both prefabs must be active in the scene.
    GameObject OptionPrefab = GameObject.Find("OptionsPrefab");
    GameObject scroller = optionsPanel.transform.GetChild(0).transform.GetChild(0).gameObject;
    GameObject buttons = scroller.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
    foreach (XmlNode core in _script.SelectNodes("core"))
    {
      string id = core.Attributes["id"].Value;
      string name = core.Attributes["name"].Value;
      GameObject button = Instantiate(OptionPrefab);
      button.transform.SetParent(buttons.transform, false);
      button.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = name;
      button.GetComponentsInChildren<TMPro.TMP_Text>()[1].text = id;
      optionsButtons.Add(button);
    }

    scroller.GetComponent<ScrollRect>().verticalNormalizedPosition = 1.0f;

    foreach (GameObject item in firmInfoItems)
    {
      Destroy(item);
    }
    firmInfoItems.Clear();
    XmlNodeList notes = _script.SelectNodes("note");
    buttons = firmInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
    foreach (XmlNode note in notes)
    {
      if (note != null)
      {
        GameObject update = Instantiate(GameObject.Find("UpdatePrefab"));
        update.transform.SetParent(buttons.transform, false);
        update.GetComponentsInChildren<TMPro.TMP_Text>()[0].text = note.InnerText;
        firmInfoItems.Add(update);
      }
    }
    firmInfoList.GetComponent<ScrollRect>().verticalNormalizedPosition = 0.0f;

    // The BIOS image, if the bios script lists one, is downloaded with the firmware files under
    // the key "bios".
    XmlNode bios = this.xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]/target");
    if(bios != null && bios.Attributes["url"] != null)
    {
      string url = bios.Attributes["url"].Value;
      targets["bios"] = url;
    }

  }

  /// <summary>
  /// Callback for incoming data, handled by phase: handshake, command reply (text or binary), or
  /// Xmodem stream data.
  /// </summary>
  private void OnDataReceived()
  {
    if (!this.helper.Available()) return;

    if (isACKRequest)
    {
      byte[] buffer = this.helper.Read();
      // A lone CR or LF, such as the echo of the CR/LF sent by Update, is ignored. A chunk ending
      // in '>' completes the handshake, the rest of the input is drained, and the version sequence
      // starts on the next frame.
      if (buffer.Length == 1 && (buffer[0] == 0x0A || buffer[0] == 0x0D))
      {
        return;
      }
      else if (buffer[buffer.Length - 1] == 0x3E)
      {
        Debug.Log("ACK!");
        isACKRequest = false;
        isCMDRequest = false;
        isVersionRequest = true;
        while (this.helper.Available()) this.helper.Read();
      }
    }
    else if (isCMDRequest)
    {
      // Character pacing: each chunk received triggers the next character until a chunk starting
      // with LF arrives. Example for "vn\n": SendCommand sends 'v', an echoed 'v' sends 'n', an
      // echoed 'n' sends the newline, and a chunk starting with LF ends this phase.
      if (!isBios76 && !cmdSent)
      {
        byte[] buffer = this.helper.Read();
        if (buffer[0] == 0x0A)
        {
          cmdSent = true;
        }
        else
        {
          cmdBuffer[0] = (byte)cmdString.ToCharArray()[cmdIdx++];
          this.helper.SendData(cmdBuffer);
        }
        return;
      }
      // A text reply ends at a chunk whose last character is '>', and the prompt and surrounding
      // whitespace are trimmed. An Xmodem start banner also ends the reply, handing control to the
      // transfer step.
      if (!isBinary)
      {
        while (this.helper.Available())
        {
          string buffer = this.helper.ReadString();
          cmdResponse += buffer;
          if (buffer.ToCharArray()[buffer.Length - 1] == '>')
          {
            isCMDRequest = false;
            cmdResponse = cmdResponse.TrimEnd('>').Trim();
            Debug.Log("[" + cmdResponse + "]");
          }

          Debug.Log("[" + buffer + "]");
        }

        if (cmdResponse.Contains("Xmodem file receive\n\r") || cmdResponse.Contains("Start Xmodem file transfer"))
        {
          isCMDRequest = false;
          Debug.Log("[" + cmdResponse + "]");
        }
      }
      else
      {
        // A binary reply ends when the last three bytes received are LF, CR, '>'; those bytes stay
        // in cmdResponseData.
        while (this.helper.Available())
        {
          byte[] buffer = this.helper.Read();
          buffer.CopyTo(cmdResponseData, readCnt);
          readCnt += buffer.Length;
          if (readCnt >= 3 && cmdResponseData[readCnt - 3] == 0x0A && cmdResponseData[readCnt - 2] == 0x0D && cmdResponseData[readCnt - 1] == 0x3E)
          {
            readCnt = 0;
            isCMDRequest = false;
          }
        }
      }
    }
    else
    {
      // Outside commands, data belongs to whichever stream transfer is active.
      if (stream.isReceiveRequest)
      {
        stream.ReceiveData(this.helper.Read());
      }
      else if (stream.isSendRequest)
      {
        stream.SendData(this.helper.Read());
      }
      else
      {
        Debug.Log("UNEXPECTED: [" + this.helper.ReadString() + "]");
      }
    }
  }

  /// <summary>
  /// Starts a command and marks it pending. The isCMDRequest guard in each request method then
  /// waits until OnDataReceived sees the end of the reply.
  /// </summary>
  public void SendCommand(string cmd)
  {
    Debug.Log("CMD: " + cmd);
    cmdString = cmd + "\n";
    cmdResponse = string.Empty;
    isCMDRequest = true;
    if (isBios76)
    {
      this.helper.SendString(cmdString);
      return;
    }
    cmdIdx = 0;
    cmdSent = false;
    cmdBuffer[0] = (byte)cmdString.ToCharArray()[cmdIdx++];
    this.helper.SendData(cmdBuffer);
  }

  /// <summary>
  /// Downloads one target into its local path. Every outcome increments downloaded, which is how
  /// DownloadFirmwareFiles detects the end of a pass. Only a successful, CRC-matching file replaces
  /// the URL in targets with the path. Progress shows finished over started downloads; for example,
  /// 2 finished of 4 started gives 50%.
  /// </summary>
  IEnumerator DownloadFile(string key)
  {
    string url = (string)targets[key];
    UnityEngine.Networking.UnityWebRequest uwr = new UnityEngine.Networking.UnityWebRequest(url, UnityEngine.Networking.UnityWebRequest.kHttpVerbGET);
    string path = GetTargetPath(key);
    uwr.downloadHandler = new UnityEngine.Networking.DownloadHandlerFile(path);
    yield return uwr.SendWebRequest();

    if (uwr.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
    {
      Debug.LogError(uwr.error);
      failed.Add(key);
    }
    else
    {
      // A missing crcs entry reads as null, so such files are accepted without verification.
      if(crcs[key] != null && !CheckFileCRC(path, (string)crcs[key]))
      {
        Debug.Log("Failed CRC !!");
        failed.Add(key);
      }
      else
      {
        targets[key] = path;
        failed.Remove(key);
      }
    }
    uwr.Dispose();
    downloaded++;
    UpdateProgressBar((float)downloaded / (float)fileIndex, string.Empty, string.Empty);
  }

  /// <summary>
  /// The local file name is the last '/' segment of the target's value, so the method gives the
  /// same path whether that value is a URL or an already resolved path. Example:
  /// ".../files/core.bin" maps to core.bin under persistentDataPath.
  /// </summary>
  private string GetTargetPath(string key)
  {
    string[] fileParts = ((string)targets[key]).Split('/');
    return System.IO.Path.Combine(Application.persistentDataPath, fileParts[fileParts.Length - 1]);
  }

  /// <summary>
  /// Compares the file's CRC with the manifest's "lo,hi" decimal pair. Example: a computed 0x1A2B
  /// gives hi 26 and lo 43, which matches "43,26". A malformed string, a missing file or a read
  /// error logs and returns false.
  /// </summary>
  private bool CheckFileCRC(string path, string crc_str)
  {
    int dl_crc = 0x00;
    string[] crcs = crc_str.Split(',');
    try{
      int dl_loCrc = int.Parse(crcs[0]);
      int dl_hiCrc = int.Parse(crcs[1]);

      int pLength = (int)FileBrowserHelpers.GetFilesize(path);
      FileStream fs = File.OpenRead(path);
      byte[] buffer = new byte[8192];
      int total = 0;
      int result = -1;
      while (fs != null && total < pLength && result != 0)
      {
        result = fs.Read(buffer, 0, 8192);
        total += result;
        if (result != 0)
        {
          // A short chunk, such as the last one of a file, is hashed only as far as it was read.
          dl_crc = CalcCRC(result < buffer.Length ? buffer[..result] : buffer, dl_crc);
        }
      }
      fs.Close();

      byte hiCrc = (byte)(dl_crc >> 8);
      byte loCrc = (byte)dl_crc;

      Debug.Log("Downloaded " + path + " = " + loCrc.ToString() + "," + hiCrc.ToString());
      if (dl_loCrc == loCrc && dl_hiCrc == hiCrc) return true;
    }
    catch(System.Exception e)
    {
      Debug.Log(e.ToString());
    }
    return false;
  }

  /// <summary>
  /// CRC-16 with polynomial 0x1021, most significant bit first. Passing the previous result as crc
  /// chains chunks together, and CheckFileCRC starts from 0. Bits above 16 pile up in the int, but
  /// left shifts never carry them down, so the low 16 bits the caller uses are unaffected.
  /// </summary>
  private int CalcCRC(byte[] buffer, int crc)
  {
    int i;

    int idx = 0;
    int length = buffer.Length;

    while (--length >= 0)
    {
      // Shift binds tighter than XOR, so the byte enters the high half of the 16-bit value.
      crc = crc ^ buffer[idx++] << 8;
      i = 8;
      do
      {
        if ((crc & 0x8000) != 0)
        {
          crc = crc << 1 ^ 0x1021;
        }
        else
        {
          crc = crc << 1;
        }
      } while (--i != 0);
    }
    return crc;
  }

  /// <summary>
  /// Only 1, 2 and 3 change the mode; any other value just logs the current one. Mode 3 is printed
  /// as 4.
  /// </summary>
  private void SetStreamSpeed(int speed)
  {
    if (speed == 1 || speed == 2 || speed == 3) stream.mode = (byte)speed;
    Debug.Log("Stream speed = SOH" + (stream.mode == 3 ? "4" : stream.mode.ToString()));
  }

  /// <summary>
  /// Clearing isXMLDownloaded makes the next Reset fetch the manifest again, and beta mode also
  /// forces a fresh file download.
  /// </summary>
  private void SetBetaUpdate(bool b)
  {
    isBetaUpdate = b;
    isXMLDownloaded = false;
    Refresh();
    Debug.Log((b ? "Enabled" : "Disabled") + " Beta update");
  }
  private void DisplayPath()
  {
    Debug.Log("Temp Path: " + Application.persistentDataPath);
  }
  /// <summary>
  /// The command is routed by keywords: upload words open a file picker, other "get" commands open
  /// a save picker, and anything else goes to the device directly. Only "get-debug" and "get-reg"
  /// expect binary replies.
  /// </summary>
  private void TerminalCmd(string cmdString)
  {
    // Quotes are stripped and the text lower-cased before matching. Examples: "update-fpga" opens
    // a file picker, while "get-pref pkg" and "get-reg" go straight to the device, the latter as
    // binary.
    bool binary = false;
    string cmd = cmdString.Replace("\"", "").ToLower();
    if (cmd.Contains("update") || cmd.Contains("write") || cmd.Contains("save"))
    {
      // isDebugTerminal makes DoUpdateRequest close the progress dialog when the upload ends.
      isDebugTerminal = true;
      StartCoroutine(ShowLoadDialogCoroutine(cmd));
    }
    else if (cmd.Contains("get") && !cmd.Contains("pref") && !cmd.Equals("get-debug") && !cmd.Equals("get-reg"))
    {
      StartCoroutine(ShowSaveDialogCoroutine(cmd));
    }
    else
    {
      if (cmd.Equals("get-debug") || cmd.Equals("get-reg")) binary = true;
      DoBiosRequest(cmd, binary);
    }
  }

  /// <summary>
  /// Uploads the picked file with a size chosen from the command. A save command whose second comma
  /// field is "11" and "update-fpga" use CoreSize, "update-config" uses ConfigSize, "update-sys"
  /// uses SysSize, and everything else uses SectorSize. A save command needs a comma, since its
  /// second field is read.
  /// </summary>
  IEnumerator ShowLoadDialogCoroutine(string cmd)
  {
    yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, BKResources.GamesLoadTitle, BKResources.GamesLoadButton);
    if (FileBrowser.Success)
    {
      string path = FileBrowser.Result[0];
      OpenDialog(updatePanel);
      UpdateProgressBar(0f, string.Empty, "Uploading file...");
      int size = BKResources.SectorSize;
      if (cmd.Contains("save"))
      {
        if(cmd.Split(',')[1].Equals("11"))
          size = BKResources.CoreSize;
      }
      else if (cmd.Equals("update-config"))
      {
        size = BKResources.ConfigSize;
      }
      else if (cmd.Equals("update-fpga"))
      {
        size = BKResources.CoreSize;
      }
      else if (cmd.Equals("update-sys"))
      {
        size = BKResources.SysSize;
      }
      DoUpdateRequest(path, cmd, size, "ProgressBar_Update");
    }

  }

  /// <summary>
  /// Saves the device's reply to cmd into the chosen file through DoDownloadRequest; a cancelled
  /// dialog does nothing.
  /// </summary>
  IEnumerator ShowSaveDialogCoroutine(string cmd)
  {
    yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, null, "Save", "Save");
    if(FileBrowser.Success)
    {
      string path = FileBrowser.Result[0];
      OpenDialog(updatePanel);
      UpdateProgressBar(0f, string.Empty, "Downloading file...");
      DoDownloadRequest(path, cmd);
    }
  }

  /// <summary>
  /// Takes one debug snapshot. It sends "gd" as a binary request, passes the reply buffer to
  /// DebugManager, and clears doDebug so Update stops requesting.
  /// </summary>
  private void DoDebugRequest()
  {
    if (isCMDRequest) return;

    switch (requestState)
    {
      case -1:
        requestState = 0;
        isBinary = true;
        SendCommand("gd");
        break;
      case 0:
        requestState = -1;
        debugManager.GetComponent<DebugManager>().doDebug = false;
        debugManager.GetComponent<DebugManager>().UpdateDebug(cmdResponseData);
        isBinary = false;
        isDebugRequest = false;
        break;
    }
  }

  /// <summary>
  /// Parses the text before the first '-' with the fixed prefix removed. For example, a version
  /// part of 7.6 returns 7, and text that isn't a number returns 0. Above 7.5 it also enables
  /// Bios76 mode, picks the stream speed by interface type (3 for serial, the configured speed for
  /// TCP, 2 otherwise) and sends the same byte DoACKRequest uses on serial links.
  /// </summary>
  private int GetBiosVersion(string version)
  {
    float.TryParse(version.Split('-')[0].Replace("BitKit Bios", "").Trim(), out float result);
    if(result > 7.5f)
    {
      isBios76 = true;
      if (this.helper is SerialInterface) SetStreamSpeed(3);
      else if (this.helper is TCPInterface) SetStreamSpeed(configManager.GetComponent<ConfigManager>().GetComSpeed());
      else SetStreamSpeed(2);
      this.helper.SendByte(0x05);
      Debug.Log("Enabled Bios76 mode.");
    }
    return (int)result;
  }

  /// <summary>
  /// Accepts the manifest BIOS version or the next one; for example, biosID 7 accepts 7 and 8.
  /// </summary>
  private bool CheckBiosVersion(int version)
  {
    if (version == biosID || version == biosID+1) return true;
    else return false;
  }

  /// <summary>
  /// Combines the script id and the bundle value, for example "42-3". The result is stored under
  /// pkgCacheName to tell whether cached files match the manifest.
  /// </summary>
  private string GetBundleID()
  {
    return updateID.ToString() + "-" + bundleID.ToString();
  }
}
