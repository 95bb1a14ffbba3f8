/*
 * Moves data between the libpointmatcher wrapper's matrices and Unity-side values. A flat array
 * holds element (r, c) of a matrix with R rows at index c*R + r, and MatrixToArray2d and
 * Array2dToMatrix read and write that layout in opposite directions. Poses go from Unity's
 * Matrix4x4 into a 4x4 wrapper matrix through Array2dToMatrix and come back through
 * MatrixToArray2d. Point sets are read as one point per column, taking its first three rows, and
 * DataPointsToClusterList feeds those points one at a time into the shared static RegClusterList.
 */
using UnityEngine;
using System.Collections.Generic;
using libpminterop;

/// <summary>
/// Conversions between the libpointmatcher wrapper's matrices and point sets and the Unity-side
/// types: arrays, poses, clusters and search clusters. Matrices are read column-major, as Eigen
/// stores them.
/// </summary>
public static class RegConverter
{
    // Values column-major, at most maxIndex of them (all for -1), each times scale.
    public static float[] MatrixToArray(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m, int maxIndex = -1, float scale = 1f)
    {
        float[] values = PM.mapMatrixToArray(m);
        // maxIndex counts values, not points: with 4 rows per point, 12 keeps the first three
        // columns whole; a maxIndex beyond the matrix is cut to its length.
        int length = maxIndex == -1 ? values.Length : Mathf.Min(maxIndex, values.Length);
        float[] result = new float[length];
        for (int i = 0; i < length; i++)
        {
            // scale applies to every value, so all rows of each column are scaled alike.
            result[i] = values[i] * scale;
        }
        return result;
    }

    // The values are read column-major.
    public static SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t ArrayToMatrix(float[] values, int rows, int cols)
    {
        return PM.mapArrayToMatrix(values, rows, cols);
    }

    public static SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t Array2dToMatrix(float[,] values, int rows, int cols)
    {
        float[] flat = new float[rows * cols];
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                // For example, with 4 rows, element (1, 2) goes to index 9.
                flat[c * rows + r] = values[r, c];
            }
        }
        return PM.mapArrayToMatrix(flat, rows, cols);
    }

    // Indexed [row, col].
    public static float[,] MatrixToArray2d(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m)
    {
        int rows = PM.getMatrixRows(m);
        int cols = PM.getMatrixColumns(m);
        // rows and cols come from the matrix itself, so the result has its shape.
        float[] flat = PM.mapMatrixToArray(m);
        float[,] result = new float[rows, cols];
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                result[r, c] = flat[c * rows + r];
            }
        }
        return result;
    }

    // 4x4 translation by v.
    public static SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t PositionVectorToMatrix(Vector3 v)
    {
        // Zero Euler angles and unit scale leave the upper 3x3 as identity, so only the fourth
        // column carries v.
        return PositionEulerScaleToMatrix(v, Vector3.zero, Vector3.one);
    }

    // 4x4 of translation * rotation (Unity Euler angles, degrees) * scale.
    public static SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t PositionEulerScaleToMatrix(Vector3 position, Vector3 euler, Vector3 scale)
    {
        Matrix4x4 trs = Matrix4x4.TRS(position, Quaternion.Euler(euler), scale);
        float[,] m = new float[4, 4];
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Matrix4x4's indexer is [row, col], so m copies the TRS matrix row by row, and
                // Array2dToMatrix then lays it out column-major.
                m[row, col] = trs[row, col];
            }
        }
        return Array2dToMatrix(m, 4, 4);
    }

    public static RegTransform MatrixToRegTransform(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m)
    {
        // Stamps the pose with Unity's real time since startup.
        return MatrixToRegTransform(m, Time.realtimeSinceStartup);
    }

    // A visible pose: the translation column and the rotation of the 3x3.
    public static RegTransform MatrixToRegTransform(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m, float timestamp)
    {
        Matrix4x4 pose = MatrixToUnity4x4(m);
        RegTransform rt = new RegTransform();
        rt.isVisible = true;
        // The translation is read from the fourth column, and pose.rotation derives the quaternion
        // from the upper 3x3.
        rt.position = new Vector3(pose[0, 3], pose[1, 3], pose[2, 3]);
        rt.rotation = pose.rotation;
        rt.timestamp = timestamp;
        return rt;
    }

    public static Matrix4x4 MatrixToUnity4x4(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m)
    {
        float[,] a = MatrixToArray2d(m);
        Matrix4x4 result = Matrix4x4.identity;
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Copies by [row, col], so the wrapper's layout ends up in Unity's row and column
                // order.
                result[row, col] = a[row, col];
            }
        }
        return result;
    }

    public static RegSearchCluster DataPointsToSearchCluster(PM.DataPoints points, float radius)
    {
        RegSearchCluster cluster = new RegSearchCluster(radius);
        // Every point is added, with no maxIndex limit and no scaling.
        foreach (Vector3 point in DataPointsToVectors(points, -1, 1f))
        {
            cluster.AddPoint(point);
        }
        return cluster;
    }

    // Rebuilds RegClusterList from the points; maxIndex and scale are passed to MatrixToArray.
    public static void DataPointsToClusterList(PM.DataPoints points, float clusterRadius, float clusterMaxGap, int maxIndex = -1, float scale = 1f)
    {
        // Clearing first keeps the previous scan's clusters, grid and merge records away from the
        // new points; the first Assign then sets the grid's cell size again.
        RegClusterList.Clear();
        foreach (Vector3 point in DataPointsToVectors(points, maxIndex, scale))
        {
            RegClusterList.Assign(point, clusterRadius, clusterMaxGap);
        }
    }

    public static PM.DataPoints ClusterToDataPoints(RegCluster cluster)
    {
        int size = cluster.vertices.Count;
        float[][] rows = new float[4][];
        for (int d = 0; d < 4; d++)
        {
            rows[d] = new float[size];
        }
        for (int i = 0; i < size; i++)
        {
            rows[0][i] = cluster.vertices[i].x;
            rows[1][i] = cluster.vertices[i].y;
            rows[2][i] = cluster.vertices[i].z;
            // A fourth row of ones goes with x, y and z, so each point has four values.
            rows[3][i] = 1;
        }
        PM.DataPoints data = new PM.DataPoints();
        // Each feature is a 1 x size matrix; a cluster with no vertices gives 1 x 0 matrices.
        data.addFeature("x", PM.mapArrayToMatrix(rows[0], 1, size));
        data.addFeature("y", PM.mapArrayToMatrix(rows[1], 1, size));
        data.addFeature("z", PM.mapArrayToMatrix(rows[2], 1, size));
        data.addFeature("pad", PM.mapArrayToMatrix(rows[3], 1, size));
        return data;
    }

    // The first three rows of each column of the features, as points.
    private static List<Vector3> DataPointsToVectors(PM.DataPoints points, int maxIndex, float scale)
    {
        int rows = PM.getMatrixRows(points.features);
        float[] values = MatrixToArray(points.features, maxIndex, scale);
        List<Vector3> result = new List<Vector3>();
        // Stepping by the row count gives one Vector3 per column, and k + 2 < length drops a
        // cut-off column, e.g. with 4 rows and maxIndex 10 the columns at 0 and 4 give points but
        // the one at 8 does not.
        for (int k = 0; k + 2 < values.Length; k += rows)
        {
            result.Add(new Vector3(values[k], values[k + 1], values[k + 2]));
        }
        return result;
    }
}
