/*
 * Drives the games screen through the Stands helpers. Each test sets the kit's FAT to chosen game
 * ids, starts the app and connects it over WiFi. It then builds zips on the fly, fills them with
 * synthetic rom bytes, and picks them through GameInterface.AddZip. The tests check the installed
 * and available lists, the add and remove counters on the segment displays, the commands a sync
 * sends, and the bundle bytes the kit stores. The last tests call RomDecode directly: each source
 * is written to a temp file, or passed as an "=" key when it has no bytes, and decoded in order
 * into one target file. That target is compared byte by byte with output the test builds itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Leguar.SegmentDisplay;
using UnityEngine;
using Xunit;

public class GamesTests
{
    /// <summary>
    /// Created once for the class and shared by its tests. Each zip gets its own random subfolder
    /// inside it.
    /// </summary>
    static readonly string Tmp = Directory.CreateTempSubdirectory("games").FullName;

    // Kit FAT: the given game ids from slot 0, core 225 on top; no stored files.
    static void Fat(params byte[] ids)
    {
        // Marks every slot empty before writing the ids, so ids left from an earlier test cannot
        // show up.
        Array.Fill(Stands.Kit.Fat, (byte)0xFF);
        ids.CopyTo(Stands.Kit.Fat, 0);
        Stands.Kit.Fat[255] = 225;
        // Clears the stored files so that no bundle from an earlier test is left on the kit.
        lock (Stands.Kit.Files) Stands.Kit.Files.Clear();
    }

    static void Connect(params byte[] ids)
    {
        Fat(ids);
        Stands.Start();
        Stands.ConnectWiFi();
        // The installed list shows one row per id once the connect has read the FAT.
        Assert.True(Stands.Until(() => Rows("InstalledList").Count == ids.Length));
    }

    // The rows under a list as "text0 text1", in screen order.
    static List<string> Rows(string list) => Stands.Rows(list).Select(r => string.Join(" ", r)).ToList();

    static string Seg(string name) => Stands.Get<SegmentDisplay>(name).Text;

    /// <summary>
    /// 4096 bytes that depend on the name's last character; for "s1.2d", byte i is (i*7 + 100) mod
    /// 256, so byte 0 is 100 and byte 1 is 107. Names that end in the same character get the same
    /// bytes.
    /// </summary>
    static byte[] Rom(string name) => Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 + name[^1])).ToArray();

    // A zip of roms with Rom() contents; "inner.zip/rom" puts a zip of rom inside.
    static string Zip(string name, params string[] roms)
    {
        // The random subfolder lets every zip keep the exact name it was given without clashing
        // with an earlier one.
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Tmp, Path.GetRandomFileName())).FullName, name);
        using ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string r in roms)
            if (r.Contains('/')) z.CreateEntryFromFile(Zip(r.Split('/')[0], r.Split('/')[1]), r.Split('/')[0]);
            else using (Stream s = z.CreateEntry(r).Open()) s.Write(Rom(r));
        return path;
    }

    static void Pick(params string[] zips)
    {
        // AddZip asks for files, and the "pick" command supplies the zip paths joined by spaces.
        Stands.Do("GameInterface.AddZip");
        Stands.Do("pick " + string.Join(" ", zips));
    }

    [Fact]
    public void InstalledGames()
    {
        Connect(1, 2);
        Assert.Equal(new[] { "Amidar 1", "Galaxian 2" }, Rows("InstalledList"));
        Assert.Equal("(2)", Stands.Shown("InstalledText"));
        // Writes id 19 into the kit's third slot directly; only Refresh makes the app read the FAT
        // again.
        Stands.Kit.Fat[2] = 19;
        Stands.Do("GameInterface.Refresh");
        Assert.True(Stands.Until(() => Rows("InstalledList").Count == 3));
        Assert.Equal("Pac-Man 19", Rows("InstalledList")[2]);
    }

    [Fact]
    public void AddGamesFromZips()
    {
        Connect(1, 2);
        // scramble.zip holds only one of its roms, so Scramble is listed but cannot be added.
        Pick(Zip("turtles.zip", "turt_vid.2c"), Zip("scramble.zip", "s1.2d"), Zip("pacman.zip", "pacman.6e", "pacman.6f"));
        Assert.True(Stands.Until(() => Stands.Open("RomsPanel")));
        Assert.Equal(new[] { "Pac-Man 19", "Scramble 3", "Turtles 4" }, Rows("AvailableList"));
        // Unticks Pac-Man, so AddGames installs only Turtles from the three listed.
        Stands.Do("GameInterface.ToggleOption Pac-Man");
        Stands.Do("GameInterface.ShowUnavailableDetails Scramble");
        Assert.Equal("s2.2e or 2e.k is missing (scramble.zip)", Stands.Shown("RomInfoList"));
        Stands.Do("GameInterface.CloseDialog RomInfoPanel");
        Assert.True(Stands.Open("RomsPanel"));
        Stands.Do("GameInterface.AddGames");
        Assert.False(Stands.Open("RomsPanel"));
        Assert.Equal(new[] { "Amidar 1", "Galaxian 2", "Turtles 4" }, Rows("InstalledList"));
        // One pending add, Turtles, on the add counter.
        Assert.True(Stands.Until(() => Seg("SegmentAdd") == "01"));
    }

    // Zip scan: dir and rom names with "|" alternatives and "=" shared roms, nested zips, installed, no match.
    [Theory]
    [InlineData("pacman.zip", "puckman.6e pacman.6f", "InstalledList", "Pac-Man\n19")]
    [InlineData("pack.zip", "turtles.zip/turt_vid.2c", "InstalledList", "Turtles\n4")]
    [InlineData("galaxian.zip", "7f.bin galmidw.v", "GamesInfoPanel", "Game(s) have already been added/installed")]
    [InlineData("hangly.zip", "hangly.6e", "GamesInfoPanel", "No matching romset(s) found.")]
    public void ZipScan(string zip, string roms, string shown, string text)
    {
        Connect(1, 2);
        Pick(Zip(zip, roms.Split(' ')));
        // The third argument is the failure message, so a failed wait shows what the panel did
        // display.
        Assert.True(Stands.Until(() => Stands.Shown(shown).Contains(text)), Stands.Shown(shown));
    }

    // Zip scan: a folder that two games share is kept while one of its sets is complete.
    [Fact]
    public void ZipScanKeepsASharedFolder()
    {
        Connect(1);
        System.Xml.XmlDocument manifest = Stands.Get<APIManager>("APIManager").hssTable.manifest;
        System.Xml.XmlDocumentFragment game = manifest.CreateDocumentFragment();
        // Adds a second game that uses the galaxian folder and shares galmidw.u; its galx.1 is not
        // in the zip.
        game.InnerXml = "<game id='21' title='Galaxian X' dir='galaxian' active='1'><rom name='galmidw.u'/><rom name='galx.1'/></game>";
        manifest.DocumentElement.AppendChild(game);
        Pick(Zip("galaxian.zip", "galmidw.u", "galmidw.v"));
        Assert.True(Stands.Until(() => Stands.Open("RomsPanel")));
        Assert.Equal(new[] { "Galaxian 2", "Galaxian X 21" }, Rows("AvailableList"));
        // The rom stays in the shared folder on disk after the scan.
        Assert.True(File.Exists(Path.Combine(Stands.Data, "roms", "galaxian", "galmidw.v")));
    }

    [Fact]
    public void EditQueue()
    {
        Connect(1, 2);
        Pick(Zip("pacman.zip", "pacman.6e", "pacman.6f"), Zip("scramble.zip", "s1.2d", "s2.2e"), Zip("turtles.zip", "turt_vid.2c"));
        Assert.True(Stands.Until(() => Stands.Open("RomsPanel")));
        Stands.Do("GameInterface.AddGames");
        // Unticking installed Amidar queues one removal, alongside the three queued adds.
        Stands.Do("GameInterface.ToggleOption Amidar");
        Assert.True(Stands.Until(() => Seg("SegmentRemove") == "01" && Seg("SegmentAdd") == "03"));
        Stands.Do("GameInterface.ToggleOption Turtles");
        // After Turtles is toggled, only its installed row has a RemoveButton.
        Assert.Equal(new[] { "Turtles" }, Scene.Get("InstalledList").GetComponentsInChildren<Transform>()
            .Where(t => t.name == "RemoveButton").Select(t => t.parent.GetComponentInChildren<TMPro.TMP_Text>().text));
        // These sort, remove and retick steps end with no removal and two adds, with Turtles
        // listed before Scramble.
        foreach (string line in new[] { "SortUpOption Turtles", "SortUpOption Pac-Man", "SortDownOption Scramble", "SortDownOption Pac-Man", "RemoveOption Pac-Man", "ToggleInstalledGames true" })
            Stands.Do("GameInterface." + line);
        Assert.True(Stands.Until(() => Seg("SegmentRemove") == "00" && Seg("SegmentAdd") == "02"));
        Assert.Equal(new[] { "Amidar 1", "Galaxian 2", "Turtles 4", "Scramble 3" }, Rows("InstalledList"));
        Stands.Do("GameInterface.ToggleOption Galaxian");
        Assert.True(Stands.Until(() => Seg("SegmentRemove") == "01"));
        // A further pick leaves no pending removal and three adds.
        Pick(Zip("pacplus.zip", "pacplus.6e", "pacplus.6f", "pacplus.6h", "pacplus.6j"));
        Assert.True(Stands.Until(() => Seg("SegmentRemove") == "00" && Seg("SegmentAdd") == "03"));
    }

    [Theory] // One game removed by erase, all by format 0
    [InlineData("ToggleOption Galaxian", "erase 2,1", "Amidar 1")]
    [InlineData("ToggleInstalledGames false", "format 0", null)]
    public void SyncGames(string uncheck, string remove, string kept)
    {
        // BKStreamManager.sector is static and shared; zeroing it makes any fill the app takes
        // from it match the zero padding built below.
        Array.Clear(BKStreamManager.sector);
        Connect(1, 2);
        Pick(Zip("pacman.zip", "pacman.6e", "pacman.6f"));
        Assert.True(Stands.Until(() => Seg("SegmentAdd") == "01"));
        Stands.Do("GameInterface." + uncheck);
        int mark = Stands.Sent().Length;
        Stands.Do("GameInterface.SyncGames");
        string[] rows = new[] { kept, "Pac-Man 19" }.Where(r => r != null).ToArray();
        Assert.True(Stands.Until(() => Rows("InstalledList").SequenceEqual(rows), 30));
        // Exact order: the removal, then the upload of id 19, then spi-close and a FAT read.
        Assert.Equal(new[] { remove, "save 19,1", "spi-close", "get-fat" }, Stands.Sent(mark));
        byte[] snd = File.ReadAllBytes(Path.Combine(Stands.Www, "bkm/updates/K9/bin/pacsnd.bin"));
        // The expected bundle is the two 4096-byte roms, then pacsnd.bin, then zeros up to 65536
        // bytes.
        byte[] bundle = Rom("pacman.6e").Concat(Rom("pacman.6f")).Concat(snd).ToArray();
        bundle = bundle.Concat(new byte[65536 - bundle.Length]).ToArray();
        lock (Stands.Kit.Files) Assert.Equal(bundle, Stands.Kit.Files["19"]);
    }

    [Fact] // A bundle whose roms can no longer be read is not uploaded, and the upload error shows
    public void SyncSendsNoFailedBundle()
    {
        Connect(1);
        Pick(Zip("pacman.zip", "pacman.6e", "pacman.6f"));
        Assert.True(Stands.Until(() => Seg("SegmentAdd") == "01"));
        // Deletes a rom after the game is queued, so the bundle cannot be built when the sync
        // runs.
        File.Delete(Path.Combine(Stands.Data, "roms", "pacman", "pacman.6f"));
        Stands.Do("GameInterface.SyncGames");
        Assert.True(Stands.Until(() => Stands.Open("UpdateErrorPanel"), 30));
        lock (Stands.Kit.Files) Assert.False(Stands.Kit.Files.ContainsKey("19"));
    }

    [Fact]
    public void GameInfoAndRemixes()
    {
        Stands.Start();
        Assert.Equal(new[] { "amidar.zip", "galaxian.zip", "pacman.zip", "pacplus.zip", "scramble.zip", "turtles.zip" },
            Rows("MameList").Select(r => r.Split(' ')[0]));
        Assert.Equal(new[] { "galaxian_remix.zip Galaxian with new colours and a faster attack wave." }, Rows("RemixList"));
        string path = Path.Combine(Tmp, "remix.zip");
        Stands.Do("GameInterface.DownloadRemix galaxian_remix.zip");
        // "pick" gives the save path that DownloadRemix asks for.
        Stands.Do("pick " + path);
        byte[] remix = File.ReadAllBytes(Path.Combine(Stands.Www, "bkm/remix/galaxian_remix.zip"));
        // Waits until the saved file matches the served remix byte for byte.
        Assert.True(Stands.Until(() => File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(remix)));
    }

    static string Temp(byte[] data)
    {
        string path = Path.Combine(Tmp, Path.GetRandomFileName());
        File.WriteAllBytes(path, data);
        return path;
    }

    static byte[] Decode(params (byte[] src, string file, string name)[] roms)
    {
        string target = Temp(new byte[0]);
        RomDecode.Reset();
        // A null source is passed as "=" plus the file name instead of as a temp path; all sources
        // go into the same target in the given order.
        foreach (var r in roms) RomDecode.Decode(r.src == null ? "=" + r.file : Temp(r.src), target, r.file, r.name);
        return File.ReadAllBytes(target);
    }

    [Fact] // RomDecode: PacPlus key from address bits 0, 2, 5, 7, 9, flipped by bit 11; bits mapped by the key's masks
    public void PacPlusDecode()
    {
        byte[] src = new byte[0x1000];
        // 0x801 and 0x824 lie above 0x800, so bit 11 is set for them and not for the low
        // addresses.
        src[0] = 0xA5; src[3] = 0x40; src[0x801] = 0x80; src[0x824] = 0x01;
        byte[] o = Decode((src, "pacplus.6h", "pacplus"));
        Assert.Equal(0x1000, o.Length);
        // 0x285 has bits 0, 2, 7 and 9 set. The source byte there is 0, yet it decodes to a
        // non-zero value.
        Assert.Equal(new byte[] { 0xA5, 0x96, 0x16, 0xD5, 0x28, 0xBA, 0x5D }, new[] { 0, 1, 3, 0x285, 0x800, 0x801, 0x824 }.Select(i => o[i]));
    }

    // RomDecode: patch tables walked across files (address, count, fills), other bytes kept
    [Theory]
    [InlineData("crushkrl.6e", "crushkrl.6f", 0, 35, 7, 121, 8, 0xEE, 360, 119, 361, 0xEE, 709, 0, 710, 0xEE, 3336, 64, 3353, 69, 4095, 101, 4285, 201)]
    [InlineData("vid_2c.bin", "vid_2e.bin", 1041, 179, 1042, 0xEE, 1664, 133, 1667, 165, 1668, 0xEE, 6088, 67, 6311, 92, 6312, 0xEE)]
    public void PatchTables(string first, string second, params int[] expect)
    {
        // With a constant 0xEE source, every patched byte differs from 0xEE, and unpatched bytes
        // stay 0xEE.
        byte[] src = Enumerable.Repeat((byte)0xEE, 4096).ToArray();
        byte[] o = Decode((src, first, "x"), (src, second, "x"));
        Assert.Equal(8192, o.Length);
        // expect holds address and value pairs read two at a time; the message names the address
        // that failed.
        for (int i = 0; i < expect.Length; i += 2) Assert.True(o[expect[i]] == expect[i + 1], "byte " + expect[i]);
    }

    // RomDecode: Deco RLE from the name's start address: header (distance, run byte, count), literals, run; output capped at 0xE500
    [Theory]
    [InlineData("wldfang", 0x482)]
    [InlineData("afighter", 0x32871)]
    [InlineData("zero", 0x2887C)]
    [InlineData("roottoot", 0x6A764)]
    public void DecoDecode(string name, int start)
    {
        var seq = new List<byte> { 0x03, 0x04, 0xAA, 0x00, 0x11, 0x22, 0x33, 0x08, 0x04, 0xCC, 0x01, 0x0F, 0x04, 0xDD, 0x00, 0x44 };
        var exp = new List<byte> { 0x11, 0x22, 0x33 };
        foreach (var (b, n) in new[] { (0xAA, 5), (0xCC, 6), (0x44, 1), (0xDD, 5) }) exp.AddRange(Enumerable.Repeat((byte)b, n));
        // Adds 230 four-byte groups, with the distance starting at 0x514 and rising by 260 each
        // time, and k as the run value.
        for (int k = 0, dist = 0x514; k < 230; k++, dist += 260) seq.AddRange(new[] { (byte)dist, (byte)((dist >> 8) - 1), (byte)k, (byte)0xFF });
        // The expected side has 20 bytes from the first groups, then runs of 260 bytes of k until
        // it reaches 0xE500. That takes 226 runs, 58780 bytes, fewer than the 230 groups supplied.
        for (int k = 0; exp.Count < 0xE500; k++) exp.AddRange(Enumerable.Repeat((byte)k, 260));
        // The leading bytes of 1 put the sequence at the start address the name selects; 16 zero
        // bytes follow it.
        byte[] src = Enumerable.Repeat((byte)1, start).Concat(seq).Concat(new byte[16]).ToArray();
        Assert.Equal(exp, Decode((src, "WIDLDECO.LOW", name)));
    }

    [Fact] // RomDecode: other files appended as they are, "=" keys from zeropad or <key>.bin, 9999 fills to 64 KiB
    public void AppendPadAndFill()
    {
        // Points the persistent data path at Tmp, where the gsnd.bin written next is placed for
        // the "=gsnd" key.
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Tmp);
        byte[] snd = Rom("gsnd").Take(100).ToArray();
        File.WriteAllBytes(Path.Combine(Tmp, "gsnd.bin"), snd);
        byte[] o = Decode((Rom("a.1"), "a.1", "x"), (null, "0400", "x"), (null, "gsnd", "x"), (null, "9999", "x"));
        byte[] sector = BKStreamManager.sector;
        // 4096 rom bytes, 4096 sector bytes for the 0400 key, 100 bytes of gsnd.bin, then 9999
        // fills the remaining 65536 - 8192 - 100 = 57244 bytes.
        Assert.Equal(Rom("a.1").Concat(sector.Take(4096)).Concat(snd).Concat(sector.Take(65536 - 8192 - 100)), o);
    }
}
