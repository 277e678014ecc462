/*
 * Drives the score-upload screen with two polled state machines, each stepped from Update while
 * its state is not -1. On enable with the WiFi com method, it first resets the connection and
 * shows the WiFi panel; closing that panel re-enters OnEnable, which then starts the scores
 * sequence: check the nickname, fetch the player's scores, fill the list and set the submit
 * button. The upload sequence waits on APIManager's request flags, asks for a nickname when none
 * is stored, shows progress and then a confirmation, and finally returns to the scores view and
 * deactivates this object.
 */
using System.Xml;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UploaderInterface : MonoBehaviour
{
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject scoresPanel;
    public GameObject uploadPanel;
    public GameObject confirmPanel;
    public GameObject nickPanel;
    public GameObject scoresView;
    public GameObject wifiPanel;
    public GameObject errorPanel;

    public GameObject[] elements;

    int uploadCount = 0;

    /// <summary>
    /// -1 means idle for both machines, and Update skips them; any other value is a step,
    /// re-checked once per frame until the polled APIManager flag it waits on clears.
    /// </summary>
    int uploaderState = -1;
    int scoreState = -1;

    /// <summary>
    /// isNickError stays false until the first SubmitNick, so the nickname panel first opens with
    /// an empty error label; isValidationError chooses the local format message over the server
    /// ones.
    /// </summary>
    bool isNickError = false;
    bool isValidationError = false;

    /// <summary>
    /// Set when the WiFi panel closes, so the OnEnable call that follows skips the WiFi branch once
    /// and loads scores; that branch then clears it again.
    /// </summary>
    bool isWifiDialog = false;

    bool isValidBitKit = false;

    private string strNickError1 = "Nickname is taken, please try again";
    private string strNickError2 = "Only 3-15 alphanumeric chars allowed";
    private string strNickError3 = "An error occurred, please try again";

    // Start is called before the first frame update
    public void Start()
    {
        
    }

    // Update is called once per frame
    public void Update()
    {
        if(scoreState != -1) GetPlayerScores();

        if(uploaderState != -1) UploadDialog();
    }

    public void OnEnable()
    {
        // detect when switching from WiFi to Internet WiFi 
        if (!isWifiDialog && configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi)
        {
            StartCoroutine(biosManager.GetComponent<BiosManager>().ResetConnection());
            wifiPanel.GetComponentInChildren<TMP_Text>().text = BKResources.WiFiUpload1 + BKResources.WiFiUpload2;
            OpenDialog(wifiPanel);
        }
        else
        {
            isWifiDialog = false;
            confirmPanel.SetActive(false);
            // Runs the -1 step at once, which sends the nickname check and moves scoreState to 0;
            // Update polls the rest.
            GetPlayerScores();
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

        // Closing a panel also moves the upload flow: the confirm panel leads to the final step 5,
        // the nickname panel abandons the upload, and the WiFi panel restarts OnEnable with the
        // WiFi branch skipped.
        if (obj.name.Equals("ConfirmPanel"))
        {
            uploaderState = 5;
        }
        else if (obj.name.Equals("NickPanel"))
        {
            uploaderState = -1;
        }
        else if (obj.name.Equals("WiFiUploadPanel"))
        {
            isWifiDialog = true;
            OnEnable();
        }
    }

    public void SubmitNick(GameObject obj)
    {
        isNickError = true;

        string nick = obj.GetComponent<TMP_InputField>().text;

        // Accepts 3 to 15 ASCII letters or digits: "abc" passes, "ab" is too short and "ab_c"
        // fails the pattern. A valid nick is sent and the flow waits at step 0 for the request; an
        // invalid one goes straight to step 1, which reopens the panel with the format message
        // while no nickname is stored.
        if(nick.Length > 2 && nick.Length < 16 && Regex.IsMatch(nick, "^[a-zA-Z0-9]*$"))
        {
            nickPanel.GetComponent<Animator>().SetBool("isHidden", true);

            apiManager.GetComponent<APIManager>().SetNickname(nick);

            isValidationError = false;
            uploaderState = 0;
        }
        else
        {
            isValidationError = true;
            uploaderState = 1;
        }
    }

    public void UploadDialog()
    {
        // check if was a scores fail and action is "OK"
        // if so, close dialog
        if (transform.Find("Buttons").GetComponentsInChildren<TMP_Text>()[1].text.Equals("OK"))
        {
            uploaderState = 5;
        }

        switch (uploaderState)
        {
            case -1:
                uploaderState = 0;
                break;
            case 0:
                if (apiManager.GetComponent<APIManager>().isNicknameRequest) break;
                
                uploaderState = 1;
                break;
            case 1:
                // A stored nickname starts the upload; the number of games marked upload="1"
                // becomes the progress denominator.
                if(configManager.GetComponent<ConfigManager>().nickname != string.Empty)
                {
                    uploaderState = 2;

                    XmlDocument xmlUpload = scoresPanel.GetComponent<ScoresPanel>().xmlScores;
                    uploadCount = xmlUpload.SelectNodes("//games/game[@upload=\"1\"]").Count;
                    apiManager.GetComponent<APIManager>().UploadScores(xmlUpload);
                    OpenDialog(uploadPanel);
                }
                else // handle nickname sets            
                {
                    // Step 3 does nothing, so the flow rests there until SubmitNick or closing the
                    // nickname panel sets a new step.
                    uploaderState = 3;

                    GameObject errorLabel = nickPanel.transform.GetChild(0).transform.Find("NickErrorText").gameObject;

                    if (isNickError)
                    {
                        string response = apiManager.GetComponent<APIManager>().response;

                        // Local format errors win; otherwise the server response picks the
                        // taken-nickname message, and anything else, a null response included,
                        // gets the generic message.
                        if (isValidationError)
                            errorLabel.GetComponentInChildren<TMP_Text>().text = strNickError2;
                        else if (response != null && response.Contains("Nickname already taken"))
                            errorLabel.GetComponentInChildren<TMP_Text>().text = strNickError1;
                        else
                            errorLabel.GetComponentInChildren<TMP_Text>().text = strNickError3;
                    }
                    else
                    {
                        errorLabel.GetComponentInChildren<TMP_Text>().text = string.Empty;
                    }

                    OpenDialog(nickPanel);
                }
                break;
            case 2:
                GameObject progressBar = GameObject.Find("ProgressBar");
                int uploaded = apiManager.GetComponent<APIManager>().uploaded;

                // Progress is uploaded over uploadCount: 3 of 8 gives a slider value of 0.375 and
                // a label of "37%", since the int cast truncates.
                progressBar.GetComponent<Slider>().value = (float)uploaded / (float)uploadCount;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)(((float)uploaded / (float)uploadCount) * 100f)).ToString()+"%";

                // Stays at step 2, refreshing the bar each frame, until the submit request ends.
                if (apiManager.GetComponent<APIManager>().isSubmitRequest) break;

                // Step 4 idles while the confirm panel is shown; closing that panel through
                // CloseDialog sets step 5.
                uploaderState = 4;
                CloseDialog(uploadPanel);

                confirmPanel.SetActive(true);
                OpenDialog(confirmPanel);

                configManager.GetComponent<ConfigManager>().SaveExcludes();

                // play a cash-register, creates a nice feedback effect
                GameObject.Find("AudioUpload").GetComponentInChildren<AudioSource>().Play();
                break;
            case 3:
                break;
            case 4:
                break;
            case 5:
                // Returns to idle before deactivating, so the next enable starts with no upload
                // step pending.
                uploaderState = -1;

                scoresView.SetActive(true);
                scoresView.GetComponent<ScoresInterface>().EnableElements();

                gameObject.SetActive(false);
                break;
        }
    }

    public void CancelUpload()
    {
        scoresView.SetActive(true);

        // Without a valid kit, the scores view shows the error panel, whose text GetPlayerScores
        // set, instead of getting its controls back.
        if (isValidBitKit)
        {
            scoresView.GetComponent<ScoresInterface>().EnableElements();
        }
        else
        {
            scoresView.GetComponent<ScoresInterface>().OpenDialog(errorPanel);
        }

        gameObject.SetActive(false);
    }

    public void DisableElements()
    {
        // Each listed element needs a CanvasGroup; while a dialog is open they are dimmed to 0.1
        // alpha and take no input.
        foreach(GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 0.1f;
            element.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    public void EnableElements()
    {
        foreach(GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 1;
            element.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    public void EnableSubmit(bool val)
    {
        // The second Button under "Buttons" is the submit action, the same one whose label
        // GetPlayerScores switches between "OK" and "SUBMIT".
        transform.Find("Buttons").GetComponentsInChildren<Button>()[1].interactable = val;
    }

    private void GetPlayerScores()
    {
        switch (scoreState)
        {
            case -1:
                apiManager.GetComponent<APIManager>().CheckNickname();
                scoreState = 0;
                break;
            case 0:
                if (!apiManager.GetComponent<APIManager>().isNicknameRequest)
                {
                    // With no stored nickname, the check's response decides whether the kit is
                    // known: a null response or one containing "Bitkit ID not found" cancels the
                    // screen. A stored nickname counts as a valid kit without looking at the
                    // response.
                    if (configManager.GetComponent<ConfigManager>().nickname.Equals(string.Empty))
                    {
                        string response = apiManager.GetComponent<APIManager>().response;

                        if (response == null || response.Contains("Bitkit ID not found"))
                        {
                            errorPanel.GetComponentInChildren<TMP_Text>().text = "BitKit ID not found.\n\nPlease contact support@vendor.example";
                            isValidBitKit = false;

                            CancelUpload();
                            // The screen is closed, so the next open checks the kit again.
                            scoreState = -1;
                            break;
                        }
                        isValidBitKit = true;
                    }
                    else
                    {
                        isValidBitKit = true;
                    }

                    apiManager.GetComponent<APIManager>().GetPlayerScores(true);
                    scoreState = 1;
                }
                else
                {
                    break;
                }

                break;
            case 1:
                if (!apiManager.GetComponent<APIManager>().isScoresRequest)
                {
                    scoreState = 2;
                }
                else
                {
                    break;
                }
                break;
            case 2:
                scoreState = -1;

                scoresPanel.GetComponent<ScoresPanel>().LoadList();

                // nothing to upload
                if (scoresPanel.GetComponent<ScoresPanel>().gamesButtons.Count == 0)
                {
                    transform.Find("ErrorText").gameObject.SetActive(true);
                    transform.Find("InfoText").gameObject.SetActive(false);

                    transform.Find("Buttons").GetComponentsInChildren<TMP_Text>()[1].text = "OK";
                }
                else
                {
                    transform.Find("ErrorText").gameObject.SetActive(false);
                    transform.Find("InfoText").gameObject.SetActive(true);

                    transform.Find("Buttons").GetComponentsInChildren<TMP_Text>()[1].text = "SUBMIT";

                    XmlDocument xmlUpload = scoresPanel.GetComponent<ScoresPanel>().xmlScores;
                    // When games are listed but none is marked for upload, the submit button stays
                    // disabled.
                    if(xmlUpload.SelectNodes("//games/game[@upload='1']").Count == 0)
                    {
                        EnableSubmit(false);
                    }
                }
                break;
        }
    }
}
