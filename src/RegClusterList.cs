using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The clusters of the current scan: points are grouped by single linkage, so a point joins every
/// cluster that holds a point within the maximum gap of it, and those clusters become one.
/// </summary>
public static class RegClusterList
{
    public static List<RegCluster> list = new List<RegCluster>();

    // Search grid of cell size clusterMaxGap: each cell keeps its points and the cluster they joined.
    private static Dictionary<Vector3, List<KeyValuePair<Vector3, RegCluster>>> grid = new Dictionary<Vector3, List<KeyValuePair<Vector3, RegCluster>>>();
    private static Dictionary<RegCluster, RegCluster> mergedInto = new Dictionary<RegCluster, RegCluster>();
    private static float cellSize = -1;

    public static void Clear()
    {
        list = new List<RegCluster>();
        grid.Clear();
        mergedInto.Clear();
        cellSize = -1;
    }

    // The linkage is by clusterMaxGap alone, so a cluster grows to any size; clusterRange does not
    // bound it.
    public static void Assign(Vector3 point, float clusterRange, float clusterMaxGap)
    {
        if (cellSize < 0) cellSize = clusterMaxGap > 0 ? clusterMaxGap : 1f;
        Vector3 cell = Cell(point);
        RegCluster own = null;
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            List<KeyValuePair<Vector3, RegCluster>> neighbours;
            if (!grid.TryGetValue(cell + new Vector3(dx, dy, dz), out neighbours)) continue;
            foreach (KeyValuePair<Vector3, RegCluster> neighbour in neighbours)
            {
                RegCluster other = Root(neighbour.Value);
                if (other == own || Vector3.Distance(point, neighbour.Key) > clusterMaxGap) continue;
                own = own == null ? other : Merge(own, other);
            }
        }
        if (own == null)
        {
            own = new RegCluster();
            own.min = point;
            own.max = point;
            own.center_of_mass = point;
            list.Add(own);
        }
        own.vertices.Add(point);
        own.min = Vector3.Min(own.min, point);
        own.max = Vector3.Max(own.max, point);
        own.center_of_mass += (point - own.center_of_mass) / own.vertices.Count;

        List<KeyValuePair<Vector3, RegCluster>> entries;
        if (!grid.TryGetValue(cell, out entries))
        {
            entries = new List<KeyValuePair<Vector3, RegCluster>>();
            grid.Add(cell, entries);
        }
        entries.Add(new KeyValuePair<Vector3, RegCluster>(point, own));
    }

    private static Vector3 Cell(Vector3 p)
    {
        return new Vector3(Mathf.FloorToInt(p.x / cellSize), Mathf.FloorToInt(p.y / cellSize), Mathf.FloorToInt(p.z / cellSize));
    }

    private static RegCluster Root(RegCluster cluster)
    {
        while (mergedInto.ContainsKey(cluster)) cluster = mergedInto[cluster];
        return cluster;
    }

    private static RegCluster Merge(RegCluster into, RegCluster from)
    {
        int total = into.vertices.Count + from.vertices.Count;
        into.center_of_mass = (into.center_of_mass * into.vertices.Count + from.center_of_mass * from.vertices.Count) / total;
        into.vertices.AddRange(from.vertices);
        into.min = Vector3.Min(into.min, from.min);
        into.max = Vector3.Max(into.max, from.max);
        mergedInto[from] = into;
        list.Remove(from);
        return into;
    }

    /// <summary>
    /// Drops the clusters of fewer than minCount vertices, and those whose point closest to the
    /// sensor (the least |z|) lies more than cutoffZ from it.
    /// </summary>
    public static void Trim(int minCount, float cutoffZ)
    {
        list = list.FindAll(cluster => cluster.vertices.Count >= minCount
            && cluster.vertices.Exists(v => Mathf.Abs(v.z) <= cutoffZ));
    }

    /// <summary>The mean of the clusters' centres of mass; zero with no clusters.</summary>
    public static Vector3 GetCenter()
    {
        Vector3 sum = Vector3.zero;
        foreach (RegCluster cluster in list)
        {
            sum += cluster.center_of_mass;
        }
        return list.Count == 0 ? Vector3.zero : sum / list.Count;
    }

    /// <summary>Reference name to the index of the cluster whose centre of mass is nearest its estimate.</summary>
    public static Dictionary<string, int> MatchClosest(Dictionary<string, Vector3> estimates)
    {
        List<string> names = new List<string>(estimates.Keys);
        Dictionary<int, int> byIndex = MatchClosestByError(new List<Vector3>(estimates.Values));
        Dictionary<string, int> result = new Dictionary<string, int>();
        foreach (KeyValuePair<int, int> pair in byIndex)
        {
            result.Add(names[pair.Key], pair.Value);
        }
        return result;
    }

    /// <summary>
    /// Reference index to cluster index, one cluster each: the pairs of least distance between an
    /// estimate and a centre of mass are taken first.
    /// </summary>
    public static Dictionary<int, int> MatchClosestByError(List<Vector3> estimates)
    {
        // Each candidate is (distance, reference, cluster), the shape RegHelper.DictFromList pairs.
        List<Vector3> candidates = new List<Vector3>();
        for (int r = 0; r < estimates.Count; r++)
        {
            for (int c = 0; c < list.Count; c++)
            {
                candidates.Add(new Vector3(Vector3.Distance(estimates[r], list[c].center_of_mass), r, c));
            }
        }
        candidates.Sort((a, b) => a.x.CompareTo(b.x));
        return RegHelper.DictFromList(candidates);
    }
}
