/*
 * Checks how the app reaches the kit: the start-up downloads, the link choice kept in PlayerPrefs,
 * and connecting over a socat pty, over WiFi, and to Bluetooth devices named in BLE_DEVICES. It
 * also covers failed and lost links, disconnecting, debug commands and the debug view, and finally
 * the window, the menu and the effect scripts. Most tests start the app, wait in Settle for the
 * start's downloads and connect. They then compare the commands the kit logged after a mark with
 * the expected list. Helpers capture Console output, find a free local port, and start or stop
 * socat. The tests restore the web server, the kit server, BLE_DEVICES and the pty link in finally
 * blocks after changing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LinkTests
{
    /// <summary>
    /// The pty link that socat creates; it is deleted before and after the serial test so that no
    /// stale link is found.
    /// </summary>
    const string Tty = "/dev/ttyBK2-1";

    // The handshake's commands since mark ran, and the kit's cex and used slots are in ConfigManager.
    static void Handshaken(int mark)
    {
        // The handshake order is checked exactly: version, then cex, then the package id, then the
        // FAT.
        Assert.Equal(new[] { "vn", "get-pref cex", "get-pref pkg", "get-fat" }, Stands.Sent(mark));
        lock (Stands.Kit.Prefs) Assert.Equal(Stands.Kit.Prefs["cex"], Config.cex);
        // The app's used slots must equal the kit's non-0xFF FAT bytes, in order, as decimal
        // strings.
        Assert.Equal(Stands.Kit.Fat.Where(b => b != 0xFF).Select(b => b.ToString()), Config.GetFat());
    }

    static BiosManager Bios => Stands.Get<BiosManager>("BiosManager");
    static ConfigManager Config => Stands.Get<ConfigManager>("ConfigManager");
    static bool Enabled(string button) => Stands.Get<Button>(button).interactable;
    static bool Played(string sound) => Stands.Get<AudioSource>(sound).isPlaying;

    /// <summary>
    /// Needs socat on the PATH; Process.Start throws if it cannot be found.
    /// </summary>
    static Process Socat(string args) => Process.Start("socat", args);

    static void Stop(Process p)
    {
        // Kills the process only if it is still running, then waits until it has fully ended
        // before cleanup goes on.
        if (!p.HasExited) p.Kill();
        p.WaitForExit();
    }

    // What the app prints while run runs.
    static string Log(Action run)
    {
        TextWriter old = Console.Out;
        var log = new StringWriter();
        // Synchronized, because app threads may write to the console while run is going.
        Console.SetOut(TextWriter.Synchronized(log));
        try { run(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and then released for socat
        // to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Waits for the start's downloads, so a connect meets a settled app.
    static void Settle() => Assert.True(Stands.Until(() => PlayerPrefs.GetString("PKGCache", "") != "" && !Stands.Open("GamesProgressPanel")));

    // Start loads the update list, manifest, news and online scores and fetches the shared rom bins; no server,
    // no-internet dialog, and the sample scores still load.
    [Fact]
    public void StartsTheApp()
    {
        // The request count before this start, so only this start's fetches are checked.
        int mark = Stands.Requests().Length;
        string log = Log(() =>
        {
            Stands.Start();
            Assert.True(Stands.Until(() => Stands.Shown("GamesList").Contains("Amidar") && !Stands.Open("GamesProgressPanel")));
        });
        // Any exception text the app prints during the start fails the test.
        Assert.DoesNotContain("Exception", log);
        string[] asked = Stands.Requests(mark);
        foreach (string file in new[] { "update-k9.xml", "manifest.xml", "news.xml", "/wp-json/cm/v2/scores", "galsnd.bin", "pacsnd.bin" })
            Assert.Contains(asked, r => r.EndsWith(file));
        Assert.Contains("Online high scores", Stands.Shown("NewsList"));
        Assert.Contains("AAA (ACE)", Stands.Shown("GamesList"));
        Assert.Equal(2048, new FileInfo(Path.Combine(Stands.Data, "galsnd.bin")).Length);
        // With the server reachable, BiosPanel stays closed; the second half expects it open with
        // the no-internet message.
        Assert.False(Stands.Open("BiosPanel"));

        // Remembers the server's port, then stops it so the next start finds no internet; finally
        // brings up a new server on that same port.
        int port = new Uri(Stands.Web.BaseUrl).Port;
        Stands.Web.Stop();
        try
        {
            Stands.Start();
            Assert.True(Stands.Until(() => Stands.Open("BiosPanel"), 5));
            Assert.Contains("Internet connection not found", Stands.Shown("BiosPanel"));
            // With no server, testScores still loads the sample scores, which contain 10 games.
            Stands.Do("BKManager.testScores");
            Assert.Equal(10, Stands.Get<APIManager>("APIManager").XmlScores.SelectNodes("//game").Count);
        }
        finally
        {
            Stands.Web = new WebServer(Stands.Www, Path.Combine(Stands.Www, "scores.json"));
            Stands.Web.Start(port);
        }
    }

    // The settings dropdowns keep method and speed in PlayerPrefs; the next start uses them.
    [Fact]
    public void ChoosesTheLink()
    {
        Stands.Start();
        // Index 2 of each dropdown; method 2 gives the TCP interface.
        Stands.Do("ComMethod/TMP_Dropdown.set_value 2");
        Stands.Do("ComSpeed/TMP_Dropdown.set_value 2");
        Assert.IsType<TCPInterface>(Stands.Get<BKManager>("BKManager").GetComInstance());

        // Reset, rebuild and one frame act as a restart; both dropdowns must come back from
        // PlayerPrefs.
        Engine.Reset();
        Stands.Root = Scene.Build();
        Stands.Root.SetActive(true);
        Engine.Frame();
        Assert.Equal(2, Config.GetComMethod());
        Assert.Equal(2, Stands.Get<TMP_Dropdown>("ComMethod").value);
        Assert.Equal(2, Stands.Get<TMP_Dropdown>("ComSpeed").value);
        Assert.IsType<TCPInterface>(Stands.Get<BKManager>("BKManager").GetComInstance());
        Settle();
        Stands.Do("BKManager.Connect");
        Stands.Do("BKManager.PairDevice WiFiButton");
        Assert.True(Stands.Until(() => Bios.isBiosReady));
        // The chosen speed shows as mode 3 once the bios is ready, against mode 2 in the Bluetooth
        // test, where no speed is chosen.
        Assert.Equal(3, Stands.Get<BKStreamManager>("BiosManager").mode);
    }

    // No device gives the search dialog; with the pty the pair dialog lists it and the handshake runs.
    [Fact]
    public void ConnectsBySerial()
    {
        // With no pty present, the serial search finds no device.
        File.Delete(Tty);
        Stands.Start();
        Settle();
        Stands.Do("ConfigManager.SetComMethod 1");
        Stands.Do("BKManager.Connect");
        Assert.True(Stands.Until(() => Stands.Open("PairPanel"), 5));
        Assert.Equal("SEARCH", Stands.Shown("ConnectButton"));
        Assert.Equal(BKResources.ComSearch, Stands.Shown("MenuConnectButton"));
        // NotFoundText is fully visible.
        Assert.Equal(1, Stands.Get<TMP_Text>("NotFoundText").alpha);

        int mark = Stands.Sent().Length;
        // socat makes a raw, non-echoing pty at Tty joined to the kit's TCP port, so the serial
        // link reaches the simulated kit.
        Process socat = Socat("pty,raw,echo=0,link=" + Tty + " tcp:127.0.0.1:" + Stands.Kit.Port);
        try
        {
            Assert.True(Stands.Until(() => File.Exists(Tty), 5));
            // ConnectButton searches again, and the pty now appears in the device list.
            Stands.Do("BKManager.PairDevice ConnectButton");
            Assert.True(Stands.Until(() => Stands.Shown("DeviceButtons").Contains(Tty), 5));
            Assert.True(Enabled("ConnectButton"));
            Stands.Do("BKManager.SelectDevice " + Tty);
            // After the pty is selected, the same button pairs with it.
            Stands.Do("BKManager.PairDevice ConnectButton");
            Assert.True(Stands.Until(() => Bios.isBiosReady));
            Handshaken(mark);
            Assert.True(Enabled("HSSButton"));
        }
        finally
        {
            Stop(socat);
            File.Delete(Tty);
        }
    }

    // The WiFi dialog, then the echo-paced vn and the whole-line rest over TCP to BK_WIFI.
    [Fact]
    public void ConnectsByWiFi()
    {
        Stands.Start();
        Settle();
        int mark = Stands.Sent().Length;
        Stands.Do("ConfigManager.SetComMethod 2");
        Stands.Do("BKManager.Connect");
        Assert.True(Stands.Open("WiFiPanel"));
        Stands.Do("BKManager.PairDevice WiFiButton");
        Assert.True(Stands.Until(() => Bios.isBiosReady));
        Handshaken(mark);
        Assert.Equal("DISCONNECT", Stands.Shown("MenuConnectButton"));
    }

    // A scan finds the kit named in BLE_DEVICES; pairing runs the handshake over it.
    [Fact]
    public void ConnectsByBluetooth()
    {
        Stands.Start();
        Settle();
        int mark = Stands.Sent().Length;
        Stands.Do("ConfigManager.SetComMethod 0");
        Stands.Do("BKManager.Connect");
        Assert.True(Stands.Until(() => Stands.Open("PairPanel"), 5));
        Assert.Contains("BK2-1200", Stands.Shown("DeviceButtons"));
        Stands.Do("BKManager.PairDevice ConnectButton");
        Assert.True(Stands.Until(() => Bios.isBiosReady));
        Handshaken(mark);
        Assert.Equal(2, Stands.Get<BKStreamManager>("BiosManager").mode);
    }

    // A silent peer gets CR/LF after 5 s and fails at 10 s; a link lost after the handshake disables the menu;
    // a refused WiFi connect fails at 10 s too, and the app goes on.
    [Fact]
    public void FailsAndLosesTheLink()
    {
        // Saved so that the finally block can restore the variable.
        string devices = Environment.GetEnvironmentVariable("BLE_DEVICES");
        // A listener that accepts a connection but never replies, acting as a kit that stays
        // silent.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        int relay = FreePort();
        Process socat = null;
        try
        {
            // The only listed device points at the silent listener.
            Environment.SetEnvironmentVariable("BLE_DEVICES", "BK2-9=127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            Stands.Start();
            Settle();
            Stands.Do("ConfigManager.SetComMethod 0");
            Stands.Do("BKManager.Connect");
            Assert.True(Stands.Until(() => Stands.Open("PairPanel"), 5));
            Stands.Do("BKManager.PairDevice ConnectButton");
            Assert.True(Stands.Until(() => Bios.isACKRequest, 5));
            // Timed from the moment a reply is awaited; the 5 s and 10 s marks are checked with
            // some slack.
            var clock = Stopwatch.StartNew();
            using (TcpClient peer = silent.AcceptTcpClient())
            {
                // Three bytes have reached the peer; below they are read as 0x0F followed by CR
                // LF.
                Assert.True(Stands.Until(() => peer.Available == 3, 8));
                Assert.InRange(clock.Elapsed.TotalSeconds, 4.8, 6.5);
                Assert.True(Stands.Until(() => Played("AudioError"), 8));
                Assert.InRange(clock.Elapsed.TotalSeconds, 9.8, 11.5);
                var got = new MemoryStream();
                // CopyTo reads until the app closes the socket, so it also shows that the app hung
                // up after the failure.
                peer.GetStream().CopyTo(got);
                Assert.Equal(new byte[] { 0x0F, 0x0D, 0x0A }, got.ToArray());
            }
            Assert.Equal(BKResources.ComFailed, Stands.Get<Text>("StatusText").text);
            // After the failure the connect menu button is usable again.
            Assert.True(Enabled("MenuConnectButton"));

            // A relay to the kit that can be killed to cut the link after the handshake.
            socat = Socat("tcp-listen:" + relay + ",bind=127.0.0.1,reuseaddr tcp:127.0.0.1:" + Stands.Kit.Port);
            Environment.SetEnvironmentVariable("BLE_DEVICES", "BK2-7=127.0.0.1:" + relay);
            Stands.Do("BKManager.Connect");
            Assert.True(Stands.Until(() => Stands.Shown("DeviceButtons").Contains("BK2-7"), 5));
            Stands.Do("BKManager.PairDevice ConnectButton");
            Assert.True(Stands.Until(() => Bios.isBiosReady && Enabled("HSSButton")));
            // Killing the relay drops the link in the middle of the session.
            Stop(socat);
            Assert.True(Stands.Until(() => Played("AudioDisconnected"), 5));
            Assert.False(Enabled("HSSButton"));
            Assert.Equal("CONNECT", Stands.Shown("MenuConnectButton"));

            // Keeps the kit's port so that the finally block restarts the kit there; while it is
            // stopped, the WiFi connect is refused.
            int kit = Stands.Kit.Port;
            Stands.Kit.Stop();
            try
            {
                Stands.Do("ConfigManager.SetComMethod 2");
                Stands.Do("BKManager.Connect");
                Stands.Do("BKManager.PairDevice WiFiButton");
                // The 12 s limit covers the 10 s connect timeout.
                Assert.True(Stands.Until(() => Stands.Get<Text>("StatusText").text == BKResources.ComFailed, 12));
            }
            finally
            {
                Stands.Kit.Start(kit);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("BLE_DEVICES", devices);
            silent.Stop();
            if (socat != null) Stop(socat);
        }
    }

    // Connect while connected sends reset, closes the link and disables the buttons.
    [Fact]
    public void Disconnects()
    {
        Stands.Start();
        Settle();
        Stands.ConnectWiFi();
        int mark = Stands.Sent().Length;
        Stands.Do("BKManager.Connect");
        Assert.True(Stands.Until(() => !Stands.Get<TCPInterface>("TCPInterface").IsDeviceConnected() && !Enabled("HSSButton"), 5));
        // Only reset goes out before the link is closed.
        Assert.Equal(new[] { "reset" }, Stands.Sent(mark));
        // The kit side also sees the connection end.
        Assert.True(Stands.Until(() => !Stands.Kit.Connected, 5));
        Assert.Equal("CONNECT", Stands.Shown("MenuConnectButton"));
    }

    // Beta, path, speed and cmd (a command, an upload of a picked file, a download saved to a picked path).
    [Fact]
    public void RunsDebugCommands()
    {
        Stands.Start();
        Settle();
        Stands.ConnectWiFi();
        // beta true switches to the beta update list and fetches again; the last .xml requested
        // must be update-beta.xml.
        Stands.Do("beta true");
        Assert.True(Stands.Until(() => !Bios.isFetchFirmware));
        Assert.EndsWith("update-beta.xml", Stands.Requests().Last(r => r.EndsWith(".xml")));
        // The path command prints the data folder to the console.
        Assert.Contains(Stands.Data, Log(() => Stands.Do("path")));
        Stands.Do("speed 3");
        Assert.Equal(3, Stands.Get<BKStreamManager>("BiosManager").mode);

        int mark = Stands.Sent().Length;
        Stands.Do("cmd vn");
        Assert.True(Stands.Until(() => !Bios.isBiosRequest, 5));
        Assert.Equal(new[] { "vn" }, Stands.Sent(mark));

        byte[] data = new byte[65536];
        new System.Random(5).NextBytes(data);
        string file = Path.Combine(Stands.Data, "up.bin"), saved = Path.Combine(Stands.Data, "out", "hss.bin");
        File.WriteAllBytes(file, data);
        // cmd save asks for a file to upload, and pick answers with it.
        Stands.Do("cmd save 5,2");
        Stands.Do("pick " + file);
        // Two waits: one for the kit to store slot 5, then one for the app to clear its update
        // flag.
        Assert.True(Stands.Until(() => { lock (Stands.Kit.Files) return Stands.Kit.Files.ContainsKey("5"); }) && Stands.Until(() => !Bios.isUpdateRequest, 5));
        lock (Stands.Kit.Files) Assert.Equal(data, Stands.Kit.Files["5"]);

        // get-hss asks where to save, and pick gives a path inside an "out" folder.
        Stands.Do("cmd get-hss");
        Stands.Do("pick " + saved);
        Assert.True(Stands.Until(() => File.Exists(saved) && !Bios.isDownloadRequest));
        // The kit's hss data reads back as 65536 zero bytes.
        Assert.Equal(new byte[65536], File.ReadAllBytes(saved));
        Stands.Do("cmd erase 5,1");
        Assert.True(Stands.Until(() => !Bios.isBiosRequest, 5));
        // After the erase, no FAT byte holds 5.
        Assert.DoesNotContain((byte)5, Stands.Kit.Fat);
    }

    // The shown debug view asks for gd and shows its reply in hex.
    [Fact]
    public void ShowsTheDebugView()
    {
        Stands.Start();
        Settle();
        Stands.ConnectWiFi();
        int mark = Stands.Sent().Length;
        Stands.Do("DebugPanel/GameObject.SetActive true");
        Assert.True(Stands.Until(() => Stands.Shown("DebugText") != "", 5));
        // The reply bytes, shown in hex, 16 to a line.
        Assert.StartsWith("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F\n10 11", Stands.Shown("DebugText"));
        // gd is the first command sent after the view is shown.
        Assert.Equal("gd", Stands.Sent(mark)[0]);
    }

    // A resize turns 16:9 after a second, a dialog dims the menu, the 2 shrinks into place.
    [Fact]
    public void KeepsTheWindowAndMenu()
    {
        Stands.Start();
        GameObject number2 = Scene.Get("Number2");
        Screen.SetResolution(1000, 700, false);
        // 1000 wide at 16:9 is 562.5, so the height settles at 562; the 4 s limit covers the
        // one-second delay.
        Assert.True(Stands.Until(() => Screen.height == 562 && number2.transform.localScale.x == 2, 4));
        Assert.Equal(1000, Screen.width);
        Assert.Equal(1, number2.GetComponent<CanvasGroup>().alpha);

        Stands.Do("ConfigManager.SetComMethod 2");
        Stands.Do("BKManager.Connect");
        // One frame for the dialog to dim the menu.
        Engine.Frame();
        // Opening the WiFi dialog dims the menu to 0.1 and hides Electric; closing it restores
        // both.
        Assert.Equal(0.1f, Scene.Get("Menu").GetComponent<CanvasGroup>().alpha);
        Assert.False(Scene.Get("Electric").activeSelf);
        Stands.Do("BKManager.CloseDialog WiFiPanel");
        Engine.Frame();
        Assert.Equal(1, Scene.Get("Menu").GetComponent<CanvasGroup>().alpha);
        Assert.True(Scene.Get("Electric").activeSelf);
    }

    // Each effect script on its stand-in object.
    [Fact]
    public void RunsTheEffects()
    {
        Stands.Start();
        T Fx<T>() where T : Component => Stands.Get<T>(typeof(T).Name);
        // Maps angles above 180 to negatives so that near-zero values compare with 0.
        float Deg(float a) => a > 180 ? a - 360 : a;
        // Start time for checking the rotation rate set next.
        float t0 = Time.time;
        Fx<CFX_AutoRotate>().rotation = new Vector3(0, 90, 0);
        ParticleSystem thread = Scene.Get("CFX_ShurikenThreadFix/Particles").GetComponent<ParticleSystem>();
        // With playOnAwake off, reactivating leaves the particles stopped until a frame has
        // passed, and then the thread-fix script starts them.
        thread.playOnAwake = false;
        Scene.Get("CFX_ShurikenThreadFix").SetActive(false);
        Scene.Get("CFX_ShurikenThreadFix").SetActive(true);
        Assert.False(thread.isPlaying);
        Engine.Frame();
        Assert.True(thread.isPlaying);

        Fx<CFX_AutoDestructShuriken>().GetComponent<ParticleSystem>().Stop();
        // Destroying the child lets its parent destruct itself once it has no children.
        UnityEngine.Object.Destroy(Scene.Get("CFX_AutodestructWhenNoChildren/Particles"));
        Assert.True(Stands.Until(() => Scene.Get("CFX_AutoDestructShuriken") == null, 2));
        Assert.Null(Scene.Get("CFX_AutodestructWhenNoChildren"));
        Assert.True(Fx<CFX_AutoStopLoopedEffect>().GetComponent<ParticleSystem>().isPlaying);
        float t = Time.time;
        // 90 degrees per second about y since t0.
        Assert.Equal(90 * (t - t0), Fx<CFX_AutoRotate>().transform.eulerAngles.y, 0.5);
        // This rotation is measured from time 0, not from t0.
        Assert.Equal(30 * t, Fx<CFX_Demo_RotateCamera>().transform.eulerAngles.y, 0.5);
        Vector3 random = Fx<CFX_Demo_RandomDir>().transform.eulerAngles;
        Assert.True(Math.Abs(Deg(random.x)) < 0.01 && Math.Abs(Deg(random.z)) < 0.01 && Math.Abs(Deg(random.y)) > 0.01);
        Vector3 moved = Fx<CFX_Demo_RandomDirectionTranslate>().transform.position;
        Assert.True(Math.Abs(moved.x) < 0.01 && Math.Abs(moved.y) < 0.01 && moved.z > 0);
        Transform translate = Fx<CFX_Demo_Translate>().transform;
        Assert.Equal(30 * t, translate.position.z, 0.1);
        Assert.True(Math.Abs(Deg(translate.eulerAngles.x)) < 0.01 && Math.Abs(Deg(translate.eulerAngles.y)) < 0.01);

        Assert.True(Stands.Until(() => !Fx<CFX_AutoStopLoopedEffect>().GetComponent<ParticleSystem>().isPlaying, 3));
        // The looped effect stops between 2.5 and 2.7 s of game time.
        Assert.InRange(Time.time, 2.5, 2.7);
        CFX_InspectorHelp help = Fx<CFX_InspectorHelp>();
        help.Locked = true;
        // Unlock is private, so it is called by reflection.
        typeof(CFX_InspectorHelp).GetMethod("Unlock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(help, null);
        Assert.False(help.Locked);
    }
}
