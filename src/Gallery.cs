using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The strip of keyframe thumbnails, one per key in the sequencer's order, with the active one
/// marked. Open and closed is the strip's own state; Controller hides the whole GameObject apart.
/// </summary>
public class Gallery : MonoBehaviour
{
    public Text label;                               // The strip as shown: one entry per thumbnail.
    public int thumbnailWidth = 160;
    public int thumbnailHeight = 90;
    public float animationSeconds = 0.5f;

    List<Texture2D> thumbnails = new List<Texture2D>();
    int activeIndex = 0;
    bool isOpen = false;
    bool isAnimating = false;

    public void Initialise()
    {
        thumbnails.Clear();
        activeIndex = 0;
        isAnimating = false;
        Refresh();
    }

    public void Open()
    {
        isOpen = true;
        Refresh();
    }

    public void Close()
    {
        isOpen = false;
        Refresh();
    }

    public bool IsOpen()
    {
        return isOpen;
    }

    public bool IsAnimating()
    {
        return isAnimating;
    }

    public void SetAsAnimating (bool animating)
    {
        isAnimating = animating;
    }

    public void Next()
    {
        SetActive (activeIndex + 1);
    }

    public void Previous()
    {
        SetActive (activeIndex - 1);
    }

    public void SetActive (int index)
    {
        activeIndex = Mathf.Clamp (index, 0, Mathf.Max (0, thumbnails.Count - 1));
        Refresh();
    }

    /// <summary>Adds the key's screenshot at the key's place in the sequencer's list.</summary>
    public void AddThumbnail (string sequenceName, string guid)
    {
        Texture2D thumbnail = FileManager.LoadPngFromGuid (sequenceName, guid, thumbnailWidth, thumbnailHeight);
        thumbnail.name = guid;
        int index = Sequencer.GetGuidListCopy().IndexOf (guid);
        if (index < 0 || index > thumbnails.Count)
        {
            index = thumbnails.Count;
        }
        thumbnails.Insert (index, thumbnail);
        Refresh();
    }

    /// <summary>Removes the active thumbnail; the previous one becomes active.</summary>
    public void DeleteActiveThumbnail()
    {
        if (thumbnails.Count == 0) return;
        thumbnails.RemoveAt (activeIndex);
        SetActive (activeIndex - 1);
    }

    public IEnumerator AnimateCapture()
    {
        yield return new WaitForSeconds (animationSeconds);
        SetAsAnimating (false);
    }

    public IEnumerator AnimateDelete()
    {
        yield return new WaitForSeconds (animationSeconds);
        SetAsAnimating (false);
    }

    void Refresh()
    {
        label.gameObject.SetActive (isOpen);
        string strip = thumbnails.Count == 0 ? "NO KEYFRAMES" : string.Empty;
        for (int i = 0; i < thumbnails.Count; i++)
        {
            string entry = i + " (" + thumbnails [i].width + "x" + thumbnails [i].height + ")";
            strip += (i == activeIndex ? "[" + entry + "]" : entry) + " ";
        }
        label.text = "GALLERY: " + strip.Trim();
    }
}
