using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main menu: a row of actions with one highlighted. Export, Controls and Quit are the names
/// of the popup children that Controller opens for them.
/// </summary>
public class Menu : MonoBehaviour
{
    public Text label;
    static readonly string[] actions = { "New", "Open", "Export", "Controls", "Quit" };
    int highlighted = 0;

    public void Open()
    {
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

    public void HighlightNext()
    {
        highlighted = (highlighted + 1) % actions.Length;
        Refresh();
    }

    public void HighlightPrevious()
    {
        highlighted = (highlighted + actions.Length - 1) % actions.Length;
        Refresh();
    }

    public string GetHighlightedAction()
    {
        return actions [highlighted];
    }

    void Refresh()
    {
        string row = string.Empty;
        for (int i = 0; i < actions.Length; i++)
        {
            row += (i == highlighted ? "[" + actions [i] + "]" : actions [i]) + " ";
        }
        label.text = "MENU: " + row.Trim();
    }
}
