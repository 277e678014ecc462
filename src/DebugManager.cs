using System.Text;
using UnityEngine;
using TMPro;

// The debug view: while it is active it asks for a read once a second (BiosManager then sends
// "gd") and shows each reply's bytes in hex.
public class DebugManager : MonoBehaviour
{
    public GameObject debugText;

    // Read by BiosManager, which clears it when the reply is in
    public bool doDebug = false;

    private float timer = 0;

    // Runs only while the view is active
    void Update()
    {
        timer += Time.deltaTime;
        if (timer > 1f)
        {
            timer = 0;
            doDebug = true;
        }
    }

    // Shows the reply up to its LF CR '>' trailer, 16 bytes a line
    public void UpdateDebug(byte[] data)
    {
        StringBuilder hex = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            if (i + 2 < data.Length && data[i] == 0x0A && data[i + 1] == 0x0D && data[i + 2] == 0x3E)
                break;
            hex.Append(data[i].ToString("X2")).Append(i % 16 == 15 ? "\n" : " ");
        }
        debugText.GetComponentInChildren<TMP_Text>().text = hex.ToString();
    }
}
