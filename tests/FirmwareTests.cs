/*
 * Runs BiosManager's firmware work end to end through the Stands helpers. Each test starts the
 * app, in most cases waits for the firmware fetch, and where needed connects to the simulated kit
 * over WiFi. It then runs app methods by name through Stands.Do and checks four things: the
 * commands the kit logged after a mark, the files and prefs the kit stored, the server requests,
 * and the dialogs shown. Private BiosManager methods are reached by reflection through Call. The
 * kit's Prefs and Files dictionaries are read and changed under a lock on the dictionary itself.
 * Tests that change server files or kit state put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FirmwareTests
{
    /// <summary>
    /// Evaluated on every access instead of being cached, so each use looks the component up again.
    /// </summary>
    static BiosManager Bios => Stands.Get<BiosManager>("BiosManager");
    /// <summary>
    /// GetMethod with these flags finds only non-public instance methods. If the name has
    /// overloads, it throws an ambiguity error. Exceptions thrown inside the method reach the test
    /// wrapped in TargetInvocationException.
    /// </summary>
    static object Call(string method, params object[] args) =>
        typeof(BiosManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Bios, args);
    /// <summary>
    /// Compare the counts taken before and after a step to learn how many times that step fetched a
    /// file.
    /// </summary>
    static int Fetched(string file) => Stands.Requests().Count(r => r.EndsWith(file));
    /// <summary>
    /// Gives null when the kit holds no file under key. The read is taken under a lock on the same
    /// dictionary that Drop changes.
    /// </summary>
    static byte[] KitFile(string key) { lock (Stands.Kit.Files) return Stands.Kit.Files.GetValueOrDefault(key); }
    /// <summary>
    /// Clears both the pref and the stored file for each key, so the next update run finds no
    /// record of those targets on the kit.
    /// </summary>
    static void Drop(params string[] keys)
    {
        lock (Stands.Kit.Prefs) foreach (string k in keys) Stands.Kit.Prefs.Remove(k);
        lock (Stands.Kit.Files) foreach (string k in keys) Stands.Kit.Files.Remove(k);
    }

    // A fresh start whose firmware files have been fetched.
    static void StartFetched(params (string, int)[] prefs)
    {
        Stands.Start(prefs);
        // Assert.True around Until fails the test if the fetch flag never clears, rather than
        // letting it hang.
        Assert.True(Stands.Until(() => !Bios.isFetchFirmware));
    }

    // Targets fetched and CRC-checked, bundle id cached so a refresh fetches nothing.
    [Fact]
    public void DownloadsFirmwareFiles()
    {
        StartFetched();
        foreach (string f in new[] { "sys.bin", "fpga.bin", "core225.bin", "core226.bin", "bios.bin" })
            Assert.True(File.Exists(Path.Combine(Stands.Data, f)));
        // The cached bundle id is the value the Refresh below is expected to match, so that
        // nothing is fetched again.
        Assert.Equal("91-3", PlayerPrefs.GetString("PKGCache"));
        Assert.False(Stands.Open("FirmMsgPanel"));
        Stands.Do("BiosManager.Refresh");
        // Read straight after Refresh with no wait, so the flag must already be clear when Refresh
        // returns.
        Assert.False(Bios.isFetchFirmware);
    }

    // A bad CRC is retried once, then the download error dialog shows.
    [Fact]
    public void BadCrcShowsDownloadError()
    {
        // A file under Stands.Www, the folder the test server serves from.
        string sys = Path.Combine(Stands.Www, "bkm/updates/K9/sys.bin");
        byte[] good = File.ReadAllBytes(sys);
        try
        {
            // Reversing the bytes keeps the length but changes the content, so only the CRC check
            // can reject it.
            File.WriteAllBytes(sys, good.Reverse().ToArray());
            int before = Fetched("/sys.bin");
            Stands.Start();
            Assert.True(Stands.Until(() => Stands.Open("FirmMsgPanel")));
            // Exactly two more requests: the first download plus the one retry. A third would mean
            // more retries.
            Assert.Equal(before + 2, Fetched("/sys.bin"));
            // An empty cache means no bundle id was stored, so the fetch is not treated as done.
            Assert.Equal("", PlayerPrefs.GetString("PKGCache"));
        }
        finally { File.WriteAllBytes(sys, good); }
    }

    // Base commands and selected cores sent by XMODEM, CRCs stored; a second run skips matching files.
    [Fact]
    public void UpdatesFirmware()
    {
        StartFetched();
        Stands.ConnectWiFi();
        // Removes every target's pref and stored file, so the update has to send all of them.
        Drop("sys", "fpga", "core225", "core226", "update-sys", "update-fpga", "225", "226");
        // Sent(mark) returns only the commands logged after this count, which leaves out the
        // earlier connect handshake.
        int mark = Stands.Sent().Length;
        Stands.Do("BiosManager.DoUpdateScript false");
        // The 60 s limit leaves room for the XMODEM transfers of the cores.
        Assert.True(Stands.Until(() => Stands.Open("UpdateInfoPanel"), 60));
        string[] sent = Stands.Sent(mark);
        // Only membership is checked here, not order.
        foreach (string c in new[] { "get-pref sys", "update-sys", "set-pref sys,144:149", "update-fpga", "save 225,11", "save 226,11", "set-pref core226,0:0", "set-pref pkg,91" })
            Assert.Contains(c, sent);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stands.Www, "bkm/updates/K9/sys.bin")), KitFile("update-sys"));
        // 5124 blocks of 128 bytes is 655872 bytes, the same length the recovery file has in
        // SetsUpKit.
        Assert.Equal(5124 * 128, KitFile("225").Length);
        Assert.Equal("Firmware update installed.", Scene.Get("UpdateInfoPanel").GetComponentInChildren<TMP_Text>().text);
        Stands.Do("BiosManager.CloseDialog UpdateInfoPanel");
        mark = Stands.Sent().Length;
        // The kit now holds prefs that match the files, so this run should only query and never
        // send or save.
        Stands.Do("BiosManager.DoUpdateScript false");
        Assert.True(Stands.Until(() => Stands.Open("UpdateInfoPanel"), 20));
        sent = Stands.Sent(mark);
        Assert.Contains("get-pref core225", sent);
        Assert.DoesNotContain(sent, c => c.StartsWith("update-") || c.StartsWith("save"));
    }

    // The bios file is sent, then the link is dropped.
    [Fact]
    public void UpdatesBios()
    {
        StartFetched();
        Stands.ConnectWiFi();
        Drop("update-bios");
        int mark = Stands.Sent().Length;
        Stands.Do("BiosManager.DoUpdateScript true");
        // Waits for both conditions, because the link is dropped only after the file is stored.
        Assert.True(Stands.Until(() => KitFile("update-bios") != null && !Stands.Kit.Connected));
        Assert.Equal(new[] { "update-bios" }, Stands.Sent(mark));
        Assert.Equal(1024, KitFile("update-bios").Length);
        // The app's TCP side must also see the link as closed, not only the kit.
        Assert.False(Stands.Get<TCPInterface>("TCPInterface").IsDeviceConnected());
    }

    // A cancelled choice restores the kept cores; wizard off sends files without CRC checks.
    [Fact]
    public void CoreOptionsAndWizardMode()
    {
        StartFetched();
        // Looks the toggles up again on each call, so it reflects the panel as it is at that
        // moment.
        Toggle[] ticks() => Scene.Get("OptionsPanel").GetComponentsInChildren<Toggle>();
        Stands.Do("BiosManager.OpenDialog OptionsPanel");
        Assert.True(ticks().All(t => t.isOn));
        // ToggleOptions false clears every tick; then only the second tick is set, and Close keeps
        // that choice.
        Stands.Do("BiosManager.ToggleOptions false");
        ticks()[1].isOn = true;
        Stands.Do("BiosManager.CloseDialog OptionsPanel");
        Stands.Do("BiosManager.OpenDialog OptionsPanel");
        // All ticks are turned on and then cancelled, so reopening must show the kept false, true
        // pair.
        Stands.Do("BiosManager.ToggleOptions true");
        Stands.Do("BiosManager.CancelDialog OptionsPanel");
        Stands.Do("BiosManager.OpenDialog OptionsPanel");
        Assert.Equal(new[] { false, true }, ticks().Select(t => t.isOn));
        Stands.Do("BiosManager.CloseDialog OptionsPanel");
        Stands.Do("BiosManager.ToggleWizardMode");
        // Switching wizard mode off swaps the button's sprite to the wizardOff sprite.
        Assert.Same(Bios.wizardOff, Bios.wizardButton.image.sprite);
        Stands.ConnectWiFi();
        // With wizard off no get-pref is asked, so update-sys is still sent even though the kit
        // already has a sys pref.
        lock (Stands.Kit.Prefs) Stands.Kit.Prefs["sys"] = "144:149";
        int mark = Stands.Sent().Length;
        Stands.Do("BiosManager.DoUpdateScript false");
        Assert.True(Stands.Until(() => Stands.Open("UpdateInfoPanel"), 60));
        string[] sent = Stands.Sent(mark);
        Assert.Contains("update-sys", sent);
        Assert.Contains("save 226,11", sent);
        // The first tick was left off, so only 226 is saved.
        Assert.DoesNotContain("save 225,11", sent);
        Assert.DoesNotContain(sent, c => c.StartsWith("get-pref"));
    }

    // The dropdown lists the groups and cores; only the chosen core's command runs.
    [Fact]
    public void RepairsOneCore()
    {
        StartFetched();
        Stands.ConnectWiFi();
        // Activates the repair object; its dropdown then holds the groups and cores checked below.
        Stands.Do("RepairInterface/GameObject.SetActive true");
        TMP_Dropdown core = Stands.Get<TMP_Dropdown>("Core");
        // The trailing spaces are part of the expected core names.
        Assert.Equal(new[] { "System Data", "System Core", "Galaxian ", "Scramble " }, core.options.Select(o => o.text));
        Drop("226");
        int mark = Stands.Sent().Length;
        // Index 3 is the fourth entry, Scramble.
        Stands.Do("Core/TMP_Dropdown.set_value 3");
        Stands.Do("RepairInterface.DoRepairScript");
        Assert.True(Stands.Until(() => KitFile("226") != null && !Stands.Open("UpdatePanel"), 60));
        // Only these two commands, in this order: no get-pref and none of the base commands.
        Assert.Equal(new[] { "save 226,11", "set-pref core226,0:0" }, Stands.Sent(mark));
    }

    // Config and recovery fetched and written after the setup commands; the kit is registered online.
    // A failed config download ends the run before any command.
    [Fact]
    public void SetsUpKit()
    {
        // Copies the kit's FAT and prefs first, because format and set-pref rewrite them. The
        // finally block copies them back in place.
        byte[] fat = (byte[])Stands.Kit.Fat.Clone();
        Dictionary<string, string> prefs;
        lock (Stands.Kit.Prefs) prefs = new Dictionary<string, string>(Stands.Kit.Prefs);
        string config = Path.Combine(Stands.Www, "bkm/updates/K9/config.bin");
        try
        {
            StartFetched();
            Stands.ConnectWiFi();
            Stands.Do("AdminInterface.GenerateSetupData");
            Assert.Matches("^[0-9A-F]{16}$", Stands.Get<TMP_InputField>("DeviceID").text);
            Stands.Do("type Device BK2-4242");
            Stands.Do("type Cex ABCD0042");
            int mark = Stands.Sent().Length;
            // Hiding config.bin on the server makes the config download fail.
            File.Move(config, config + ".x");
            Stands.Do("AdminInterface.Setup");
            Assert.True(Stands.Until(() => !Stands.Open("AdminProgressPanel")));
            // Waits until the recovery file is fully written (655872 bytes) before the next step.
            Assert.True(Stands.Until(() => new FileInfo(Path.Combine(Stands.Data, "CONFIGZ80_MIN.bin")) is { Exists: true, Length: 655872 }));
            File.Move(config + ".x", config);
            // Nothing was sent, so the failed config download stopped the run before format.
            Assert.Empty(Stands.Sent(mark));
            Stands.Do("AdminInterface.Setup");
            Assert.True(Stands.Until(() => !Stands.Open("AdminProgressPanel"), 60));
            // Here the order itself is checked: format first, then the typed prefs, then the
            // config and the recovery core.
            Assert.Equal(new[] { "format", "set-pref device,BK2-4242", "set-pref cex,ABCD0042", "set-pref log,1", "set-pref retry,1", "update-config", "save 239,11" },
                Stands.Sent(mark));
            Assert.Equal(1024 * 128, KitFile("update-config").Length);
            Assert.Equal(5124 * 128, KitFile("239").Length);
            // Polls the test server's list of registered kits for one with the serial and cex
            // typed above.
            Assert.True(Stands.Until(() => { lock (Stands.Web.Kits) return Stands.Web.Kits.Any(k => k.Serial == "BK2-4242" && k.Cex == "ABCD0042"); }, 5));
        }
        finally
        {
            // Restores config.bin if a failure left it hidden.
            if (File.Exists(config + ".x")) File.Move(config + ".x", config);
            Array.Copy(fat, Stands.Kit.Fat, fat.Length);
            // Refills the same dictionary instead of replacing it, under its lock.
            lock (Stands.Kit.Prefs) { Stands.Kit.Prefs.Clear(); foreach (var p in prefs) Stands.Kit.Prefs[p.Key] = p.Value; }
        }
    }

    // Rule: a file's CRC-16 ("lo,hi", hashed in 8 KiB chunks) must match; bad text or a missing file fails.
    [Theory]
    [InlineData(1024, "224,194", true)]
    [InlineData(16384, "23,246", true)]
    [InlineData(1024, "194,224", false)]
    [InlineData(1024, "200", false)]
    [InlineData(0, "0,0", false)]
    public void ChecksFileCrc(int size, string crc, bool ok)
    {
        Stands.Start();
        string path = Path.Combine(Stands.Data, "f.bin");
        // Writes the bytes 0, 1, ... 255 repeating. A size of 0 writes no file, so the last case
        // checks a missing file. The 16384 case covers two 8 KiB chunks.
        if (size > 0) File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        // Call returns object, so the boxed bool is compared with ok. The swapped pair shows that
        // the order matters, and "200" has no second value.
        Assert.Equal(ok, Call("CheckFileCRC", path, crc));
    }

    // Rule: the bios version is the number before '-'; up to 7.5, or unread, the link stays echo-paced whatever the
    // chosen speed (above 7.5 it goes whole-line: ConnectsByWiFi).
    [Theory]
    [InlineData("BitKit Bios 7.5-K9", 7)]
    [InlineData("Unknown command: vn", 0)]
    public void ReadsBiosVersion(string reply, int version)
    {
        Stands.Start(("ComSpeed", 2));
        BKStreamManager stream = Stands.Get<BKStreamManager>("BiosManager");
        // Mode starts at 1 while ComSpeed 2 is set, so a mode still at 1 afterwards shows that
        // reading the version did not switch the link.
        stream.mode = 1;
        // "7.5" gives 7, and a reply with no version gives 0.
        Assert.Equal(version, Call("GetBiosVersion", reply));
        Assert.Equal(1, stream.mode);
        // A private field read by reflection; it stays false for both replies.
        Assert.Equal(false, typeof(BiosManager).GetField("isBios76", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Bios));
    }

    // Rule: the kit's bios is current at the package's bios id or one above.
    [Theory]
    [InlineData(7, true)]
    [InlineData(8, true)]
    [InlineData(9, false)]
    public void ChecksBiosVersion(int version, bool current)
    {
        Stands.Start();
        // With the package served here, 7 and 8 count as current and 9 does not.
        Assert.Equal(current, Call("CheckBiosVersion", version));
    }

    // Rule: the FAT lists used slots up to the LF CR '>' trailer; 0xFF is empty, later bytes are old.
    [Fact]
    public void ReadsFat()
    {
        Stands.Start();
        ConfigManager config = Stands.Get<ConfigManager>("ConfigManager");
        // Loads a first table, so the second call must replace it rather than add to it.
        config.SetFat(new byte[] { 9, 9, 0x0A, 0x0D, 0x3E });
        // Parsing stops at the first LF CR '>' trailer. 0xFF is skipped, and the 7 after the
        // trailer is ignored, which leaves 1 and 225.
        config.SetFat(new byte[] { 1, 0xFF, 225, 0x0A, 0x0D, 0x3E, 7, 0x0A, 0x0D, 0x3E });
        Assert.Equal(new[] { "1", "225" }, config.GetFat());
    }

    // Rule: exclusion keys toggle once each and only saved keys survive a restart.
    [Fact]
    public void KeepsExcludes()
    {
        Stands.Start();
        ConfigManager config = Stands.Get<ConfigManager>("ConfigManager");
        config.ToggleExclude("1-500", true);
        // Adding the same key twice must keep only one copy.
        config.ToggleExclude("1-500", true);
        config.ToggleExcludes(new List<string> { "2-10", "3-20" }, true);
        // Turning 2-10 off removes it before the save.
        config.ToggleExclude("2-10", false);
        config.SaveExcludes();
        // Added after the save, so it must be gone after the restart.
        config.ToggleExclude("4-1", true);
        // Reset, rebuild and activate act as an app restart; only what SaveExcludes wrote should
        // come back.
        Engine.Reset();
        Stands.Root = Scene.Build();
        Stands.Root.SetActive(true);
        config = Stands.Get<ConfigManager>("ConfigManager");
        Assert.Equal(new[] { "1-500", "3-20" }, config.GetExcludes());
        Assert.True(config.IsExcluded("3-20"));
        Assert.False(config.IsExcluded("4-1"));
    }
}
