/*
 * Drives the app's connection screen. It picks a communication back end, scans for devices, lets
 * the user pick one, connects, and waits for a firmware acknowledgement before unlocking the other
 * buttons. Update polls the selected IComInterface every frame for scan status, connection state
 * and the connect timeout, and calls OnScanComplete, OnConnected or OnConnectionFailed as these
 * change. The isScanning, isConnecting and ack flags carry this state from one frame to the next.
 * SetComMethod must set the helper before Update or Connect run, since both use it directly. The
 * class also dims and locks the listed elements while dialogs are open, holds the window at 16:9
 * after a resize and plays a short intro animation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

public class BKManager : MonoBehaviour
{
    public GameObject bleInterface;
    public GameObject serialInterface;
    public GameObject tcpInterface;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject scoresInterface;
    public GameObject profileInterface;
    public GameObject newsInterface;
    public GameObject menu;
    public GameObject help;
    public GameObject uploader;
    public GameObject pairPanel;
    public GameObject wifiPanel;
    public GameObject connectButton;
    public GameObject buttons;
    public GameObject hssButton;
    public GameObject adminButton;
    public GameObject debugButton;
    public GameObject versionText;
    public GameObject electric;
    public GameObject number2;

    public GameObject downloadPanel;
    public GameObject firmMsgPanel;

    public Sprite connectImage;
    public Sprite disconnectImage;
    public Text statusText;
    /// <summary>
    /// Buttons that DisableElements and EnableElements lock and unlock; each one must carry a
    /// Button component, since the GetComponent result is used without a check.
    /// </summary>
    public GameObject[] elements;

    /// <summary>
    /// Template found by name in Start and cloned once for each device name in OnScanComplete.
    /// </summary>
    private GameObject prefab;
    private GameObject deviceContainer;
    /// <summary>
    /// Clones now shown in the pair list; StartScan destroys and clears them before each new scan.
    /// </summary>
    private List<GameObject> deviceButtons = new List<GameObject>();
    /// <summary>
    /// Set by StartOutput once the link is accepted. While it is true, a lost connection makes
    /// Update call OnConnectionFailed, which then plays the disconnect sound instead of showing an
    /// error.
    /// </summary>
    private bool ack;
    private int deviceCount;

    /// <summary>
    /// The change of helper.IsActiveScan() from true to false is what makes Update call
    /// OnScanComplete.
    /// </summary>
    private bool isScanning;
    private bool isConnecting;
    /// <summary>
    /// Remembers that the download or firmware-message panel was showing, so elements are
    /// re-enabled only once, on the first frame both panels are hidden.
    /// </summary>
    private bool isDownloadDialog;
    /// <summary>
    /// Name passed to helper.ConnectDevice; an empty value means nothing was found, and PairDevice
    /// then scans again.
    /// </summary>
    private string deviceName = "";
    private string errorMsg;
    /// <summary>
    /// Seconds spent connecting, accumulated from Time.deltaTime and compared with
    /// BKResources.ComConnectTimeout; OnConnectionFailed resets it to 0.
    /// </summary>
    private float timeout;
    private int lastWidth, lastHeight;
    /// <summary>
    /// Seconds the screen size has differed from lastWidth and lastHeight.
    /// </summary>
    private float resizeTime;

    private IComInterface helper;

    //Handle animation 2
    private int animate2 = 60;

    public void Start()
    {
        //Force 30fps
        Application.targetFrameRate = 30;

        //Enable menu status indicator
        menu.SetActive(true); 
        electric.SetActive(true);

        //Set bootup state
        Debug.unityLogger.logEnabled = true;
        adminButton.SetActive(false);
        debugButton.SetActive(false);

        // GameObject.Find returns only active objects, so DevicePrefab and DeviceButtons must be
        // active in the scene when Start runs.
        prefab = GameObject.Find("DevicePrefab");
        deviceContainer = GameObject.Find("DeviceButtons");

        //Connect button.
        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;
        // The other buttons stay locked until StartOutput unlocks them after a connection.
        ToggleButtons(false);

        //Scores
        scoresInterface.GetComponent<ScoresInterface>().RefreshScores();

        //Profile
        profileInterface.GetComponent<ProfileInterface>().OnEnable();

        //News
        newsInterface.GetComponent<NewsInterface>().OnEnable();

        //Screen anti flicker
        lastWidth = Screen.width;
        lastHeight = Screen.height;

        Debug.Log("BKManager Started.");
    }

    public void Update()
    {
        //Screen anti flickering
        if (Screen.width != lastWidth || Screen.height != lastHeight)
        {
            // The new size must hold for more than a second before it is handled, so dragging a
            // window edge does not reset the resolution on every frame.
            resizeTime += Time.deltaTime;

            if (resizeTime > 1f)
            {
                lastWidth = Screen.width;
                lastHeight = Screen.height;

                // The height is forced to 16:9 of the new width. For example, a width of 1280
                // gives 1280 * 9 / 16 = 720; integer division drops any remainder.
                int fixedHeight = lastWidth * 9 / 16;
                Screen.SetResolution(lastWidth, fixedHeight, false);
            }
        }
        else
        {
            resizeTime = 0;
        }

        //Intro Menu - always displaying
        if(menu.activeSelf && menu.GetComponent<CanvasGroup>().alpha > 0.1f) {
            // Shown only while the menu is active and not dimmed, because DisableElements sets the
            // alpha to exactly 0.1, which fails the > 0.1f test.
            electric.SetActive(true);
        } else {
            electric.SetActive(false);
        }

        //Animate number 2
        if (animate2 != 0)
        {
            // Runs once per frame for the first 60 frames.
            DoAnimate2();
            animate2--;
        }

        //Handle device scan
        if (!isScanning)
        {
            // The flag is taken from the helper, so a scan already running in the helper is
            // noticed. For the serial back end, StartScan sets the flag itself.
            isScanning = helper.IsActiveScan();
        }
        else if (isScanning && !helper.IsActiveScan())
        {
            OnScanComplete();
        }

        //Connect - device connected?
        if (isConnecting && helper.IsDeviceConnected())
        {
            // OnConnected clears isConnecting, so this branch runs once for each connect attempt.
            OnConnected();
        }

        //Connect - device error?
        else if (isConnecting)
        {
            //Wait for ack until timeout
            timeout += Time.deltaTime;
            // At 30 fps and a 10-second limit, this is about 300 frames.
            if (timeout > BKResources.ComConnectTimeout)
            {
                OnConnectionFailed();
            }
        }
        //Connect - why ACK has been cleared?
        if (ack && !helper.IsDeviceConnected())
        {
            // The link dropped after StartOutput. OnConnectionFailed clears ack, so the drop is
            // reported only once.
            OnConnectionFailed();
        }

        //Errors and Downloads Dialog rolled out?
        if (!downloadPanel.GetComponent<Animator>().GetBool("isHidden") || !firmMsgPanel.GetComponent<Animator>().GetBool("isHidden"))
        {
            // Called on every frame while either panel is showing.
            DisableElements();
            isDownloadDialog = true;
        }
        //Handle dialogs hidden
        else if (isDownloadDialog)
        {
            isDownloadDialog = false;
            // Runs only once per hide, because isDownloadDialog is cleared first.
            EnableElements();
        }
    }

    public IComInterface GetComInstance()
    {
        return helper;
    }

    public void SetComMethod(int method)
    {
        // Selects the back end by the BKResources.ComMethod code. An unknown value keeps the
        // previous helper, but ConfigHelper below still runs.
        switch (method)
        {
            case BKResources.ComMethodBluetoothLE:
                helper = bleInterface.GetComponent<BLEInterface>().GetInstance();
                break;

            case BKResources.ComMethodSerial:
                helper = serialInterface.GetComponent<SerialInterface>().GetInstance();
                break;

            case BKResources.ComMethodWiFi:
                helper = tcpInterface.GetComponent<TCPInterface>().GetInstance();
                break;
        }
        //Update readonly state
        biosManager.GetComponent<BiosManager>().ConfigHelper();
    }

    public void SetComSpeed(int speed)
    {
    }

    public bool IsWiFiConnected()
    {
        // True only when the current helper is the TCP back end and reports a connection.
        if (helper.IsDeviceConnected() && helper is TCPInterface)
        {
            return true;
        }
        return false;
    }

    //Connect Button
    public void Connect()
    {
        // Ignored while a scan or a BIOS acknowledgement request is pending.
        if(isScanning || biosManager.GetComponent<BiosManager>().isACKRequest)
        {
            //Busy searching
            return;
        }

        statusText.text = string.Empty;

        // The same button both connects and disconnects: while connected, a press runs
        // BiosManager.ResetConnection as a coroutine.
        if (helper.IsDeviceConnected())
        {
            //Reset Console Connection
            StartCoroutine(biosManager.GetComponent<BiosManager>().ResetConnection());            

        } else
        {
            ack = false;
            deviceName = string.Empty;
            // Resets state for a fresh attempt. errorMsg is the text OnConnectionFailed shows if
            // no ack arrives.
            errorMsg = BKResources.ComFailed;
            connectButton.GetComponent<Button>().interactable = false;

            // WiFi has no scan step; the dialog asks the user to join the device's network first.
            if(configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi)
            {
                StartScan();
            }
            else
            {
                //Direct WiFi - no need to scan
                ShowWifiDialog();
            }
        }
    }

    //Pair dialog - select / connect selected device
    public void PairDevice(GameObject btn)
    {
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi)
        {
            // In WiFi mode the name is always the fixed WiFi device name, so the rescan branch
            // below is never taken.
            deviceName = BKResources.WiFiDeviceName;
        }

        // An empty name means the last scan found nothing, and the same button then starts a new
        // scan.
        if (deviceName.Equals(string.Empty))
        {
            //No device found - search again
            btn.GetComponent<Button>().interactable = false;
            StartScan();
        }
        else
        {
            if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi)
            {
                CloseDialog(pairPanel);
            } else
            {
                CloseDialog(wifiPanel);
            }
            
            //Update Display
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnecting;
            // Connecting is asynchronous: Update polls helper.IsDeviceConnected while isConnecting
            // is true, and fails the attempt after ComConnectTimeout seconds.
            connectButton.GetComponent<Button>().interactable = false;

            //Connect to device name
            helper.ConnectDevice(deviceName);

            //Wait for ack
            isConnecting = true;

            Debug.Log("Connecting: " + deviceName);
        }
    }

    //Select device from scroll selector
    public void SelectDevice(GameObject obj)
    {
        // The entry's label text becomes the device name, so it must match the name the helper
        // returned from GetDeviceNames.
        deviceName = obj.GetComponentInChildren<TMP_Text>().text;
    }

    //Allow output to device
    public void StartOutput()
    {
        //Update Display
        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComDisconnect;
        // Switches the button to its disconnect look. Setting ack afterwards arms the dropped-link
        // check in Update.
        connectButton.GetComponent<Button>().image.overrideSprite = disconnectImage;
        connectButton.GetComponent<Button>().image.color = Color.red;
        connectButton.GetComponent<Button>().interactable = true;

        ToggleButtons(true);

        //Enable TX to device
        ack = true;

        GameObject.Find("AudioConnected").GetComponentInChildren<AudioSource>().Play();
    }

    //Display a dialog
    public void OpenDialog(GameObject obj)
    {
        // A dialog's visibility is the Animator's isHidden bool; Update reads the same bool on the
        // download and firmware panels.
        DisableElements();
        //Animate a dialog roll-in
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    //Close a dialog
    public void CloseDialog(GameObject obj)
    {
        //Animate a dialog roll-up
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();

        //Force connect to close pair dialog
        if(obj.name.Equals("PairPanel"))
        {
            // Matched by GameObject name, so renaming the pair panel in the scene stops this label
            // reset.
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        }
    }

    public void ShowDownloadError()
    {
        OpenDialog(firmMsgPanel);
    }

    public void testScores()
    {
        // Builds the high-score XML from the API manager's table and logs it, then hides the menu
        // and shows the uploader.
        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;
        apiManager.GetComponent<APIManager>().XmlScores = hss.GetScoresXml(true);
        Debug.Log(apiManager.GetComponent<APIManager>().XmlScores.OuterXml);

        menu.SetActive(false);
        uploader.SetActive(true);
    }

    //Search for BitKit devices
    private void StartScan()
    {
        //Update display
        if (!configManager.GetComponent<ConfigManager>().Paired)
        {
            // The searching label is shown only when ConfigManager reports the device as not
            // paired.
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComSearch;
        }

        //Clear selector
        foreach (GameObject btn in deviceButtons)
        {
            Destroy(btn);
        }
        deviceButtons.Clear();

        //Start scan for device (see SerialInterface for details)
        helper.ScanDevices();
        if (helper is SerialInterface)
        {
            // Only the serial back end sets the flag here; for the other back ends, Update takes
            // it from helper.IsActiveScan().
            isScanning = true;
        }

        Debug.Log("Started Scan...");
    }

    //Device scan completed - display pair dialog
    private void OnScanComplete()
    {
        // Clearing the flag returns Update to watching for the next scan.
        isScanning = false;
        deviceCount = 0;
        List<String> deviceList = helper.GetDeviceNames();

        Debug.Log("Found " + deviceList.Count + " device(s)");
        foreach (string name in deviceList)
        {
            Debug.Log("Found: " + name);

            //Add device to scroll selector
            GameObject deviceButton;
            deviceButton = Instantiate(prefab);
            deviceButtons.Add(deviceButton);
            // Passing false for worldPositionStays keeps the prefab's local layout under the
            // container.
            deviceButton.transform.SetParent(deviceContainer.transform, false);
            deviceButton.GetComponentInChildren<TMP_Text>().text = name;

            //Set default value
            if (deviceName.Equals(string.Empty))
            {
                // The first name becomes the default choice. Connect clears deviceName before
                // scanning, so pressing connect without picking an entry connects to the first
                // device listed.
                deviceName = name;
            }
            deviceCount++;
        }

        if (deviceButtons.Count == 0)
        {
            //Search again
            ShowSearchDialog();
            // Cleared so that PairDevice takes its rescan branch.
            deviceName = string.Empty;            
        }
        else
        {
            ShowPairDialog();
        }
        // Runs in both cases, dimming the menu behind the pair panel until CloseDialog restores
        // it.
        DisableElements();
    }

    //Device is connected - request bios ack
    private void OnConnected()
    {
        // isConnecting is already false, so the connect timeout will not fire: an exception from
        // the ack request fails the connection here.
        try
        {
            Debug.Log("Connection Success");
            isConnecting = false;

            //Check firmware version
            biosManager.GetComponent<BiosManager>().DoACKRequest();
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            OnConnectionFailed();
        }
    }

    //Device error - reset display
    public void OnConnectionFailed()
    {
        Debug.Log("Connection Failed");
        // Clearing these stops the timeout check in Update and lets the next attempt count from
        // zero.
        isConnecting = false;
        timeout = 0;

        //Update Display
        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;
        connectButton.GetComponent<Button>().image.color = Color.green;
        connectButton.GetComponent<Button>().interactable = true;

        ToggleButtons(false);

        // ack separates a failed attempt from a dropped link. Without ack, the user sees an error
        // text and hears the error sound: the NAK message if a BIOS ack request was pending,
        // otherwise errorMsg. With ack, only the disconnect sound plays.
        if (!ack)
        {
            if (biosManager.GetComponent<BiosManager>().isACKRequest)
            {
                statusText.text = BKResources.ComAckNak;
            }
            else
            {
                statusText.text = errorMsg;
            }
            GameObject.Find("AudioError").GetComponentInChildren<AudioSource>().Play();
        }
        else
        {
            GameObject.Find("AudioDisconnected").GetComponentInChildren<AudioSource>().Play();
        }        
        // Clearing both flags makes the dropped-link check in Update fire only once, and stops a
        // stale ack request from blocking Connect.
        biosManager.GetComponent<BiosManager>().isACKRequest = false;
        ack = false;
    }

    //Enable/Disable all buttons but the Connect button
    private void ToggleButtons(bool enabled)
    {
        // Covers every Button on the buttons object and its children that GetComponentsInChildren
        // finds; by default it skips inactive ones.
        Button[] buttonList = buttons.GetComponentsInChildren<Button>();
        foreach (Button btn in buttonList)
        {
            btn.interactable = enabled;
        }
    }

    private void DisableElements()
    {
        foreach (GameObject obj in elements)
        {
            obj.GetComponent<Button>().interactable = false;
        }
        // An alpha of 0.1 is also the threshold Update uses, so electric is hidden while the menu
        // is dimmed.
        menu.GetComponent<CanvasGroup>().alpha = 0.1f;
    }
    private void EnableElements()
    {
        foreach (GameObject obj in elements)
        {
            obj.GetComponent<Button>().interactable = true;
        }
        menu.GetComponent<CanvasGroup>().alpha = 1;
    }

    private void ShowPairDialog()
    {
        //Display Pair prompt/device selector
        GameObject t = GameObject.Find("PairText");
        // PairText has two TMP_Text children: index 0 is the found-devices prompt and index 1 the
        // not-found message. Alpha shows one and hides the other.
        t.GetComponentsInChildren<TMP_Text>()[0].alpha = 1;
        // Replace swaps every capital N for one character computed from the count; for example, 3
        // devices gives (char)(3 + '0') = '3'.
        t.GetComponentsInChildren<TMP_Text>()[0].text = BKResources.ComWinDiscovered.Replace('N', (char)(deviceCount+'0'));

        t = GameObject.Find("PairText");
        t.GetComponentsInChildren<TMP_Text>()[1].alpha = 0;

        GameObject connect = GameObject.Find("ConnectButton");
        connect.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        connect.GetComponent<Button>().interactable = true;
        // The panel is shown through its Animator directly, not through OpenDialog; OnScanComplete
        // then calls DisableElements.
        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    //Failed to find device - prompt for rescan
    private void ShowSearchDialog()
    {
        GameObject t = GameObject.Find("PairText");
        t.GetComponentsInChildren<TMP_Text>()[0].alpha = 0;
        t.GetComponentsInChildren<TMP_Text>()[1].alpha = 1;

        GameObject connect = GameObject.Find("ConnectButton");
        // The button now reads SEARCH; pressing it calls PairDevice with an empty deviceName,
        // which starts a new scan.
        connect.GetComponentInChildren<TMP_Text>().text = "SEARCH";
        connect.GetComponent<Button>().interactable = true;
        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    //Prompt for switching to WiFi network
    private void ShowWifiDialog()
    {
        // The two halves are joined in order into one prompt.
        wifiPanel.GetComponentInChildren<TMP_Text>().text = 
            BKResources.WiFiConnect1 + BKResources.WiFiConnect2;
        OpenDialog(wifiPanel);
    }

    /// <summary>
    /// Each call shrinks the scale by 2.75 on x and y, with a floor of 2, so a scale of 12 steps to
    /// 9.25, 6.5, 3.75 and then 2. Alpha grows by 5 * (f + 0.00005) while it is below 1. Starting
    /// from 0, it goes 0.00025, 0.00175, 0.01075, 0.06475, 0.389 and then about 2.33, after which
    /// it no longer changes.
    /// </summary>
    private void DoAnimate2() {
        Vector3 temp = number2.transform.localScale;
        temp.x -= 2.75f;
        temp.y -= 2.75f;
        if (temp.x < 2)
        {
            temp.x = 2;
        }
        if (temp.y < 2)
        {
            temp.y = 2;
        }
        number2.transform.localScale = temp;

        float f = number2.GetComponent<CanvasGroup>().alpha;
        if (f < 1)
        {
            f += 5.0f * (f + 0.00005f);
        }
        number2.GetComponent<CanvasGroup>().alpha = f;
    }
}
