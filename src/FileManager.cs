/*
 * Maps sequence names to folders under data_tabletop next to the Unity data path, and reads and
 * writes their contents there. Through XmlSerializer it stores the guid list and per-element pose
 * data. It also handles PNG screenshots of keyframes and copying a TEMPLATE folder for new
 * sequences. Export copies the PNGs into numbered files under a separate Keyframes folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

public class FileManager
{
    static readonly string dataDir = Application.dataPath + "/../data_tabletop/";
    static readonly string exportDir = Application.dataPath + "/../Keyframes/";

    public static string GetSequenceFolder (string sequenceName)
    {
        return dataDir + sequenceName + "/";
    }

    /// <summary>
    /// Copies only when the folder is missing, so an existing sequence is never overwritten. Only
    /// top-level template files are copied, because GetFiles is not recursive.
    /// </summary>
    public static void DuplicateTemplate (string sequenceName)
    {
        string sequencePath = dataDir + sequenceName + "/";
        string templatePath = dataDir + "TEMPLATE/";
        if (!Directory.Exists (sequencePath))
        {
            Directory.CreateDirectory (sequencePath);
            string[] files = Directory.GetFiles (templatePath);
            foreach (string file in files)
            {
                FileInfo fileInfo = new FileInfo (file);
                string dataFilename = fileInfo.Name;
                File.Copy (file, sequencePath + dataFilename);
            }
        }
    }

    public static List<string> LoadGuidListFromXml (string sequenceName)
    {
        List<string> guidList;
        string sequencePath = dataDir + sequenceName + "/";
        // CreateDirectory does nothing if the folder already exists; this makes sure a later save
        // has a target.
        Directory.CreateDirectory (sequencePath);
        string filepath = sequencePath + "guidList.xml";
        // A missing list file is created with an empty list, so later loads find a file.
        if (!File.Exists (filepath))
        {
            guidList = new List<string>();
            SaveGuidListToXml (sequenceName, guidList);
        }
        else
        {
            guidList = LoadObjectFromXml<List<string>> (filepath);
        }
        return guidList;
    }

    public static void SaveGuidListToXml (string sequenceName, List<string> guidList)
    {
        string filepath = dataDir + sequenceName + "/guidList.xml";
        SaveObjectToXml<List<string>> (guidList, filepath);
    }

    public static Dictionary<string, RegTransform> LoadTrackDataFromXml (string sequenceName, string filename)
    {
        string sequencePath = dataDir + sequenceName + "/";
        Directory.CreateDirectory (sequencePath);
        string filepath = sequencePath + filename;
        Dictionary<string, RegTransform> tracker = new Dictionary<string, RegTransform>();
        if (!File.Exists (filepath))
        {
            SaveTrackDataToXml (sequenceName, filename, tracker);
        }
        else
        {
            // XmlSerializer cannot handle a Dictionary, so pairs are stored as a list. When a key
            // appears twice, the later pair wins.
            List<SerializableKeyValue<string, RegTransform>> keyValues = LoadObjectFromXml<List<SerializableKeyValue<string, RegTransform>>> (filepath);
            foreach (SerializableKeyValue<string, RegTransform> keyValuePair in keyValues)
            {
                tracker[keyValuePair.key] = keyValuePair.value;
            }
        }
        return tracker;
    }

    public static void SaveTrackDataToXml (string sequenceName, string filename, Dictionary<string, RegTransform> tracker)
    {
        string sequencePath = dataDir + sequenceName + "/";
        Directory.CreateDirectory (sequencePath);
        string filepath = sequencePath + filename;
        
        // Get the list of keys from the sequencer, and transform this into a list of
        // SerialisableKeyValue objects that can then be stored to the filepath.

        List<string> guidList = Sequencer.GetGuidListCopy();
        List<SerializableKeyValue<string, RegTransform>> keyValues = new List<SerializableKeyValue<string, RegTransform>>();
        // Entries follow the Sequencer's current guid order. Tracker entries whose guid is not in
        // that list are left out, and a listed guid without an entry throws KeyNotFoundException.
        foreach (string key in guidList)
        {
            SerializableKeyValue<string, RegTransform> keyValuePair = new SerializableKeyValue<string, RegTransform>();
            keyValuePair.key = key;
            keyValuePair.value = tracker[key];
            keyValues.Add (keyValuePair);
        }

        SaveObjectToXml (keyValues, filepath);
    }

    public static Texture2D LoadPngFromGuid (string sequenceName, string guid, int width, int height)
    {
        string sequencePath = dataDir + sequenceName + "/";
        Directory.CreateDirectory (sequencePath);
        string filepath = sequencePath + guid + ".png";
        return LoadPngFromPath (filepath, width, height);
    }

    public static Texture2D LoadPngFromPath (string filepath, int width, int height)
    {
        // If the file is missing, a blank texture of the given size is returned. LoadImage resizes
        // the texture to the PNG's own size.
        Texture2D tex = new Texture2D (width, height);
        if (File.Exists (filepath))
        {
            byte[] fileData = File.ReadAllBytes (filepath);
            tex.LoadImage (fileData);
        }
        return tex;
    }

    public static string WriteScreenToPNG (string sequenceName, string filename)
    {
        string sequencePath = dataDir + sequenceName + "/";
        Directory.CreateDirectory (sequencePath);
        string filepath = sequencePath + filename;

        Texture2D screenshot = new Texture2D (Screen.width, Screen.height);
        // ReadPixels copies from the current render target, so this must be called once rendering
        // is done, as CaptureKeyframe does at end of frame.
        screenshot.ReadPixels (new Rect (0, 0, Screen.width, Screen.height), 0, 0);
        screenshot.Apply();

        byte[] data = screenshot.EncodeToPNG();
        Object.Destroy (screenshot);
        File.WriteAllBytes (filepath, data);
        return filepath;
    }

    public static void DeletePNG (string sequenceName, string filename)
    {
        string filepath = dataDir + sequenceName + "/" + filename;
        if (File.Exists (filepath))
        {
            File.Delete (filepath);
        }
    }

    public static void SaveObjectToXml<T> (T dataObject, string filepath)
    {
        // StreamWriter truncates any existing file, so each save replaces the old contents.
        using (StreamWriter outputfile = new StreamWriter (filepath))
        {
            XmlSerializer serializer = new XmlSerializer (typeof (T));
            serializer.Serialize (outputfile, dataObject);
            outputfile.Flush();
        }
    }

    public static T LoadObjectFromXml<T> (string filepath)
    {
        using (FileStream s = File.OpenRead (filepath))
        {
            XmlSerializer serializer = new XmlSerializer (typeof (T));
            return (T)serializer.Deserialize (s);
        }
    }

    public static void ExportPNGS(string sequenceName)
    {
        string sequencePath = exportDir + sequenceName + "/";
        Directory.CreateDirectory (sequencePath);
        List<string> guidList = Sequencer.GetGuidListCopy();
        // The number only grows for PNGs that exist, so numbering has no gaps. Example: for guids
        // A, B and C where B has no PNG, A becomes keyframe1 and C becomes keyframe2.
        int serialNumber = 0;
        foreach (string guid in guidList)
        {
            string pngSourceFilepath = dataDir + sequenceName + "/" + guid + ".png";

            if (File.Exists (pngSourceFilepath))
            {
                serialNumber++;
                string pngDestFilepath = sequencePath + "keyframe" + serialNumber + ".png";
                File.Copy (pngSourceFilepath, pngDestFilepath, true);
            }
        }
    }

    public static List<string> GetSequenceNames()
    {
        List<string> sequenceNames = new List<string>();
        DirectoryInfo info = new DirectoryInfo (dataDir);
        // Lists only the immediate subfolders of dataDir, so the TEMPLATE folder appears among the
        // names.
        foreach (DirectoryInfo folder in info.GetDirectories())
        {
            sequenceNames.Add (folder.Name);
        }
        return sequenceNames;
    }

    public static void Bootstrap ()
    {

    }
}
