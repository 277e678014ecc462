/*
 * Checks HSSTable score parsing and APIManager request paths and XML replies against fixed inputs.
 * Score pages are built in memory, fed to ParseRecord and read back through GetScoresXml. The
 * APIManager and alias tests run in the shared Stands environment and note how many requests were
 * logged before acting, so only the requests made afterwards are checked. Fake web data added by a
 * test is removed in a finally block so later tests see the same server state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using Services;
using UnityEngine;
using Xunit;

public class RulesTests
{
    // A score table over the given manifest games, counting ids up to 127.
    static HSSTable Table(string games)
    {
        var t = new HSSTable();
        // Each game's scores element carries the parse rule in its parse attribute and the
        // defaults as inner text, and every game sits under one manifest root.
        t.manifest.LoadXml("<manifest>" + games + "</manifest>");
        // maxRomID is private, so reflection sets it to 128; the case with id 199 expects no score
        // at all, so ids past this limit yield nothing.
        typeof(HSSTable).GetField("maxRomID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(t, 128);
        return t;
    }

    /// <summary>
    /// The title is T followed by the id, so a parsed game reads back as, for example, "1 T1
    /// 123450".
    /// </summary>
    static string Game(int id, string parse, string defaults) => $"<game id='{id}' title='T{id}'><scores parse='{parse}'>{defaults}</scores></game>";

    static byte[] Page(int id, string hex)
    {
        var page = new byte[256];
        // The first byte holds the game id plus one, the score bytes follow from offset 1, and the
        // rest of the 256-byte page stays zero.
        page[0] = (byte)(id + 1);
        // Spaces are stripped so the hex can be written in byte groups; FromHexString throws on an
        // odd digit count.
        Convert.FromHexString(hex.Replace(" ", "")).CopyTo(page, 1);
        return page;
    }

    /// <summary>
    /// Every parsed game becomes "id title score", and the games are joined with commas; with no
    /// parsed game the result is the empty string.
    /// </summary>
    static string Scores(HSSTable t) =>
        string.Join(",", t.GetScoresXml(false).SelectNodes("//games/game").Cast<XmlElement>().Select(g => g.GetAttribute("id") + " " + g.GetAttribute("title") + " " + g.InnerText));

    [Theory] // HSSTable: the generic BCD rule (offsets, pair count, multiplier, stride, start), defaults ignored, the special ids, ids out of range
    [InlineData(1, "0,1,2,0,3,10,3", "1", "01 23 45", 123450)]
    [InlineData(2, "0,1,2,3,4,1,4", "1", "00 12 34 56", 123456)]
    [InlineData(3, "1,0,0,0,2,10,2", "1", "50 02", 2500)]
    [InlineData(4, "0,1,2,0,3,10,3,4", "1,1", "FF FF FF 00 12 34 00 56 78", 56780)]
    [InlineData(5, "0,1,2,0,3,10,3", "7000,5000", "00 07 00 00 01 23", 1230)]
    [InlineData(6, "0,1,2,0,3,10,3", "1", "0A 00 00", 0)]
    [InlineData(25, "", "1", "39 30", 123450)]
    [InlineData(29, "", "1", "00 05 04 03 02 01", 123450)]
    [InlineData(41, "", "1", "01 02 03 04 05", 123450)]
    [InlineData(49, "", "1", "00 05 04 03 02 24", 23450)]
    [InlineData(60, "", "1", "01 02 03 04 05 06", 1234560)]
    [InlineData(61, "", "1", "00 00 00 00 20 20 31 32 33 34 35 30", 123450)]
    [InlineData(102, "", "1", "01 02 03 04 05 06", 123456)]
    [InlineData(199, "", "1", "01", 0)]
    public void ParsesScoreRecords(int id, string parse, string defaults, string hex, int expected)
    {
        HSSTable t = Table(Game(id, parse, defaults));
        t.ParseRecord(Page(id, hex));
        // An expected value of zero stands for no game row, so the whole output must be empty.
        Assert.Equal(expected == 0 ? "" : $"{id} T{id} {expected}", Scores(t));
    }

    [Fact] // HSSTable: slots 8 and 9 swap ids and titles, the scores stay
    public void SwapsIds8And9()
    {
        HSSTable t = Table(Game(8, "0,1,2,0,3,10,3", "1") + Game(9, "0,1,2,0,3,10,3", "1"));
        t.ParseRecord(Page(8, "00 12 34"));
        t.ParseRecord(Page(9, "00 56 78"));
        // The page parsed for slot 8 (00 12 34, read as 12340) comes back under id 9 and title T9,
        // and slot 9's score comes back under 8, with 9 listed first.
        Assert.Equal("9 T9 12340,8 T8 56780", Scores(t));
    }

    static string[] RequestsSince(int mark, string part) =>
        Stands.Requests(mark).Where(r => r.Contains(part)).Select(r => r.Replace("/wp-json/cm/v2/", "")).ToArray();

    [Theory] // APIManager: the player scores path from the profile kind, the filter verb and initials
    [InlineData(0, "", false, "scores/bitkit/ACE:ALL")]
    [InlineData(0, "AAA", false, "scores/bitkit/ACE:AAA")]
    [InlineData(1, "AAA", false, "scores/bitkit/ACE:1AAA")]
    [InlineData(1, "", false, "scores/bitkit/ACE")]
    [InlineData(2, "", true, "scores/ARCADE:NONE")]
    [InlineData(2, "AAA", false, "scores/bitkit/ACE:2AAA")]
    public void FiltersPlayerScores(int verb, string initials, bool alias, string path)
    {
        // With no initials, verb 0 appends ALL and verb 1 appends nothing; with the alias flag
        // set, the profile name is used with no bitkit segment and NONE.
        ScoresTests.Start(("FilterVerb", verb), ("ProfileAlias", alias ? 1 : 0));
        PlayerPrefs.SetString("Initials", initials);
        PlayerPrefs.SetString("ProfileName", alias ? "ARCADE" : "ACE");
        var api = Stands.Get<APIManager>("APIManager");
        // The request count is read before the call so only this call's scores request is
        // compared, and exactly one is expected.
        int mark = Stands.Requests().Length;
        api.GetPlayerScores(false);
        Assert.True(Stands.Until(() => !api.isScoresRequest));
        Assert.Equal(new[] { path }, RequestsSince(mark, "scores/"));
    }

    [Fact] // APIManager: JSON replies read as XML: apps only in the high scores, best and no zero scores per player, a game's list filled once
    public void ReadsJsonReplies()
    {
        // A zero score for game 7 is added; the player's game 7 element must come back with no
        // score child.
        var zero = new Score { Game = 7, Value = 0, Nick = "ACE", Date = "2024-06-02" };
        lock (Stands.Web.Kits) Stands.Web.Scores.Add(zero);
        try
        {
            ScoresTests.Start();
            PlayerPrefs.SetString("ProfileName", "ACE");
            var api = Stands.Get<APIManager>("APIManager");
            Assert.Equal("1 2 3 7 19 20", string.Join(" ", api.xmlHighScores.SelectNodes("//game/@id").Cast<XmlNode>().Select(n => n.Value)));
            api.GetGameScores(1);
            Assert.True(Stands.Until(() => !api.isScoresRequest));
            // The second call for the same game must not add rows, so the list still holds exactly
            // the three scores below.
            api.GetGameScores(1);
            Assert.True(Stands.Until(() => !api.isScoresRequest));
            Assert.Equal("45230 38900 30110", string.Join(" ", api.xmlHighScores.SelectNodes("//game[@id=1]/score").Cast<XmlNode>().Select(n => n.InnerText)));
            api.GetPlayerScores(false);
            Assert.True(Stands.Until(() => !api.isScoresRequest));
            XmlDocument xml = api.xmlPlayerScores;
            // Only the player's best score for game 1 appears, with its nickname, date and
            // initials as attributes.
            Assert.Equal("<game id=\"1\" title=\"Amidar\"><score nickname=\"ACE\" date=\"2024-03-02\" initials=\"AAA\">45230</score></game>", xml.SelectSingleNode("//game[@id=1]").OuterXml);
            Assert.Equal("<game id=\"7\" title=\"Hangly-Man\" />", xml.SelectSingleNode("//game[@id=7]").OuterXml);
        }
        finally { lock (Stands.Web.Kits) Stands.Web.Scores.Remove(zero); }
    }

    [Fact] // AliasPanel: saving with no change sends no alias request
    public void SavesAliasChanges()
    {
        ScoresTests.Start();
        PlayerPrefs.SetString("Bitkits", "ACE,BOB");
        PlayerPrefs.SetString("ProfileName", "ACE");
        Alias[] aliases;
        // The server's aliases are copied so the finally block can put them back whatever the test
        // changes.
        lock (Stands.Web.Kits) aliases = Stands.Web.Aliases.ToArray();
        try
        {
            Stands.Do("ProfileInterface.OpenDialog AliasesPanel");
            Assert.True(Stands.Until(() => Stands.Rows("AliasList").Length == 2));
            int mark = Stands.Requests().Length;
            Stands.Do("AliasesPanel/AliasPanel.SaveAliases");
            Assert.True(Stands.Until(() => !Stands.Open("AliasesPanel")));
            // No request whose path contains the alias segment may follow the save.
            Assert.Empty(RequestsSince(mark, "/alias/"));
        }
        finally
        {
            lock (Stands.Web.Kits) { Stands.Web.Aliases.Clear(); Stands.Web.Aliases.AddRange(aliases); }
        }
    }
}
