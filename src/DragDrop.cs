using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

// Drag and drop in the alias panel: a kit button dropped on an alias button joins that alias,
// dropped on the kit list it leaves its alias. Sits on the kit and alias buttons and on the kit
// list; nothing moves when dragable is false.
public class DragDrop : MonoBehaviour, IBeginDragHandler, IDragHandler, IDropHandler
{
    public bool dragable = true;

    // A fixed button cancels its drag
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!dragable)
            eventData.pointerDrag = null;
    }

    // Needed for the drag to start
    public void OnDrag(PointerEventData eventData)
    {
    }

    // Called on the object under the pointer when a drag ends there
    public void OnDrop(PointerEventData eventData)
    {
        GameObject kit = eventData.pointerDrag;
        AliasPanel panel = GetComponentInParent<AliasPanel>();

        // Only kit buttons move, and only onto an alias button or the kit list that takes them
        if (kit == null || !dragable || !kit.name.Contains("BitkitPrefab") || !kit.GetComponent<DragDrop>().dragable)
            return;

        string nick = kit.GetComponentsInChildren<TMP_Text>()[0].text;
        if (name.Contains("AliasPrefab"))
        {
            panel.AddAlias(nick, gameObject);
        }
        else if (gameObject == panel.bitkitList && kit.transform.parent != panel.bitkitList.transform)
        {
            panel.RemoveAlias(nick);
        }
    }
}
