using System;
using System.Collections.Generic;
using UnityEngine;

// The app's settings, kept in PlayerPrefs: link method and stream speed, profile, score filter,
// exclusions, ranks, medals and kits. The kit's CEX and FAT are kept for the session.
public class ConfigManager : MonoBehaviour
{
    public GameObject bkManager;

    // View colours
    public Color redColor = Color.red;
    public Color textColor = Color.white;
    public Color aliasColor = Color.green;

    // CEX of the connected kit
    public string cex = string.Empty;

    // True once a kit's CEX has been read
    public bool Paired { get; private set; }

    // Nickname of the kit on the score service
    public string nickname { get { return PlayerPrefs.GetString("Nickname", string.Empty); } }

    public bool isProfileAlias { get { return PlayerPrefs.GetInt("ProfileAlias", 0) == 1; } }

    private List<string> fat = new List<string>();
    private List<string> excludes;

    // Applies the saved link method before BKManager.Start uses it
    void Awake()
    {
        excludes = GetList("Excludes");
        bkManager.GetComponent<BKManager>().SetComMethod(GetComMethod());
    }

    // Link method: BKResources.ComMethodBluetoothLE, ComMethodSerial or ComMethodWiFi
    public int GetComMethod()
    {
        return PlayerPrefs.GetInt("ComMethod", BKResources.ComMethodSerial);
    }

    public void SetComMethod(int method)
    {
        SetInt("ComMethod", method);
        bkManager.GetComponent<BKManager>().SetComMethod(method);
    }

    // Stream mode 1 to 3 (1, 2 or 4 blocks a frame) from the speed option 0 to 2
    public int GetComSpeed()
    {
        return PlayerPrefs.GetInt("ComSpeed", 0) + 1;
    }

    public void SetComSpeed(int speed)
    {
        SetInt("ComSpeed", speed);
        bkManager.GetComponent<BKManager>().SetComSpeed(GetComSpeed());
    }

    public void SetCEX(string value)
    {
        cex = value;
        Paired = true;
    }

    // An empty name clears it; a name joins the kits and is the profile when none is set
    public void SetNickname(string name)
    {
        SetString("Nickname", name);
        if (name.Equals(string.Empty))
            return;
        AddBitkit(name);
        if (GetProfileName().Equals(string.Empty))
            SetProfileName(name, false);
    }

    public string GetProfileName()
    {
        return PlayerPrefs.GetString("ProfileName", string.Empty);
    }

    public void SetProfileName(string name, bool isAlias)
    {
        PlayerPrefs.SetString("ProfileName", name);
        SetInt("ProfileAlias", isAlias ? 1 : 0);
    }

    // Score filter: initials and verb (see APIManager.GetPlayerScoresREST)
    public string GetInitials()
    {
        return PlayerPrefs.GetString("Initials", string.Empty);
    }

    public void SetInitials(string initials)
    {
        SetString("Initials", initials);
    }

    public int GetFilterVerb()
    {
        return PlayerPrefs.GetInt("FilterVerb", 0);
    }

    public void SetFilterVerb(int verb)
    {
        SetInt("FilterVerb", verb);
    }

    // Takes the get-fat reply: one byte a slot (0xFF empty) up to the LF CR '>' trailer
    public void SetFat(byte[] data)
    {
        fat.Clear();
        for (int i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] == 0x0A && data[i + 1] == 0x0D && data[i + 2] == 0x3E)
                return;
            if (data[i] != 0xFF)
                fat.Add(data[i].ToString());
        }
    }

    // Ids of the used slots, in slot order
    public List<string> GetFat()
    {
        return fat;
    }

    // Exclusions are "id-score" keys, stored by SaveExcludes
    public bool IsExcluded(string key)
    {
        return excludes.Contains(key);
    }

    public List<string> GetExcludes()
    {
        return excludes;
    }

    public void ToggleExclude(string key, bool exclude)
    {
        excludes.Remove(key);
        if (exclude)
            excludes.Add(key);
    }

    public void ToggleExcludes(List<string> keys, bool exclude)
    {
        foreach (string key in keys)
            ToggleExclude(key, exclude);
    }

    public void SaveExcludes()
    {
        SetString("Excludes", string.Join(",", excludes));
    }

    // Ranks per profile name and alias flag, medals by title
    public int GetRank(string name, bool isAlias)
    {
        return PlayerPrefs.GetInt("Rank" + (isAlias ? "Alias:" : ":") + name, 0);
    }

    public void SetRank(string name, bool isAlias, int rank)
    {
        SetInt("Rank" + (isAlias ? "Alias:" : ":") + name, rank);
    }

    public bool GetMedal(string title)
    {
        return PlayerPrefs.GetInt("Medal:" + title, 0) == 1;
    }

    public void SetMedal(string title)
    {
        SetInt("Medal:" + title, 1);
    }

    // Kits known by nickname
    public List<string> GetBitkits()
    {
        return GetList("Bitkits");
    }

    public void AddBitkit(string name)
    {
        List<string> bitkits = GetBitkits();
        if (!bitkits.Contains(name))
            bitkits.Add(name);
        SetString("Bitkits", string.Join(",", bitkits));
    }

    private List<string> GetList(string key)
    {
        return new List<string>(PlayerPrefs.GetString(key, string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
        PlayerPrefs.Save();
    }

    private void SetInt(string key, int value)
    {
        PlayerPrefs.SetInt(key, value);
        PlayerPrefs.Save();
    }
}
