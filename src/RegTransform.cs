using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Pose of a reference along with named match scores, where lower scores are better.
/// </summary>
public class RegTransform
{
    public bool isVisible;
    public Vector3 position;
    public Quaternion rotation;
    public float timestamp;
    /// <summary>
    /// Shared static instance; callers that change it change every holder.
    /// </summary>
    public static RegTransform identity = new RegTransform();
    private Dictionary<string, float> score; // You can dynamically add scores into here.

    //
    // Constructor
    //

    public RegTransform()
    {
        isVisible = false;
        position = Vector3.zero;
        rotation = Quaternion.identity;
        timestamp = -1;
        score = new Dictionary<string, float>();
    }

    //
    // Transformation to manipulate in world space.
    //

    public void Adjust(float scale, Vector3 minimum, Vector3 offsetPosition, Vector3 offsetEuler, bool fixFloor, bool fixUpright)
    {
        // Apply the translation to add back the kinect any offsets and to push it to the raw floor plane.
        position = (this.position - minimum) * scale; // include the PointMatcher-to-Unity scaling factor and fix floor.
        if (fixFloor)
        {
            position.y = 0;
        }

        if (fixUpright)
        {
            // Keeps only the yaw, removing pitch and roll.
            float yaw = rotation.eulerAngles.y;
            rotation.eulerAngles = new Vector3(0, yaw, 0);
        }

        position += offsetPosition; // Add offsets for in-scene shifts (moving the kinect).
        // Euler offsets are added after any upright fix, so a non-zero x or z offset tilts the
        // object again.
        rotation.eulerAngles += offsetEuler;
    }

    //
    // Read/write functions.
    //

    public float GetScore(string key) 
    { 
        // Missing scores read as infinity, so an unscored result sorts last.
        float defaultValue = Mathf.Infinity; // Allow sorting.
        if (score.ContainsKey(key))
        {
            defaultValue = score[key]; 
        }
        return defaultValue;
    }

    public void SetScore(string key, float value) 
    { 
        // Uses Add, so setting a key twice throws instead of overwriting.
        score.Add(key, value);
    }

    public Dictionary<string, float> GetAllScores()
    {
        return score;
    }

    //
    // Dumper.
    //

    public override string ToString()
    {
        string strPos = position.ToString();
        string strRot = rotation.ToString();
        string strEul = rotation.eulerAngles.ToString();
        string strTS = "T=" + timestamp.ToString("0.0");
        string result = String.Empty;
        if (!isVisible)
        {
            result = "Not visible. ";
        }
        result += "Last seen at " + strTS + ":\n";
        result += "Position: " + strPos + "\n";
        result += "Local rotation: " + strRot + " (" + strEul + ")\n";
        if (score.Count == 0)
        {
            result += "Scores: None\n";
        }
        else
        {
            result += "Scores:\n";
            foreach (KeyValuePair<string, float> item in score)
            {
                result += "    " + item.Key + ": " + item.Value + "\n";
            }
        }
        return result;
    }

    //
    // Random acess.
    //

    public static RegTransform GenerateRandom()
    {
        RegTransform rt = new RegTransform();
        rt.isVisible = true;
        // x and z range over ±5 and y stays on the floor.
        rt.position.x = UnityEngine.Random.Range(-5f, 5f);
        rt.position.y = 0; // Floor is flat.
        rt.position.z = UnityEngine.Random.Range(-5f, 5f);
        rt.rotation = Quaternion.identity; // Spread not needed.
        rt.timestamp = Time.realtimeSinceStartup;
        rt.score = new Dictionary<string, float>();
        return rt;
    }
}
