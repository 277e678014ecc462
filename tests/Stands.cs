// The kit and web server stand-ins that every test shares, started once on free loopback ports before any
// script reads its settings, and the scene of the start, built fresh for each test.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Services;
using TMPro;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Stands
{
    public static KitServer Kit;
    public static WebServer Web;
    public static GameObject Root;
    public static string Data;
    public static string Www = Path.Combine(AppContext.BaseDirectory, "www");

    [ModuleInitializer]
    public static void Init()
    {
        Web = new WebServer(Www, Path.Combine(Www, "scores.json"));
        Web.Start(0);
        Kit = new KitServer(null);
        Kit.Start(0);
        Environment.SetEnvironmentVariable("BK_SERVER", Web.BaseUrl);
        Environment.SetEnvironmentVariable("BK_WIFI", "127.0.0.1:" + Kit.Port);
        Environment.SetEnvironmentVariable("BLE_DEVICES", "BK2-1200=127.0.0.1:" + Kit.Port);
    }

    // A new scene over new app data (PlayerPrefs set first with prefs), activated and run until started.
    public static GameObject Start(params (string key, int value)[] prefs)
    {
        if (Root != null)
            foreach (MonoBehaviour m in Root.GetComponentsInChildren<MonoBehaviour>(true))
                if (m is IComInterface link && link.IsDeviceConnected()) link.Disconnect();
        Engine.Reset();
        Data = Directory.CreateTempSubdirectory("bk").FullName;
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Data);
        foreach (var (key, value) in prefs) PlayerPrefs.SetInt(key, value);
        Root = Scene.Build();
        Root.SetActive(true);
        Engine.Frame();
        return Root;
    }

    // Connects by WiFi through the start's handlers, once the start's downloads are done, and waits for the handshake.
    public static void ConnectWiFi()
    {
        Until(() => !Get<BiosManager>("BiosManager").isFetchFirmware);
        Do("ConfigManager.SetComMethod 2");
        Do("BKManager.Connect");
        Do("BKManager.PairDevice WiFiButton");
        Xunit.Assert.True(Until(() => Get<BiosManager>("BiosManager").isBiosReady));
    }

    // One line of the user's input, as the start takes it.
    public static void Do(string line) => Program.Handle(line);

    public static bool Until(Func<bool> done, float seconds = 20) => Engine.RunUntil(done, seconds);

    public static T Get<T>(string name) => Scene.Get(name).GetComponent<T>();

    // The texts under an object, as `show` prints them.
    public static string Shown(string name) =>
        string.Join("\n", Scene.Get(name).GetComponentsInChildren<TMP_Text>().Select(t => t.text));

    // Kit commands received since mark.
    public static string[] Sent(int mark = 0)
    {
        lock (Kit.Commands) return Kit.Commands.Skip(mark).ToArray();
    }

    // Web requests received since mark.
    public static string[] Requests(int mark = 0)
    {
        lock (Web.Requests) return Web.Requests.Skip(mark).ToArray();
    }

    // A dialog shows while its isHidden is false.
    public static bool Open(string dialog) => !Get<Animator>(dialog).GetBool("isHidden");

    // The texts of each row in a list's content.
    public static string[][] Rows(string list)
    {
        Transform c = (Scene.Get(list + "/ItemsButtons") ?? Scene.Get(list)).transform;
        return Enumerable.Range(0, c.childCount).Select(i => c.GetChild(i).gameObject.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray()).ToArray();
    }
}
