// The scene's core: managers, links, menu, connect dialogs, firmware update, repair, admin, debug, sounds and effects.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public static partial class Scene
{
    /// <summary>
    /// Every component here is added while the root is inactive, so none of them has woken yet when
    /// its fields are set.
    /// </summary>
    static void BuildCore(GameObject root)
    {
        // Managers (BiosManager wakes before ConfigManager, whose Awake applies the link method)
        Make("EventSystem", root, typeof(EventSystem));
        BKManager bk = Add<BKManager>("BKManager", root);
        BiosManager bios = Add<BiosManager>("BiosManager", root);
        APIManager api = Add<APIManager>("APIManager", root);
        bk.serialInterface = Make("SerialInterface", root, typeof(SerialInterface));
        bk.tcpInterface = Make("TCPInterface", root, typeof(TCPInterface));
        bk.bleInterface = Make("BLEInterface", root, typeof(BLEInterface));
        ConfigManager config = Add<ConfigManager>("ConfigManager", root);
        config.bkManager = bk.gameObject;
        // One ConfigManager object fills all three managers' fields through the chained
        // assignment.
        api.configManager = bk.configManager = bios.configManager = config.gameObject;
        bk.biosManager = bios.gameObject;
        bk.apiManager = bios.apiManager = api.gameObject;
        bios.bkManager = bk.gameObject;
        // BiosManager receives the same link objects BKManager holds, not new ones.
        bios.bleInterface = bk.bleInterface;
        bios.serialInterface = bk.serialInterface;
        // Row templates for the core views live under CorePrefabs, where Scene.Get finds them by
        // name.
        GameObject prefabs = Make("CorePrefabs", root);

        // Menu: the intro that testScores hides; the main buttons and the connect button stand outside it
        bk.menu = Group("Menu", root);
        bk.buttons = Make("Buttons", root);
        bk.hssButton = Btn("HSSButton", bk.buttons, "HIGH SCORES");
        bk.adminButton = Btn("AdminButton", bk.buttons, "ADMIN");
        bk.debugButton = Btn("DebugButton", bk.buttons, "DEBUG");
        bk.connectButton = Btn("MenuConnectButton", root, BKResources.ComConnect);
        bk.elements = new[] { bk.connectButton };
        bk.versionText = Txt("VersionText", bk.menu, BKResources.version);
        bk.electric = Make("Electric", bk.menu, typeof(ParticleSystem));
        bk.number2 = Group("Number2", bk.menu, typeof(Image));
        bk.number2.transform.localScale = new Vector3(100, 100, 1);
        bk.number2.GetComponent<CanvasGroup>().alpha = 0.01f;
        bk.statusText = Add<Text>("StatusText", bk.menu);
        bk.connectImage = new Sprite();
        bk.disconnectImage = new Sprite();
        GameObject settings = Make("Settings", bk.menu);
        // The kept choice indexes the options: GetComMethod 2 selects "WiFi", and the speed is
        // shifted by one, so GetComSpeed 1 selects "SOH" and 3 "SOH4". These getters run before
        // ConfigManager has woken.
        Choice("ComMethod", settings, config, "SetComMethod", config.GetComMethod(), "Bluetooth LE", "Serial", "WiFi");
        Choice("ComSpeed", settings, config, "SetComSpeed", config.GetComSpeed() - 1, "SOH", "SOH2", "SOH4");

        // Connect dialogs
        bk.pairPanel = Dialog("PairPanel", root);
        GameObject pairText = Make("PairText", bk.pairPanel);
        Txt("FoundText", pairText, BKResources.ComWinDiscovered);
        Txt("NotFoundText", pairText, "No BitKit found");
        // Its buttons go in DeviceButtons under the list's Viewport.
        List("DeviceList", bk.pairPanel, "DeviceButtons");
        Btn("ConnectButton", bk.pairPanel, "OK");
        Row("DevicePrefab", prefabs, "Name");
        // Dlg, unlike Dialog, also adds a Text child holding the message.
        bk.wifiPanel = Dlg("WiFiPanel", root);
        Btn("WiFiButton", bk.wifiPanel, "OK");
        bk.downloadPanel = Dlg("DownloadPanel", root, "Downloading...");
        bk.firmMsgPanel = Dlg("FirmMsgPanel", root, "Error downloading update files.");

        // Firmware update view and its dialogs
        bios.view = Group("UpdateView", root);
        // Info names the install button after the title, so this makes "FirmwareButton" labelled
        // "UPDATE" and stores its Button in bios.firmButton through the out parameter.
        bios.firmInfo = Info("FirmInfo", bios.view, "Firmware", out bios.firmButton);
        bios.wizardButton = Btn("WizardButton", bios.firmInfo).GetComponent<Button>();
        GameObject options = Btn("OptionsButton", bios.firmInfo);
        bios.biosInfo = Info("BiosInfo", bios.view, "Bios", out bios.biosButton);
        bios.infoText = Txt("UpdateInfoText", bios.view);
        bios.firmInfoList = List("FirmInfoList", bios.view);
        // elements takes the GameObjects behind the three Buttons plus the unlabelled options
        // button.
        bios.elements = new[] { bios.firmButton.gameObject, bios.biosButton.gameObject, bios.wizardButton.gameObject, options };
        bios.greenButton = new Sprite();
        bios.redButton = new Sprite();
        bios.greenInfo = new Sprite();
        bios.redInfo = new Sprite();
        bios.wizardOn = new Sprite();
        bios.wizardOff = new Sprite();
        // The bar is named per panel, ProgressBar_Update here, each with a Percent text starting
        // at "0%".
        bios.updatePanel = Progress("UpdatePanel", root, "ProgressBar_Update");
        bios.infoPanel = Dlg("UpdateInfoPanel", root);
        bios.errorPanel = Dlg("UpdateErrorPanel", root);
        bios.connMsgPanel = Dlg("ConnMsgPanel", root, "Connection lost.");
        bios.biosPanel = Dlg("BiosPanel", root);
        bios.optionsPanel = Dialog("OptionsPanel", root);
        GameObject optionsHead = Make("Panel", bios.optionsPanel);
        List("OptionsList", optionsHead);
        Group("CheckAll", optionsHead);
        Group("UncheckAll", optionsHead);
        GameObject option = Row("OptionsPrefab", prefabs, "Name", "Id");
        // The toggle sits on the OptionsPrefab template, and its persistent listener passes that
        // template row itself as ToggleOption's argument.
        Wire(Add<Toggle>("Toggle", option).onValueChanged, bios, "ToggleOption", option);
        Row("UpdatePrefab", prefabs, "Note");

        // Repair (inactive: its OnEnable lists the cores BiosManager.Start loads)
        RepairInterface repair = Group("RepairInterface", root, typeof(RepairInterface)).GetComponent<RepairInterface>();
        repair.biosManager = bios.gameObject;
        // Repair reuses the firmware update's progress dialog rather than making its own.
        repair.progressPanel = bios.updatePanel;
        repair.core = Group("Core", repair.gameObject, typeof(TMP_Dropdown));
        repair.elements = new[] { repair.core, Btn("RepairButton", repair.gameObject, "REPAIR") };
        // Deactivated only after its children and fields are set; it stays inactive when the root
        // is activated.
        repair.gameObject.SetActive(false);

        // Admin setup
        AdminInterface admin = Add<AdminInterface>("AdminInterface", root);
        admin.biosManager = bios.gameObject;
        admin.apiManager = api.gameObject;
        // Admin gets its own progress dialog with bar ProgressBar_Admin.
        admin.progressPanel = Progress("AdminProgressPanel", root, "ProgressBar_Admin");
        GameObject form = Group("AdminForm", admin.gameObject);
        admin.device = Input("Device", form).GetComponent<TMP_InputField>();
        admin.deviceID = Input("DeviceID", form).GetComponent<TMP_InputField>();
        admin.cex = Input("Cex", form).GetComponent<TMP_InputField>();
        admin.elements = new[] { form, Btn("SetupButton", admin.gameObject, "SETUP") };

        // Debug view (inactive: DebugManager polls only while it shows)
        GameObject debugPanel = Group("DebugPanel", root);
        // As a child of DebugPanel, the manager is inactive as long as the panel is.
        DebugManager debug = Add<DebugManager>("DebugManager", debugPanel);
        debug.debugText = Txt("DebugText", debugPanel);
        bios.debugManager = debug.gameObject;
        debugPanel.SetActive(false);

        // Sounds
        GameObject audio = Make("Audio", root);
        // Seven AudioSources, each on its own object under Audio named as listed.
        foreach (string name in new[] { "AudioConnected", "AudioError", "AudioDisconnected", "AudioUpload", "AudioCongrats", "AudioNoWay", "AudioYeah" })
            Add<AudioSource>(name, audio);

        // Effects: one object per CFX script
        GameObject fx = Make("Effects", root);
        // Each object is named after its script's type name.
        foreach (Type type in new[] { typeof(CFX_AutoDestructShuriken), typeof(CFX_AutoRotate), typeof(CFX_AutoStopLoopedEffect), typeof(CFX_Demo_RandomDir),
            typeof(CFX_Demo_RandomDirectionTranslate), typeof(CFX_Demo_Translate), typeof(CFX_InspectorHelp) })
            Make(type.Name, fx, type);
        // Both of these effects get a child named "Particles"; Scene.Get("Particles") returns the
        // first in depth-first order, the one under CFX_AutodestructWhenNoChildren.
        Make("Particles", Make("CFX_AutodestructWhenNoChildren", fx, typeof(CFX_AutodestructWhenNoChildren)), typeof(ParticleSystem));
        Make("Particles", Make("CFX_ShurikenThreadFix", fx, typeof(CFX_ShurikenThreadFix)), typeof(ParticleSystem));
        // The rotation centre is the Effects object itself.
        Add<CFX_Demo_RotateCamera>("CFX_Demo_RotateCamera", fx).rotationCenter = fx.transform;
    }

    /// <summary>
    /// Runs after BuildViews, so the view objects made there already exist; each Get resolves by
    /// name over the whole tree, active or not.
    /// </summary>
    static void WireCore()
    {
        BKManager bk = Get("BKManager").GetComponent<BKManager>();
        // These fields hold GameObjects, so a name Get misses would leave one null rather than
        // fail here.
        bk.scoresInterface = Get("ScoresInterface");
        bk.profileInterface = Get("ProfileInterface");
        bk.newsInterface = Get("NewsInterface");
        bk.uploader = Get("UploaderInterface");
        BiosManager bios = Get("BiosManager").GetComponent<BiosManager>();
        bios.scoresView = bk.scoresInterface;
        bios.uploaderView = bk.uploader;
        // HSSPanel is the download dialog built inside ScoresInterface.
        bios.hssPanel = Get("HSSPanel");
    }

    // A settings dropdown showing the kept choice, wired to a ConfigManager setter.
    static void Choice(string name, GameObject parent, ConfigManager config, string method, int value, params string[] options)
    {
        // Options are added before the index is set so it has entries to select, and the listener
        // is wired last so setting the kept value does not call the setter back.
        TMP_Dropdown d = Add<TMP_Dropdown>(name, parent);
        d.AddOptions(new List<string>(options));
        d.value = value;
        Wire(d.onValueChanged, config, method);
    }

    // A version box: title, version, status (with its icon), and the install button with its label.
    static GameObject Info(string name, GameObject parent, string title, out Button button)
    {
        GameObject info = Group(name, parent);
        Txt("Title", info, title);
        Txt("Version", info);
        // Txt returns the Status object, so the Icon image becomes Status's child.
        Make("Icon", Txt("Status", info), typeof(Image));
        button = Btn(title + "Button", info, "UPDATE").GetComponent<Button>();
        return info;
    }

    // A progress dialog: title, bar with percent, message.
    static GameObject Progress(string name, GameObject parent, string bar)
    {
        // A Dialog, so it starts with isHidden set, followed by Title, the bar and Message in that
        // child order.
        GameObject d = Dialog(name, parent);
        Txt("Title", d);
        Bar(bar, d);
        Txt("Message", d);
        return d;
    }
}
