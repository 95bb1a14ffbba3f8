using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The sequence of keyframes. The key list and the active key are shared (static); the instance
/// owns the tracked elements under its GameObject and the registrar beside it, which places them
/// from a depth scan.
/// </summary>
public class Sequencer : MonoBehaviour
{
    static List<string> guidList = new List<string>();
    static int activeIndex = 0;

    public Text frameLabel;
    public Text cameraLabel;
    public Text errorLabel;

    ElementTracker[] elements = new ElementTracker[0];
    RegRegistrar registrar;
    string sequenceName = string.Empty;
    int activeCamera = 0;
    bool isUpdating = false;

    //
    // Keys
    //

    /// <summary>Empty when the sequence has no keys.</summary>
    public static string GetActiveGuid()
    {
        return IsEmpty() ? string.Empty : guidList [activeIndex];
    }

    /// <summary>Clamped to the keys there are.</summary>
    public static void SetActive (int index)
    {
        activeIndex = Mathf.Clamp (index, 0, Mathf.Max (0, guidList.Count - 1));
    }

    public static int GetActiveIndex()
    {
        return activeIndex;
    }

    public static bool IsEmpty()
    {
        return guidList.Count == 0;
    }

    public static bool AtStart()
    {
        return activeIndex <= 0;
    }

    public static bool AtEnd()
    {
        return activeIndex >= guidList.Count - 1;
    }

    public static void IncrementActive (int step)
    {
        SetActive (activeIndex + step);
    }

    /// <summary>Inserts a key after the active one, makes it active and saves the list.</summary>
    public static string InsertNewKey (string sequenceName)
    {
        string guid = Guid.NewGuid().ToString();
        int index = IsEmpty() ? 0 : activeIndex + 1;
        guidList.Insert (index, guid);
        activeIndex = index;
        FileManager.SaveGuidListToXml (sequenceName, guidList);
        return guid;
    }

    /// <summary>Removes the active key, makes the previous one active and saves the list.</summary>
    public static void DeleteActiveKey (string sequenceName)
    {
        if (IsEmpty()) return;
        guidList.RemoveAt (activeIndex);
        SetActive (activeIndex - 1);
        FileManager.SaveGuidListToXml (sequenceName, guidList);
    }

    public static List<string> GetGuidListCopy()
    {
        return new List<string> (guidList);
    }

    //
    // Scene
    //

    /// <summary>
    /// Loads the key list and every element's positional data, and sets the registrar up with the
    /// elements that have a mesh.
    /// </summary>
    public void Initialise (string sequenceName)
    {
        this.sequenceName = sequenceName;
        guidList = FileManager.LoadGuidListFromXml (sequenceName);
        activeIndex = 0;
        elements = GetComponentsInChildren<ElementTracker> (true);
        foreach (ElementTracker element in elements)
        {
            element.LoadPositionalData (sequenceName);
        }

        List<ElementTracker> tracked = new List<ElementTracker> (Array.FindAll (elements, e => e.regFilename != string.Empty));
        registrar = GetComponent<RegRegistrar>();
        registrar.Clear();
        registrar.count = tracked.Count;
        registrar.orderedRefKeyList = tracked.ConvertAll (e => e.name);
        registrar.Setup();
        foreach (ElementTracker element in tracked)
        {
            registrar.AddReference (element.name, element.regFilename, element.regConfig,
                element.regOffsetPosition, element.regOffsetEuler, element.searchRadius);
        }
    }

    public void PopulateGallery (string sequenceName, Gallery gallery)
    {
        foreach (string guid in guidList)
        {
            gallery.AddThumbnail (sequenceName, guid);
        }
    }

    public void ArrangeScene (string guid)
    {
        foreach (ElementTracker element in elements)
        {
            element.ArrangeByTransform (guid);
        }
    }

    /// <summary>Records each element's current pose for the key.</summary>
    public void AddPositionalData (string guid)
    {
        foreach (ElementTracker element in elements)
        {
            RegTransform rt = new RegTransform();
            rt.position = element.transform.position;
            rt.rotation = element.transform.rotation;
            rt.isVisible = element.gameObject.activeSelf;
            rt.timestamp = Time.realtimeSinceStartup;
            element.SetTransform (guid, rt);
        }
    }

    public void StorePositionalData (string sequenceName)
    {
        foreach (ElementTracker element in elements)
        {
            element.StorePositionalData (sequenceName);
        }
    }

    public void RemovePositionalData (string guid)
    {
        foreach (ElementTracker element in elements)
        {
            element.RemoveKeyTransform (guid);
        }
    }

    public void SwitchCamera (int camera)
    {
        activeCamera = camera;
        cameraLabel.text = "CAMERA " + camera;
    }

    public int ActiveCamera()
    {
        return activeCamera;
    }

    /// <summary>Saves the depth camera's frame in the folder and returns the file written.</summary>
    public string SaveSensor (string folder)
    {
        string filepath = folder + "sensor_" + DateTime.Now.ToString ("yyyyMMdd-HHmmss-fff") + ".vtk";
        registrar.SaveSensorToFile (filepath);
        Debug.Log ("Saved sensor frame to " + filepath);
        return filepath;
    }

    /// <summary>
    /// Registers the scan file and places each tracked element at its result; where a key is
    /// active the poses are stored for it. A failed registration is shown and moves nothing.
    /// </summary>
    public IEnumerator UpdateSceneLayout (string filepath)
    {
        isUpdating = true;
        errorLabel.text = string.Empty;
        yield return StartCoroutine (registrar.Register (filepath));

        if (registrar.IsRegistering() || registrar.progress < -1)
        {
            errorLabel.text = registrar.progress == -2 ? "UPDATE FAILED: FEWER OBJECTS THAN ELEMENTS"
                : registrar.progress == -3 ? "UPDATE FAILED: MORE OBJECTS THAN ELEMENTS"
                : "UPDATE FAILED: COULD NOT REGISTER " + filepath;
            errorLabel.gameObject.SetActive (true);
            registrar.ResetProgress();
        }
        else
        {
            foreach (string refName in registrar.orderedRefKeyList)
            {
                RegTransform rt;
                ElementTracker element = Array.Find (elements, e => e.name == refName);
                if (registrar.GetLatestPosition (refName, out rt) && rt.isVisible)
                {
                    element.ArrangeByRegTransform (rt);
                    if (!IsEmpty())
                    {
                        element.SetActiveTransform (rt);
                    }
                }
            }
            if (!IsEmpty())
            {
                StorePositionalData (sequenceName);
            }
        }
        isUpdating = false;
    }

    public bool IsUpdating()
    {
        return isUpdating;
    }

    public int RegistrationProgress()
    {
        return registrar.progress;
    }
}
