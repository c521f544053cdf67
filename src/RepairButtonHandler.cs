/*
 * Shows a timed progress bar after the repair button is clicked: the button is disabled, its label
 * swapped for a slider and cancel button, and a coroutine fills the slider until it reaches 1 or
 * CancelRepairing stops it; either way ResetButton restores the idle look.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RepairButtonHandler : MonoBehaviour
{
    [SerializeField]
    private GameObject repairText;

    [SerializeField]
    private GameObject cancelButton;

    [SerializeField]
    private GameObject repairSliderObj;
    private Slider repairSlider;

    private void Start()
    {
        repairSlider = repairSliderObj.GetComponent<Slider>();
    }

    /// <summary>
    /// OnEnable runs before Start, so ResetButton must not touch repairSlider, which Start assigns.
    /// </summary>
    private void OnEnable()
    {
        ResetButton();
    }

    private void ResetButton()
    {
        GetComponent<ButtonExtra>().enabled = true;

        repairText.SetActive(true);
        cancelButton.SetActive(false);
        repairSliderObj.SetActive(false);
    }

    public void OnClickRepair()
    {
        GetComponent<ButtonExtra>().enabled = false;

        repairSlider.value = 0;

        repairText.SetActive(false);
        cancelButton.SetActive(true);
        repairSliderObj.SetActive(true);
        StartCoroutine(FakeRepairing());
        
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void CancelRepairing()
    {
        StopAllCoroutines();
        repairSlider.value = 0;
        ResetButton();
    }

    IEnumerator FakeRepairing()
    {
        // Adds 0.01 every 0.1 seconds, so a full bar takes about 100 steps, roughly ten seconds.
        while (repairSlider.value < 1)
        {
            repairSlider.value += 0.01f;
            yield return new WaitForSeconds(0.1f);
        }

        ResetButton();
    }
}
