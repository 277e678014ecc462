/*
 * Runs a device setup sequence behind a progress dialog. The first call to Setup starts two file
 * downloads as parallel coroutines into the persistent data folder and sets isSetupRequest, and
 * from then on Update calls Setup every frame. On each frame where both downloads have finished
 * and the BiosManager reports no pending bios or update request, Setup sends the next command in
 * requestState order: a format, four set-pref commands, a config file update and a recovery file
 * update. It then registers the device through APIManager and resets. A failed download clears
 * isSetupRequest and closes the dialog, and while any dialog is open the objects in elements are
 * dimmed and made non-interactive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.IO;

public class AdminInterface : MonoBehaviour
{
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject progressPanel;

    public TMP_InputField device;
    public TMP_InputField deviceID;
    public TMP_InputField cex;

    public GameObject[] elements;

    private string deviceName;
    /// <summary>
    /// Eight random bytes; GenerateSetupData fills them and shows them in deviceID.
    /// </summary>
    private byte[] dev_id = new byte[8];

    private const int INIT = -1;
    /// <summary>
    /// Index of the last command sent in the current run; INIT means none yet. It runs INIT, 0 … 6
    /// and then back to INIT.
    /// </summary>
    private int requestState = INIT;
    private bool isSetupRequest;
    /// <summary>
    /// Each flag is true only while its download request is in flight, and Setup sends no command
    /// until both are false.
    /// </summary>
    private bool isConfigDownloading;
    private bool isRecoveryDownloading;
    private string configPath;
    private string recoveryPath;

    void Start()
    {

    }

    void Update()
    {
        // While a run is active, Setup is polled once per frame and moves the sequence on by at
        // most one step.
        if (isSetupRequest)
        {
            Setup();
        }
    }

    public void OpenDialog(GameObject obj)
    {
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }

    public void DisableElements()
    {
        foreach (GameObject o in elements)
        {
            o.GetComponent<CanvasGroup>().alpha = 0.1f;
            o.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    public void EnableElements()
    {
        foreach (GameObject o in elements)
        {
            o.GetComponent<CanvasGroup>().alpha = 1f;
            o.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    public void GenerateSetupData()
    {
        // BitConverter.ToString gives dash-separated pairs such as "0A-1B-…"; removing the dashes
        // leaves 16 hex characters for the 8 bytes.
        new System.Random().NextBytes(dev_id);
        deviceID.text = System.BitConverter.ToString(dev_id).Replace("-", "");
    }

    void UpdateProgressBar(float value, string msg)
    {
        progressPanel.GetComponentInChildren<Slider>().value = value;
        // Text index 1 is the percentage, taken from child order. The int cast truncates, so 0.6
        // shows "60%" and 0.999 would show "99%".
        progressPanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100)).ToString() + "%";
        // An empty msg keeps the previous status line, so the per-command steps move only the bar.
        if (msg != string.Empty)
        {
            progressPanel.GetComponentsInChildren<TMP_Text>()[2].text = msg;
        }
    }

    public void Setup()
    {
        // Runs only on the first call of a run. The device name is captured here, and both
        // downloads start at once.
        if (!isSetupRequest)
        {
            isSetupRequest = true;
            deviceName = device.text;
            StartCoroutine(DownloadConfig());
            StartCoroutine(DownloadRecovery());

            OpenDialog(progressPanel);
            UpdateProgressBar(0f, BKResources.AdminSetupMsg);
        }
        else
        {
            if (!isConfigDownloading && !isRecoveryDownloading)
            {

                bool isBiosRequest = biosManager.GetComponent<BiosManager>().isBiosRequest;
                bool isUpdateRequest = biosManager.GetComponent<BiosManager>().isUpdateRequest;

                // Each case advances requestState before it issues its command. Whenever the
                // BiosManager is idle again, the next frame therefore sends the following command,
                // and no command is sent twice.
                if (!isBiosRequest && !isUpdateRequest)
                {

                    switch (requestState)
                    {
                        case INIT:
                            requestState = 0;
                            biosManager.GetComponent<BiosManager>().DoBiosRequest("format", false);
                            UpdateProgressBar(0.2f, string.Empty);
                            break;
                        case 0:
                            requestState = 1;
                            // The device name comes from the value captured at the start of the
                            // run, but cex.text is read when this step runs.
                            biosManager.GetComponent<BiosManager>().DoBiosRequest("set-pref device," + deviceName, false);
                            UpdateProgressBar(0.4f, string.Empty);
                            break;
                        case 1:
                            requestState = 2;
                            biosManager.GetComponent<BiosManager>().DoBiosRequest("set-pref cex," + cex.text, false);
                            UpdateProgressBar(0.6f, string.Empty);
                            break;
                        case 2:
                            requestState = 3;
                            biosManager.GetComponent<BiosManager>().DoBiosRequest("set-pref log,1", false);
                            UpdateProgressBar(0.8f, string.Empty);
                            break;
                        case 3:
                            requestState = 4;
                            biosManager.GetComponent<BiosManager>().DoBiosRequest("set-pref retry,1", false);
                            UpdateProgressBar(1f, string.Empty);
                            break;
                        case 4:
                            requestState = 5;
                            UpdateProgressBar(0f, "Updating config ...");
                            // For each file transfer the bar restarts at 0 with a new status line,
                            // and the file's size constant is passed with its path.
                            biosManager.GetComponent<BiosManager>().DoUpdateRequest(configPath, "update-config", BKResources.ConfigSize, "ProgressBar_Admin");
                            break;
                        case 5:
                            requestState = 6;
                            UpdateProgressBar(0f, "Installing Recovery ...");
                            biosManager.GetComponent<BiosManager>().DoUpdateRequest(recoveryPath, "save 239,11", BKResources.CoreSize, "ProgressBar_Admin");
                            break;
                        case 6:
                            // Reached only once the recovery update request is no longer pending.
                            // Registration reads device.text and cex.text at this moment.
                            apiManager.GetComponent<APIManager>().RegisterBitKit(device.text, cex.text);
                            requestState = INIT;
                            isSetupRequest = false;
                            CloseDialog(progressPanel);
                            break;
                    }
                }
            }
        }
    }

    private IEnumerator DownloadConfig()
    {
        UnityWebRequest www = new UnityWebRequest(BKResources.configURL, "GET");
        configPath = Path.Combine(Application.persistentDataPath, "config.bin");

        // DownloadHandlerFile writes the response body straight to configPath.
        www.downloadHandler = new DownloadHandlerFile(configPath);

        isConfigDownloading = true;
        // The coroutine suspends until the request completes. The flag is cleared whatever the
        // outcome, so Setup's wait always ends.
        yield return www.SendWebRequest();
        isConfigDownloading = false;
        // A failed download ends the setup run, so nothing is flashed from configPath.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.url + "\n" + www.error);
            isSetupRequest = false;
            CloseDialog(progressPanel);
        }
        www.Dispose();
    }

    private IEnumerator DownloadRecovery()
    {
        UnityWebRequest www = new UnityWebRequest(BKResources.recoveryURL, "GET");
        // The file is saved under a different name from the remote file, and recoveryPath is what
        // the recovery step flashes.
        recoveryPath = Path.Combine(Application.persistentDataPath, "CONFIGZ80_MIN.bin");

        www.downloadHandler = new DownloadHandlerFile(recoveryPath);

        isRecoveryDownloading = true;
        yield return www.SendWebRequest();
        isRecoveryDownloading = false;
        // A failure is handled the same way as in DownloadConfig, ending the setup run.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.url + "\n" + www.error);
            isSetupRequest = false;
            CloseDialog(progressPanel);
        }
        www.Dispose();
    }
}
