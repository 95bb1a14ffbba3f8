/*
 * Stores one scene element's pose and visibility for each keyframe guid and applies them to its
 * GameObject. Entries are set by explicit guid or for the Sequencer's active key. They are saved
 * to and loaded from an XML file named after the GameObject in the sequence folder. Objects named
 * Camera0 or Camera1 also tell their parent Sequencer to switch to that camera when shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ElementTracker : MonoBehaviour
{
    /// <summary>
    /// GetTransform and PrintPositionalDataAtGuid throw on an unknown guid, while
    /// ArrangeByTransform catches that and only logs it.
    /// </summary>
    Dictionary<string, RegTransform> keyTransforms = new Dictionary <string, RegTransform>();

    public bool isEnabled;

    public string    regFilename = string.Empty;
    public string    regConfig = string.Empty;
    public Vector3   regOffsetPosition = Vector3.zero;
    public Vector3   regOffsetEuler = Vector3.zero;
    public float     searchRadius = 1.0f;

    public RegTransform GetTransform (string guid)
    {
        return keyTransforms [guid];
    }

    public void SetTransform (string guid, RegTransform data)
    {
        // Assigning through the indexer adds a new guid or overwrites an existing entry.
        keyTransforms [guid] = data;
    }

    public void SetActiveTransform (RegTransform data)
    {
        string guid = Sequencer.GetActiveGuid();
        SetTransform (guid, data);
    }

    public void RemoveKeyTransform (string guid)
    {
        keyTransforms.Remove (guid);
    }

    public void PrintPositionalDataAtGuid (string guid)
    {
        Debug.Log (name + " at GUID " + guid + ":\n" + keyTransforms [guid].ToString());
    }

    public void ArrangeByActiveTransform()
    {
        string guid = Sequencer.GetActiveGuid();
        ArrangeByTransform (guid);
    }

    public void Arrange (Vector3 position, Quaternion rotation, bool visible)
    {
        transform.position = position;
        transform.rotation = rotation;
        gameObject.SetActive (visible);
        // Hacky bit
        if (gameObject.name == "Camera0" && visible)
        {
            // Needs the parent object to carry a Sequencer component; otherwise GetComponent
            // returns null and the call throws.
            transform.parent.gameObject.GetComponent<Sequencer>().SwitchCamera (0);
        }
        else if (gameObject.name == "Camera1" && visible)
        {
            transform.parent.gameObject.GetComponent<Sequencer>().SwitchCamera (1);
        }
    }

    public void ArrangeByRegTransform (RegTransform rt)
    {
        Arrange (rt.position, rt.rotation, rt.isVisible);
    }

    /// <summary>
    /// Arrange the scene element identified by the guid.
    /// </summary>
    /// <param name="guid">Key identifying the stored positional data of the sequence element.</param>
    /// <remarks>If the element has no entry in the Dictionary then an exception is caught and printed in the console.</remarks>
    public void ArrangeByTransform (string guid)
    {
        try
        {
            ArrangeByRegTransform (keyTransforms[guid]);
        }
        catch (Exception e)
        {
            Debug.Log ("Could not arrange " + name + " at GUID " + guid + ". " + e.Message + "\n" + e.StackTrace);
        }
    }

    public void StorePositionalData (string sequenceName)
    {
        // The file name comes from the GameObject name, so trackers with the same name read and
        // write the same file.
        string filename = gameObject.name + ".xml";
        FileManager.SaveTrackDataToXml (sequenceName, filename, keyTransforms);
    }

    public void LoadPositionalData (string sequenceName)
    {
        string filename = gameObject.name + ".xml";
        // Replaces the whole dictionary; if the file is missing, the result is empty and an empty
        // file is written.
        keyTransforms = FileManager.LoadTrackDataFromXml (sequenceName, filename);
    }

    public void Clear()
    {
        keyTransforms.Clear();
    }
}
