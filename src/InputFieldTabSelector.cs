/*
 * Moves focus to the next listed input field when Tab is pressed while one of them is focused,
 * wrapping back to the first.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InputFieldTabSelector : MonoBehaviour
{
    [SerializeField]
    private List<TMP_InputField> fields;

    private int fieldIndex;

    private bool hasSelectedField;

    private void Update()
    {
        hasSelectedField = false;

        for (int i = 0; i < fields.Count; i++)
        {
            if (fields[i].isFocused)
            {
                hasSelectedField = true;
                fieldIndex = i;
            }
        }

        if (Input.GetKeyDown(KeyCode.Tab) && hasSelectedField)
        {
            fieldIndex++;

            // Wraps around: with three fields, Tab from index 2 gives 3, which resets to 0.
            if(fieldIndex > fields.Count - 1)
            {
                fieldIndex = 0;
            }
            
            fields[fieldIndex].Select();
        }
    }
}
