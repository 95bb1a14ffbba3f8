/*
 * Lists the sequence names from FileManager, sorted, with one highlighted. Open reloads the names
 * and moves the highlight back to the first one; while the object is active, each frame's Update
 * moves the highlight on a Next or Previous press, wrapping at both ends, and rewrites the label.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The list of sequences on disk with one highlighted; Next and Previous move the highlight and
/// Controller opens the highlighted one on Accept.
/// </summary>
public class SequencePicker : MonoBehaviour
{
    public Text label;
    List<string> names = new List<string>();
    int highlighted = 0;

    public void Open()
    {
        names = FileManager.GetSequenceNames();
        names.Sort();
        highlighted = 0;
        gameObject.SetActive (true);
        Refresh();
    }

    public void Close()
    {
        gameObject.SetActive (false);
    }

    public bool IsOpen()
    {
        return gameObject.activeSelf;
    }

    public string GetHighlightedSequence()
    {
        // An empty string when no sequences were found.
        return names.Count == 0 ? string.Empty : names [highlighted];
    }

    void Update()
    {
        // With no names, Update returns before Refresh, so the label keeps what Open wrote.
        if (names.Count == 0) return;
        if (Input.GetButtonDown ("Next"))
        {
            highlighted = (highlighted + 1) % names.Count;
        }
        else if (Input.GetButtonDown ("Previous"))
        {
            // Adding names.Count before subtracting keeps the index non-negative: from 0 with 5
            // names it goes to 4.
            highlighted = (highlighted + names.Count - 1) % names.Count;
        }
        Refresh();
    }

    void Refresh()
    {
        string row = string.Empty;
        for (int i = 0; i < names.Count; i++)
        {
            row += (i == highlighted ? "[" + names [i] + "]" : names [i]) + " ";
        }
        label.text = "OPEN SEQUENCE: " + row.Trim();
    }
}
