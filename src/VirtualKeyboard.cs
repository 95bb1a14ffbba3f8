using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Entry of a new sequence's name: typed letters, digits, '_' and '-' are added in capitals.
/// Controller removes letters (Delete), cancels (Reject) and confirms (Accept).
/// </summary>
public class VirtualKeyboard : MonoBehaviour
{
    public Text label;
    string sequenceName = string.Empty;

    public void Initialise()
    {
        sequenceName = string.Empty;
        Refresh();
    }

    /// <summary>Opens with an empty name.</summary>
    public void Open()
    {
        gameObject.SetActive (true);
        Initialise();
    }

    public void Close()
    {
        gameObject.SetActive (false);
    }

    public bool IsOpen()
    {
        return gameObject.activeSelf;
    }

    public void RemoveLastLetter()
    {
        if (sequenceName.Length > 0)
        {
            sequenceName = sequenceName.Substring (0, sequenceName.Length - 1);
        }
        Refresh();
    }

    public string GetSequenceName()
    {
        return sequenceName;
    }

    void Update()
    {
        foreach (char letter in Input.inputString)
        {
            if (char.IsLetterOrDigit (letter) || letter == '_' || letter == '-')
            {
                sequenceName += char.ToUpperInvariant (letter);
            }
        }
        Refresh();
    }

    void Refresh()
    {
        label.text = "NEW SEQUENCE: " + sequenceName + "_";
    }
}
