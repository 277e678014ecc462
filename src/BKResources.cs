/// <summary>
/// Holds the app's shared settings as static members: server and update URLs built from one base,
/// the WiFi host and port, transfer sizes, communication method codes and timeouts, and the
/// user-facing text. The base address and the WiFi endpoint are read once from the BK_SERVER and
/// BK_WIFI environment variables, with built-in defaults when these are unset. BKManager compares
/// the ComMethod codes with ConfigManager's value, treats ComConnectTimeout as seconds, and puts
/// the Com and WiFi strings on buttons, status text and dialogs.
/// </summary>
public class BKResources {

    //Server base (BK_SERVER) and the kit's WiFi host:port (BK_WIFI)
    public static readonly string server = System.Environment.GetEnvironmentVariable("BK_SERVER") ?? "https://dalmeto.com";
    /// <summary>
    /// BK_WIFI must have the form host:port. Split(':') puts the host at [0] and the port at [1],
    /// so "myhost:8080" gives WiFiAddress "myhost" and WiFiPort 8080. Without a colon, reading [1]
    /// throws during type initialization, and a port that is not a number makes int.Parse throw.
    /// </summary>
    static readonly string[] wifi = (System.Environment.GetEnvironmentVariable("BK_WIFI") ?? "192.168.4.1:80").Split(':');

    //Management URLs
    public static readonly string manifestURL = server + "/bkm/updates/K9/manifest.xml";
    public static readonly string updateURL = server + "/bkm/updates/K9/update-k9.xml";

    //Update URL - beta
    public static readonly string betaURL = server + "/bkm/updates/K9/update-beta.xml";

    //Expansion module update datafile
    public static readonly string configURL = server + "/bkm/updates/K9/config.bin";

    //Reset binary for flash recovery
    public static readonly string recoveryURL = server + "/bkm/updates/K9/COBRAZ80_MIN.bin";

    //News
    public static readonly string newsURL = server + "/bkm/updates/K9/news.xml";

    //Download path
    public static readonly string binURL = server + "/bkm/updates/K9/bin/";

    //Remix website
    public static readonly string remixURL = server + "/bkm/remix/";

    //Labels
    public const string version = "BitKit2 Manager v9";
    public const string email = "support@dalmeto.com";

    /// <summary>
    /// Numeric app version, kept apart from the version label text above.
    /// </summary>
    public const float AppVersion = 9;
    /// <summary>
    /// Sizes of the device images, in 128-byte XMODEM blocks.
    /// </summary>
    public const int SectorSize = 512;
    public const int ConfigSize = 1024;
    public const int CoreSize = 5124;
    public const int BiosSize = 8254;
    public const int SysSize = 6656;

    //Bit Manager Status
    public const int INIT = -1;

    //Communication methods
    public const int ComMethodBluetoothLE = 0;
    public const int ComMethodSerial = 1;
    public const int ComMethodWiFi = 2;

    //Communication timers
    public const float ComConnectTimeout = 10f;
    public const float ComAck1Timeout = 5f;
    public const float ComAck2Timeout = 10f;
    public const int ComUpdateTimeout = 1050;

    //Communication messages
    public const string ComConnect = "CONNECT";
    public const string ComDisconnect = "DISCONNECT";
    public const string ComSearch = "Searching...";
    public const string ComConnecting = "Connecting...";
    public const string ComWinDiscovered = "Select the BitKit2 COM port";
    /// <summary>
    /// Carries an N marker that a Replace('N', digit) step, like the one in ShowPairDialog, fills
    /// with the device count.
    /// </summary>
    public const string ComBleDiscovered = "Discovered N BITKIT(s)";
    /// <summary>
    /// Default errorMsg set by Connect; OnConnectionFailed shows it when no ack request was
    /// pending.
    /// </summary>
    public const string ComFailed = "BITKIT CONNECTION FAILED";
    public const string ComTimeout = "BITKIT CONNECTION TIMEOUT";
    /// <summary>
    /// Shown by OnConnectionFailed when the link fails while a BIOS ack request is pending.
    /// </summary>
    public const string ComAckNak = "CONNECTION ERROR, TRY AGAIN";
    public const string ComBiosVersion = "Bios % update available";
    public const string ComLoadData = "Internet connection not found.\n\nCheck settings and restart app";
    public const string ComNetwork = "Internet connection not found.\n\nCheck settings and click OK";

    //WiFi messages
    public static readonly int WiFiPort = int.Parse(wifi[1]);
    /// <summary>
    /// In WiFi mode, PairDevice uses this as the device name passed to helper.ConnectDevice.
    /// </summary>
    public const string WiFiDeviceName = "BitKit2 WiFi";
    public static readonly string WiFiAddress = wifi[0];
    /// <summary>
    /// ShowWifiDialog appends WiFiConnect2 to this text; the trailing space keeps the joined text
    /// reading as one sentence.
    /// </summary>
    public const string WiFiConnect1 = "Open your WiFi settings, and switch to the BitKit2 WiFi network.\n\nLook for the Wifi name ";
    public const string WiFiConnect2 = "that matches\nyour BitKit2 serial (e.g. BK-1200)\n\nClick OK when ready to Connect\n";
    public const string WiFiNoInternet1 = "Internet access is not available while\nconnected to BitKit2 WiFi.\n\n";
    public const string WiFiNoInternet2 = "Click Disconnect button on\nthe Menu screen, and try again.";
    public const string WiFiUpload1 = "Open your WiFi settings, and switch\nback to Internet WiFi.\n\n";
    public const string WiFiUpload2 = "Click OK when ready\n";

    //Update Messages
    public const string UpdatesButtonUpdate = "UPDATE";
    public const string UpdatesButtonReinstall = "RE-INSTALL";
    public const string UpdatesFirmUpdate = "New firmware update (%) is available.";
    public const string UpdatesFirmReinstall = "Firmware is up to date.";
    public const string UpdatesBiosUpdate = "New Bios update (%) is available.";
    public const string UpdatesBiosReinstall = "Bios is up to date.";
    public const string UpdatesFirmUpdated = "Firmware update installed.";
    public const string UpdatesBiosUpdated = "Bios update installed. Please\nexit and restart app.\n";
    public const string UpdatesDownloadTitle = "Downloading update files";
    public const string UpdatesDownloading = "Please wait...";
    public const string UpdatesUploadTitle = "Installing update (keep app open)";
    public const string UpdatesBiosUpload = "Uploading bios...";
    public const string UpdatesAppVersion = "App version (%) is available\nfrom dalmeto.com/downloads\n\nFirmware update and High Score uploading disabled.\n";
    public const string UpdatesAppExpired = "Please update BitKit2 app to enable firmware update.\n";
    public const string UpdatesBiosExpired = "Please update Bios to enable firmware update.\n";
    public const string UpdatesSendError = "Error uploading data.\n\nReboot BitKit2 and restart app,\nthen try the update again.\n";

    //Games interface
    public const string GamesInitMsg = "Preparing game database...";
    public const string GamesSyncMsg = "Syncing games (keep app open)";
    public const string GamesDuplicateMsg = "Game(s) have already been added/installed";
    public const string GamesNoRomsMsg = "No matching romset(s) found.";
    public const string GamesFinished = "Game list has been synced!";
    public const string GamesLoadTitle = "Select ZIP file(s)";
    public const string GamesLoadButton = "Select";
    public const string GamesEmpty = "No games installed.";
    public const string GamesNoConnect = "Connect to see installed games.";

    //Profile Interface
    public const string HSSBitKitID = "BitKit ID not found.\n\nPlease contact support@dalmeto.com";
    public const string HSSAppExpired = "Please update BitKit2 app to enable High Score uploading.";
    public const string HSSNotConnected = "Connect to the BitKit2 to upload high scores.";

    //Admin Interface
    public const string AdminSetupMsg = "Running setup commands...";
}
