using UnityEngine;
using System;
using System.Collections.Generic;
using libpminterop;     // LibPM for the ICP.

/// <summary>
/// Coarse spatial index: top-level keys are bucket centres and each child holds the points that lie
/// within the radius of that centre.
/// </summary>
public class RegSearchCluster
{
    // Kd-tree models are too hard, so we'll make do with a dictionary keyed by the Vector3 coordinate for
    // primary points (those added first), where the primary point will contain all clusters satisfying
    // the distance measure within a radius, and marking itself as added.
    //
    // This means that the number of references hold a pyramid tree, each point checked of the set against those
    // points n-levels deep, for each slice down the search cube. If the distance is too low, abort completely and
    // say that this point is too close to the informed.
    //
    // And worst case, there are O(s) size sets (down to a point) for O(n^3) check points on the cube base, nend up on O(n^s) paths.
    private Dictionary<Vector3, RegSearchCluster> clusterDict;
    private float radius;

    // Stats of the runtime environment.
    private int total;

    // Construction
    public RegSearchCluster(float clusterRadius)
    {
        radius = clusterRadius;
        clusterDict = new Dictionary<Vector3, RegSearchCluster>();
    }

    /// <summary>
    /// Leaf bucket with radius 0 that is seeded with its own centre point.
    /// </summary>
    public RegSearchCluster(Vector3 point)
    {
        radius = 0f;
        clusterDict = new Dictionary<Vector3, RegSearchCluster>();
        clusterDict.Add(point, null);
        total = 1;
    }

    // Search. Returns the minimum distance
    public float FindClosestDistance(Vector3 point, Matrix4x4 transformation)
    {
        // Find the bucket containing the closest point, or the best match if no points within the radius of the query point.
        Vector3 bestKey = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity);
        float minDist = Mathf.Infinity;
        int count = clusterDict.Keys.Count;
        Vector3[] keys = new Vector3[count];
        clusterDict.Keys.CopyTo(keys, 0);
        for (int i = 0; i < keys.Length; i++)
        {
            Vector3 originalQuery = keys[i];
            Vector3 transformedQuery = transformation.MultiplyPoint3x4(originalQuery);
            float dist = Vector3.Distance(point, transformedQuery);
            if (dist < minDist)
            { 
                minDist = dist;
                bestKey = originalQuery;
            }
        }

        // Recursion (down).
        if (radius == 0f || count == 0)
        {
            // No radius, no need to check child buckets, or there are no child buckets.
            return minDist;
        }
        else
        {
            // Go down and check child buckets at their positions, finding the minimum their too in a radius manner.
            return clusterDict[bestKey].FindClosestDistance(point, transformation);
        }
    }

    // Insert.

    private void AddPointToDict(Vector3 point)
    {
        clusterDict[point] = null;                  // A point already held stays held once.
    }

    public void AddPoint(Vector3 point)
    {
        total++;
        if (radius == 0f)
        {
            AddPointToDict(point);
            return;
        }

        // Add the reference to this dictionary, and find all neighbors within a distance,
        //   adding the index to such to their own dictionaries.
        bool wasAdded = false;
        // A point inside the radius of several centres is added to every one of those buckets.
        foreach (Vector3 neighbor in clusterDict.Keys)
        {
            float distance = Vector3.Distance(point, neighbor);
            if (distance < radius)
            {
                // Insert.
                clusterDict[neighbor].AddPointToDict(point);
                wasAdded = true;
            }
        }

        // Special case: if you are not added, then create an empty dictionary and make yourself added to the parent as a neighbor ((-). .(-))
        if (!wasAdded)
        {
            RegSearchCluster newCluster = new RegSearchCluster(point);
            // A point with no centre in range becomes a new centre whose leaf already holds that
            // point.
            clusterDict.Add(point, newCluster);
        }
    }

    // Queries.
    public int Count() { return clusterDict.Count; }
    /// <summary>
    /// total counts every AddPoint call, including points that became a new centre.
    /// </summary>
    public int Total() { return total; }
    public float Radius() { return radius; }

    // Debugging.
    // Compute the min/max size of the child dictionaries, to check the evaluation of the space.
    public void DebugLogStats()
    {
        // Leaves have null values, so recursing here on a radius-0 cluster would dereference null.
        if (radius == 0f) return; // No recursion => no pyramid tree => no stats worth computing.

        // Track the min and max buckets.
        int min = Int32.MaxValue;
        int max = Int32.MinValue;
        foreach (KeyValuePair<Vector3, RegSearchCluster> item in clusterDict)
        {
            int current = item.Value.Count();
            min = Mathf.Min(min, current);
            max = Mathf.Max(max, current);
        }
        Debug.Log("RegSearchCluster: " + clusterDict.Count + " buckets of " + min + " to " + max + " points, " + total + " points in all.");
    }
}
