using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A group of scan points that belong to one object, with its bounds and centre of mass.
/// </summary>
public class RegCluster
{
    public List<Vector3> vertices = new List<Vector3>();
    public Vector3 min;
    public Vector3 max;
    public Vector3 center_of_mass;
    public bool isAssigned;                          // Set once a reference has been matched to it.
}
