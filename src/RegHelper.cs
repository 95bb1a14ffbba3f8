/*
 * Static helpers for point-cloud registration: logging of arrays and libpm matrices, choosing a
 * one-to-one pairing of up to three items from a cost matrix, thin ICP wrappers over the libpm
 * bindings, and scores for a candidate transform. Pairing selection runs from GetMinPermutation
 * into a sum or a spread criterion. Both enumerate GetPermutationList and read the matrix at each
 * pair's (x, y) cell, then PermutationToPairDict turns the winning list into a dictionary. Each
 * ICP helper builds a fresh ICP object with the default configuration, so no registration state is
 * kept between calls.
 */
using UnityEngine;
using System.Collections.Generic;
using libpminterop;

/// <summary>
/// All members are static, so they are called on the class without an instance.
/// </summary>
public class RegHelper : MonoBehaviour
{
    #region LIB_PM Specific

    public static void DebugLogMatrix(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m,
        string prefix = "", int maxIndex = -1)
    {
        // The column count becomes the row width of the log, so each printed row holds one value
        // per matrix column.
        int width = PM.getMatrixColumns(m);
        float[] values = RegConverter.MatrixToArray(m, -1, 1f);

        DebugLogArray(values, width, prefix, maxIndex);
    }

    #endregion

    /// <summary>
    /// startTime is expected on the Time.realtimeSinceStartup clock; a start of 2.5 read at 4.0
    /// logs the message followed by "(1.5 s)".
    /// </summary>
    public static void DebugLogTimeSinceFloat(float startTime, string message)
    {
        float time = Time.realtimeSinceStartup - startTime;
        Debug.Log(message + " (" + time + " s)");
    }

    /// <summary>
    /// Builds a unique list containing every possible permutation of pairings. 
    /// Each item in the main list represents one unique permutation.
    /// </summary>
    /// <param name="length">When permutating a cyclical cluster, we must provide the expected length</param>
    public static List<List<Vector2>> GetPermutationList(int length)
    {
        // Each Vector2 (x, y) pairs row x with column y, and each inner list uses every row and
        // every column once, so length n yields n! lists: 1, 2 or 6. Any other length, including
        // 0, throws.
        List<List<Vector2>> PermutationList = null;

        if (length == 1)
        {
            var permA = new Vector2(0, 0);
            List<Vector2>[] permutations = new List<Vector2>[] { new List<Vector2>(new Vector2[] { permA }) };
            PermutationList = new List<List<Vector2>>(permutations);
        }
        else if (length == 2)
        {
            // For two items the only pairings are the identity {0→0, 1→1} and the swap {0→1, 1→0}.
            var permA = new Vector2(0, 0); var permB = new Vector2(0, 1);
            var permC = new Vector2(1, 0); var permD = new Vector2(1, 1);

            List<Vector2>[] permutations = new List<Vector2>[] {
                new List<Vector2>(new Vector2[] { permA, permD }),
                new List<Vector2>(new Vector2[] { permB, permC })
            };

            PermutationList = new List<List<Vector2>>(permutations);
        }
        else if (length == 3)
        {
            var permA = new Vector2(0, 0); var permB = new Vector2(0, 1); var permC = new Vector2(0, 2);
            var permD = new Vector2(1, 0); var permE = new Vector2(1, 1); var permF = new Vector2(1, 2);
            var permG = new Vector2(2, 0); var permH = new Vector2(2, 1); var permI = new Vector2(2, 2);

            // These are the six orderings of three items; for example the second list pairs 0→1,
            // 1→0 and 2→2.
            List<Vector2>[] permutations = new List<Vector2>[] {
                new List<Vector2>(new Vector2[] { permA, permE, permI }),
                new List<Vector2>(new Vector2[] { permB, permD, permI }),
                new List<Vector2>(new Vector2[] { permA, permF, permH }),
                new List<Vector2>(new Vector2[] { permB, permF, permG }),
                new List<Vector2>(new Vector2[] { permC, permE, permG }),
                new List<Vector2>(new Vector2[] { permC, permD, permH })
            };

            PermutationList = new List<List<Vector2>>(permutations);
        }
        else
        {
            throw new UnityEngine.UnityException(
                "Permutations for length " + length + " not implemented.");
        }
        return PermutationList;
    }

    /// <summary>
    /// The x component becomes the key and y the value. Dictionary.Add throws on a repeated x,
    /// which lists from GetPermutationList never contain.
    /// </summary>
    public static Dictionary<int, int> PermutationToPairDict(List<Vector2> permutation)
    {
        Dictionary<int, int> Pair = new Dictionary<int, int>();
        foreach (Vector2 pos in permutation)
        {
            // The casts truncate the float components, which hold whole indices here.
            int posx = (int)pos.x;
            int posy = (int)pos.y;
            Pair.Add(posx, posy);
        }
        return Pair;
    }

    /// <summary>
    /// Sums, for each permutation, the matrix entries selected by its pairings.
    /// </summary>
    public static float[] GetComponentSumPerPermutation(float[,] matrix, List<List<Vector2>> permList)
    {
        // The matrix is indexed [x, y]. For the 2×2 matrix {{1,5},{4,2}} and the length-2 list,
        // the sums are [1+2, 5+4] = [3, 9].
        int permListCount = permList.Count;

        float[] componentSumPerPermutation = new float[permListCount];

        for (int i = 0; i < permListCount; i++)
        {
            List<Vector2> permutation = permList[i];

            foreach (Vector2 pos in permutation)
            {
                int posx = (int)pos.x;
                int posy = (int)pos.y;
                componentSumPerPermutation[i] += matrix[posx, posy];
            }
        }
        return componentSumPerPermutation;
    }

    /// <summary>
    /// Returns a Dictionary of key(x)-value(r) pairs for the permutation with the smallest sum.
    /// Example: {1:3} -> x=1, r=3.
    /// </summary>
    public static Dictionary<int, int> GetMinPermutationBySum(int count, float[,] matrix)
    {
        float minDistance = matrix[(count - 1), (count - 1)]; // last point in connected cluster

        List<List<Vector2>> permList = GetPermutationList(count);
        int permListCount = permList.Count;

        // Stays -1 only if no sum is below infinity.
        int indexOfBestPermutation = -1;
        float bestMinDistance = Mathf.Infinity;

        float[] componentSumPerPermutation = GetComponentSumPerPermutation(matrix, permList);

        // Find the permutation that holds the minimum sum.
        for (int i = 0; i < permListCount; i++)
        {
            // The strict comparison keeps the first of equal sums; in the example above the
            // identity (sum 3) wins, giving {0:0, 1:1}.
            if (componentSumPerPermutation[i] < bestMinDistance)
            {
                indexOfBestPermutation = i;
                bestMinDistance = componentSumPerPermutation[i];
            }
        }
                        
        return PermutationToPairDict(permList[indexOfBestPermutation]);
    }

    /// <summary>
    /// Returns a Dictionary of key(x)-value(r) pairs for the permutation with the smallest squared deviation.
    /// Example: {1:3} -> x=1, r=3.
    /// </summary>
    public static Dictionary<int, int> GetMinPermutationByMSE(int count, float[,] matrix)
    {
        float minDistance = matrix[(count - 1), (count - 1)]; // last point in connected cluster

        List<List<Vector2>> permList = GetPermutationList(count);
        int permListCount = permList.Count;

        // A length of 1 gives a single list, so it is returned without scoring.
        if (permListCount == 1) // only 1 possible way to permutate
        {
            return PermutationToPairDict(permList[0]);
        }
        else
        {
            // find the first pass
            float[] componentSumPerPermutation = GetComponentSumPerPermutation(matrix, permList);

            // find the average of each permutation sum
            float[] componentMeansPerPermutation = new float[permListCount];
            for (int i = 0; i < permListCount; i++)
            {
                // The mean of the n selected entries, where n is the count passed in.
                componentMeansPerPermutation[i] = componentSumPerPermutation[i] / count;
            }

            float[] componentDeviations = new float[permListCount];

            int indexToSelect = -1;
            float currMinDeviation = Mathf.Infinity;


            for (int i = 0; i < permListCount; i++)
            {
                string log = "";

                List<Vector2> permutation = permList[i];
                foreach (Vector2 pos in permutation)
                {
                    int posx = (int)pos.x;
                    int posy = (int)pos.y;
                    // Sums squared distances of the selected entries from their own mean,
                    // rewarding pairings whose entries are alike. For {{1,5},{4,4}} the identity
                    // picks 1 and 4 (mean 2.5, deviation 4.5) and the swap picks 5 and 4 (mean
                    // 4.5, deviation 0.5), so the swap wins even though its sum is larger.
                    componentDeviations[i] += Mathf.Pow(matrix[posx, posy] - componentMeansPerPermutation[i], 2);

                    log += posx + "-" + posy + " ";
                }

                // Ties keep the earliest permutation.
                if (componentDeviations[i] < currMinDeviation)
                {
                    indexToSelect = i;
                    currMinDeviation = componentDeviations[i];
                }
            }

            return PermutationToPairDict(permList[indexToSelect]);
        }
    }

    public static Dictionary<int, int> GetMinPermutation(int count, float[,] matrix, string selectionName)
    {
        // Matching ignores case, so "SUM" and "Mse" are accepted; any other name throws.
        selectionName = selectionName.ToLower();

        if (selectionName == "sum")
        {
            return GetMinPermutationBySum(count, matrix);
        }
        else if (selectionName == "mse")
        {
            return GetMinPermutationByMSE(count, matrix);
        }
        throw new UnityEngine.UnityException("Permutation selection method " + selectionName + " not recognised.");
    }

    /// <summary>
    /// Formats an array as rows for debugging and logs it.
    /// </summary>
    public static void DebugLogArray(float[] array, int width = 0,
        string prefix = "", int maxIndex = -1)
    {
        // The separating space is added only when a prefix is given.
        if (prefix != string.Empty) prefix += " ";

        string s = prefix + "(" + array.Length + " values):\n";

        // -1 means log every value; larger limits are clamped to the array length.
        if (maxIndex == -1)
        {
            maxIndex = array.Length;
        }
        else
        {
            maxIndex = Mathf.Min(maxIndex, array.Length);
        }

        int height = 1;
        if (width != 0)
        {
            // Rounded up so a partial final row is kept; with 10 values and width 3 the height is 4.
            height = (maxIndex + width - 1) / width;
        }

        int index = -1;
        for (int h = 0; h < height; h++)
        {
            for (int w = 0; w < width; w++)
            {
                // Values are laid out column-major: column w of row h shows array[w * height + h].
                // With 10 values and width 3 (height 4), the first row shows indices 0, 4, 8 and
                // the last row only 3 and 7, because index 11 is past the end.
                index = w * height + h;
                if (index < maxIndex)
                {

                    // Values are rounded to one decimal place.
                    s += array[index].ToString("0.0") + " ";
                }
            }
            s += "\n";
        }
        Debug.Log(s);
    }

    public static void DebugLogVersion()
    {
        // The three version numbers come from constants exposed by the libpm bindings.
        Debug.Log("libpm libraries: v" + libpm.NABO_VERSION + " / v" + libpm.POINTMATCHER_VERSION
                + " / v" + libpm.WRAPPER_VERSION + "\n(libnabo / libpointmatcher / libpm-wrapper)");
    }

    #region ICP and reading data from Kinect

    /// <summary>
    /// Bounds are inclusive on every face; a point exactly on boxMin or boxMax counts as inside.
    /// </summary>
    public static bool PointInBox(UnityEngine.Vector3 point, UnityEngine.Vector3 boxMin, UnityEngine.Vector3 boxMax)
    {

        bool withinX = (point.x >= boxMin.x) && (point.x <= boxMax.x);
        bool withinY = (point.y >= boxMin.y) && (point.y <= boxMax.y);
        bool withinZ = (point.z >= boxMin.z) && (point.z <= boxMax.z);

        return withinX && withinY && withinZ;
    }

    public static
    SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t TestIcpTransformation(PM.DataPoints reference,
        PM.DataPoints reading, out PM.DataPoints reading_out)
    {

        // reading_out is a copy, so the caller's reading keeps its points and is saved unmoved.
        reading_out = new PM.DataPoints(reading.features, reading.featureLabels, reading.descriptors, reading.descriptorLabels);

        PM.ICP icp = new PM.ICP();
        icp.setDefault();
        // Per the libpointmatcher convention, process(reading, reference) returns the transform
        // that moves the reading onto the reference; applying it to the copy shows the aligned
        // result.
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t transform = icp.process(reading, reference);
        icp.transformations.apply(reading_out, transform);

        // The three VTK files are written to the working directory and overwritten on each call.
        reference.save("test_reference.vtk");
        reading.save("test_reading.vtk");
        reading_out.save("test_reading_out.vtk");

        return transform;
    }

    public static void IcpSimple(string reference_filename, string reading_filename)
    {
        PM.DataPoints reference = PM.DataPoints.load(reference_filename);
        PM.DataPoints reading = PM.DataPoints.load(reading_filename);
        // The reading is loaded a second time so that apply moves this separate object while
        // reading stays as loaded, giving a before/after pair in the saved files.
        PM.DataPoints reading_out = PM.DataPoints.load(reading_filename);

        var icp = new PM.ICP();
        icp.setDefault();

        var T = icp.process(reading, reference);
        icp.transformations.apply(reading_out, T);

        reference.save("simple_reference.vtk");
        reading.save("simple_reading.vtk");
        reading_out.save("simple_reading_out.vtk");

        // Converts the 4×4 result into a RegTransform stamped with the current real time.
        RegTransform rt = RegConverter.MatrixToRegTransform(T, Time.realtimeSinceStartup);
    }

    public static
    SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t GetIcpTransformation(PM.DataPoints reference,
        PM.DataPoints reading)
    {
        // Unlike the other ICP helpers, this writes no files and only returns the transform.
        PM.ICP icp = new PM.ICP();
        icp.setDefault();

        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t transform =
            icp.process(reading, reference);

        return transform;
    }

    /// <summary>
    /// Only the y component (reference index) and z component (reading index) are used. Earlier
    /// entries win: a later entry is dropped if its reference or its reading is already paired. For
    /// [(0.1,0,2), (0.3,0,5), (0.4,1,2), (0.6,1,3)] the result is {0:2, 1:3}.
    /// </summary>
    public static Dictionary<int, int> DictFromList(List<Vector3> sortedList)
    {
        Dictionary<int, int> pairs = new Dictionary<int, int>();
        foreach (Vector3 pair in sortedList)
        {
            int reference = (int)pair.y;
            int reading = (int)pair.z;

            if (!(pairs.ContainsKey(reference) || pairs.ContainsValue(reading)))
            {
                pairs.Add(reference, reading);
            }
        }
        return pairs;
    }

    public static float NormaliseAngle(float angle)
    {
        // The sign is dropped, then 180 is subtracted until the value is at most 180: -270 becomes
        // 270, then 90, while 180 stays 180.
        angle = Mathf.Abs(angle);

        while (angle > 180) angle -= 180;

        return angle;
    }

    public static float ScoreByUpright(RegTransform rt)
    {
        float angleToUp = -1;

        // A temporary GameObject carries the rotation so its up vector can be read. Object.Destroy
        // removes it at the end of the frame.
        GameObject tempObj = new GameObject();
        tempObj.transform.position = Vector3.zero;
        tempObj.transform.localRotation = rt.rotation;
        // The angle between the rotated up vector and world up is 0 for an upright transform and
        // grows as it tilts.
        angleToUp = Vector3.Angle(tempObj.transform.up, Vector3.up);
        Object.Destroy(tempObj);

        return NormaliseAngle(angleToUp);
    }

    public static float ScoreByHaussdorfAvg(RegSearchCluster fine, RegCluster coarse, Matrix4x4 transformation)
    {
        int coarseVtxCount = coarse.vertices.Count;

        // Divides the squared-distance total by the number of coarse vertices, giving a mean per
        // vertex.
        return ScoreByHaussdorfSum(fine, coarse, transformation) / coarseVtxCount;
    }

    public static float ScoreByHaussdorfSum(RegSearchCluster fine, RegCluster coarse, Matrix4x4 transformation)
    {
        int coarseVtxCount = coarse.vertices.Count;
        int fineVtxCount = fine.Total();

        // Throws when the coarse cluster has more vertices than the fine cluster holds in total.
        if (coarseVtxCount > fineVtxCount)
        {
            throw new UnityException("Cannot calculate Haussdorf distance. Coarse vertex count exceeds fine vertex count.");
        }

        float distanceAccumulator = 0;

        for (int j = 0; j < coarseVtxCount; j++)
        {
            // Each coarse vertex contributes the square of the distance FindClosestDistance
            // returns for it under the transformation, so large gaps weigh more: distances 1 and 3
            // add to 10.
            float distance = fine.FindClosestDistance(coarse.vertices[j], transformation);
            distanceAccumulator += Mathf.Pow(distance, 2);
        }

        return distanceAccumulator;
    }


    #endregion
}
