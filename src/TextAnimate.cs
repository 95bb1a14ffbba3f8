using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The notice shown while the scene layout updates: it names each element as registration finds
/// it. Indices are those of the registrar's ordered key list.
/// </summary>
public class TextAnimate : MonoBehaviour
{
    public Text label;
    public RegRegistrar registrar;
    List<string> found = new List<string>();

    public void Reset()
    {
        found.Clear();
        Refresh();
    }

    public void Open (bool open)
    {
        gameObject.SetActive (open);
        Refresh();
    }

    public void MarkAsFound (int index)
    {
        if (index >= 0 && index < registrar.orderedRefKeyList.Count)
        {
            found.Add (registrar.orderedRefKeyList [index]);
        }
        Refresh();
    }

    void Refresh()
    {
        label.text = found.Count == 0 ? "SEARCHING..." : "FOUND: " + string.Join (", ", found);
    }
}
