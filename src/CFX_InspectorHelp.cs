/*
 * Holds a title, help text and message type for the inspector, and a context menu item clears
 * Locked.
 */
using UnityEngine;

public class CFX_InspectorHelp : MonoBehaviour
{
    public bool Locked;
    public string Title;
    public string HelpText;
    public int MsgType;

    [ContextMenu("Unlock editing")]
    private void Unlock()
    {
        this.Locked = false;
    }
}
