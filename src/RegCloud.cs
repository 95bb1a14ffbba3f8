using UnityEngine;
using libpminterop;

/// <summary>
/// A point cloud shown in the scene. It keeps all its points for registration and, for drawing, at
/// most density of them spread evenly through the set; the engine draws those.
/// </summary>
public class RegCloud : MonoBehaviour
{
    public static GameObject prefab;                 // The renderer's template, set by the scene; drawing is the engine's.

    public PM.DataPoints points;
    public Color colour = Color.white;
    public int density = 1000;
    public Vector3[] drawnPoints = new Vector3[0];   // What the engine draws.

    /// <summary>A new, shown cloud under the named object.</summary>
    public static RegCloud Instantiate(string name, string parentName, Color colour)
    {
        GameObject go = new GameObject(name);
        GameObject parent = GameObject.Find(parentName);
        if (parent != null)
        {
            go.transform.parent = parent.transform;
        }
        RegCloud cloud = go.AddComponent<RegCloud>();
        cloud.colour = colour;
        return cloud;
    }

    public void Load(string path, int density)
    {
        this.density = density;
        Load(PM.DataPoints.load(path));
    }

    public void Load(PM.DataPoints points)
    {
        this.points = points;
        ActivateAndRefresh();
    }

    public void Load(RegCluster cluster)
    {
        Load(RegConverter.ClusterToDataPoints(cluster));
    }

    public void Show(bool visible)
    {
        gameObject.SetActive(visible);
    }

    /// <summary>Forgets the points and draws nothing until new ones are given.</summary>
    public void Reset(int pointCount)
    {
        density = pointCount;
        points = null;
        drawnPoints = new Vector3[0];
    }

    public void ActivateAndRefresh()
    {
        gameObject.SetActive(true);
        if (points == null)
        {
            drawnPoints = new Vector3[0];
            return;
        }
        float[,] values = RegConverter.MatrixToArray2d(points.features);
        int total = values.GetLength(1);
        int step = Mathf.Max(1, Mathf.CeilToInt(total / (float)Mathf.Max(1, density)));
        drawnPoints = new Vector3[(total + step - 1) / step];
        for (int i = 0; i < drawnPoints.Length; i++)
        {
            int c = i * step;
            drawnPoints[i] = new Vector3(values[0, c], values[1, c], values[2, c]);
        }
    }
}
