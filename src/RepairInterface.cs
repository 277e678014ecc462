/*
 * Drives a repair screen. A dropdown is filled with two fixed entries followed by the core names
 * from BiosManager. While the progress panel is shown, the listed elements are dimmed and locked.
 * The chosen entry is passed to BiosManager as a number.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IngameDebugConsole;

public class RepairInterface : MonoBehaviour
{
    public GameObject biosManager;
    public GameObject progressPanel;
    public GameObject core;   
    public GameObject[] elements;

    private bool disabled = false;
    private bool initialized = false;
    /// <summary>
    /// OnEnable appends the core names after these two fixed entries.
    /// </summary>
    private List<string> coreOptions = new List<string> {
        "System Data",
        "System Core"
    };

    private void Start()
    {
    }

    public void OnEnable()
    {
        // The guard stops later enables from appending duplicates. Each name is cut at its first
        // '(', so "Name (x)" becomes "Name ", keeping the trailing space.
        if(!initialized) {
            foreach(string option in biosManager.GetComponent<BiosManager>().GetCoreNames()) {
                coreOptions.Add(option.Split('(')[0]);
            }

            core.GetComponent<TMP_Dropdown>().ClearOptions();
            core.GetComponent<TMP_Dropdown>().AddOptions(coreOptions);
            initialized = true;
        }
    }

    private void Update()
    {
        // The disabled flag makes each switch happen once per transition rather than every frame.
        if(!progressPanel.GetComponent<Animator>().GetBool("isHidden") && !disabled) {
            DisableElements();
        }
        else if(progressPanel.GetComponent<Animator>().GetBool("isHidden") && disabled) {
            EnableElements();
        }
    }

    public void DisableElements()
    {
        disabled = true;
        GetComponent<CanvasGroup>().alpha = 0.1f;
        foreach(GameObject element in elements) {
            element.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    public void EnableElements()
    {
        disabled = false;
        GetComponent<CanvasGroup>().alpha = 1f;
        foreach(GameObject element in elements) {
            element.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    public void DoRepairScript()
    {
        // The zero-based value becomes 1 or 2 for the fixed entries, and later entries are shifted
        // by 222, e.g. value 2 gives 3, then 225.
        int index = core.GetComponent<TMP_Dropdown>().value + 1;

        if(index > 2) {
            index = index + 222;
        }

        biosManager.GetComponent<BiosManager>().DoRepairScript(index);
    }
}
