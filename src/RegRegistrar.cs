using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using libpminterop;
using static libpminterop.PM;

/// <summary>
/// Unity component that registers stored reference meshes against depth clusters and keeps the
/// latest transform per reference key.
/// </summary>
public class RegRegistrar : MonoBehaviour
{
    // References and their yaml config filepaths.  The inspector sucks at generic classes
    //   so utilising these two lists for immutables is likely the best option to keep the references order consistent.
    //   Note that references are immutable and therefore references cannot be added or removed later on.
    public int count;                                // Number of references that be should registered.  Cannot be changed at runtime.
    /// <summary>
    /// Must hold exactly count keys for Setup to succeed; Register walks this list in order, so ror
    /// indexes rows of the pair matrix by this order.
    /// </summary>
    public List<string> orderedRefKeyList;           // Ordered list of keys that we care about.

    public bool tabletopFix;                         // Fix to the floor
    public bool saveIntermediate;                    // Save the intermediate forms of alignment, for debug purposes.
    private bool isSetup;
    private bool isRegistering;
    private bool isFindingBestRotationByY;
    private RegTransform bestRotationByY;

    // Holder for the point cloud from the current frame.
    private PM.DataPoints original;                  // Point cloud from the current frame.
    private Dictionary<string, PM.DataPoints> reference = new Dictionary<string, PM.DataPoints>();          // Index order is important, to match the yaml configs.
    private Dictionary<string, RegSearchCluster> searchClosest = new Dictionary<string, RegSearchCluster>(); // Model. Note that is slow.

    // Kinect Sensor Filtering
    public float sensorSurfaceDistance = 400f; // Distance of the table (for TableTop model) away from the camera reference point (z=0) (mm).
    public Vector3 sensorMin = new Vector3(-1000, -1000, -4000);
    public Vector3 sensorMax = new Vector3(1000, 1000, 1);

    // Statistics to be used for searching
    public float sceneScale = 0.05f;                 // Tracks are calibrated in millipoints? There is no difference in loaded mesh values.
    public int clusterSize = 200;                    // Size of array to recieve.
    public float clusterRadius = 6f;                 // In mm.
    public float clusterMaxGap = 5f;                 // In mm.
    public float clusterCutoffZ = 15f;               // In mm. Ignore all values whose closest point is more than this.

    // Config (these must be set in the YAML), including the frame->frame convergence parameters.
    //   To disable fine registration, set fineYaml to the same coarseYaml for that reference.
    public string coarseYaml = "default.yaml";       // Weak configuration yaml.
    public string fineYaml = "default.yaml";         // Likely stronger (slower) configuration yaml.
    public string identityYaml = "identity.yaml";    // Configuration for historric untransformed scoring.
    private ICP identityICP = new ICP();

    // External communication variables
    public int progress = -1;                        // -1 = idle, otherwise the index of the last reference that was registered.

    // Internal
    private string intermediatePrefix = String.Empty;

    //
    // Unity functions
    //

    private void Start()
    {
        RegHelper.DebugLogVersion();
    }

    //
    // Registration functions
    //

    // Must be called before references are added (via AddReference) and before the first call of Register()
    //   or before other queries in this namespace like GetLatestPosition().
    public bool Setup()
    {
        // Setup returns true only when count equals the number of keys in orderedRefKeyList.
        RegKinect.Initialise(name, false);         // Only Kinect is supported now.

        // Really poor, because we cannot yet debug.
        isSetup = true;
        if (count != orderedRefKeyList.Count)
        {
            isSetup = false;
        }
        return isSetup;
    }

    public void Clear()
    {
        original = null;
        reference = new Dictionary<string, PM.DataPoints>();
        searchClosest = new Dictionary<string, RegSearchCluster>();
        // Every per-reference dictionary is reset together so that keys stay aligned across
        // reference, searchClosest, config, offsets and latest.
        config = new Dictionary<string, string>();
        offsetPosition = new Dictionary<string, Vector3>();
        offsetEuler = new Dictionary<string, Vector3>();
        latest = new Dictionary<string, RegTransform>();
        isRegistering = false;
        isFindingBestRotationByY = false;
        bestRotationByY = null;
        progress = -1;
    }

    /// <summary>
    /// With throwException false this only reports the flag, so callers must check the returned
    /// value themselves.
    /// </summary>
    public bool ValidateSetup(bool throwException = true)
    {
        if (!isSetup && throwException)
        {
            throw new UnityException("RegRegistrar has not been setup.");
        }
        return isSetup;
    }

    //
    // Main API functions (geared towards TrackedElement)
    //

    private Dictionary<string, string> config = new Dictionary<string, string>();
    private Dictionary<string, Vector3> offsetPosition = new Dictionary<string, Vector3>();
    private Dictionary<string, Vector3> offsetEuler = new Dictionary<string, Vector3>();
    private Dictionary<string, RegTransform> latest = new Dictionary<string, RegTransform>();

    // Add the references after calling Setup(); adds for all tracking.
    public void AddReference(string refName, string meshFilepath, string configFilepath, Vector3 position, Vector3 euler, float searchRadius)
    {
        // Empty paths skip the reference silently, so it never gets a key in latest and will be
        // reported as unassigned or missing later.
        if (meshFilepath == String.Empty) return;
        if (configFilepath == String.Empty) return;

        ValidateSetup(true);
        // Uniqueness is checked on latest only; since all dictionaries are filled together below,
        // a duplicate would otherwise throw part-way through and leave them out of step.
        if (latest.ContainsKey(refName))                // Reference keys must be unique.
        {                                               // In this case we will throw an exception because we are in the setup phase of the components life cycle.
            throw new UnityException("Duplicate reference key. '" + refName + "' is already in use.");
        }

        // Load the reference mesh and build its search cluster.
        PM.DataPoints dp = PM.DataPoints.load(meshFilepath);
        // The search cluster is built from the same points and kept under the same key, so scoring
        // can look up both by refKey.
        reference.Add(refName, dp);
        RegSearchCluster cluster = RegConverter.DataPointsToSearchCluster(dp, searchRadius);
        searchClosest.Add(refName, cluster);
        config.Add(refName, configFilepath);
        offsetPosition.Add(refName, position);
        offsetEuler.Add(refName, euler);
        // Every entry shares the single static identity instance until Register replaces it, so
        // changing a field on one entry before then changes all of them and RegTransform.identity
        // too.
        latest.Add(refName, RegTransform.identity);
    }

    public bool GetLatestPosition(string refName, out RegTransform position)
    {
        ValidateSetup(true);
        return latest.TryGetValue(refName, out position);
    }

    public Dictionary<string, RegTransform> GetAllLatestPositions()
    {
        // Returns the live dictionary, so a caller that edits it changes the registrar's own
        // state.
        return latest;
    }

    public List<string> GetRefNameList()
    {
        // The list is a copy of the keys, so it stays stable while latest is changed during
        // iteration.
        int capacity = latest.Count;
        string[] tmp = new string[capacity];
        latest.Keys.CopyTo(tmp, 0);
        return new List<string>(tmp);
    }

    //
    // Old Functions - Saves to a point cloud for PM-AUG offline stuff.
    //

    // Registration function, to encapsulate all the work to be done per frame.
    //   Note that the output is the Latest() function, which is overwriting. This matches naming convention.
    // This function can load the kinect sensor frame depending on...
    public void OldRegister()
    {
        // Register time.
        float timestamp = Time.realtimeSinceStartup;

        // Process the single current points to build clusters from the sensor data.
        original = RegKinect.BuildIppClusterList(sensorSurfaceDistance, sensorMin, sensorMax, clusterRadius, clusterMaxGap);
        TrimClusterList();
        OldProcessRegistration(timestamp);
    }

    public void OldRegister(string filepath)
    {
        // Register time.
        float timestamp = Time.realtimeSinceStartup;

        // Process the current frame by loading the mesh.
        original = PM.DataPoints.load(filepath);
        RegConverter.DataPointsToClusterList(original, clusterRadius, clusterMaxGap, -1, 1);
        TrimClusterList();
        OldProcessRegistration(timestamp);
    }

    /// <summary>
    /// Keeps the file name without folders, cuts at the first dot, and removes dashes and
    /// underscores, e.g. "a/b/my-scan_1.pcd" gives "myscan1".
    /// </summary>
    public string CleanFilepath(string filepath)
    {
        char[] splitChars = new char[] { '/', '\\' };
        string[] tokenList = filepath.Split(splitChars);
        string rightMost = tokenList[tokenList.Length - 1];
        string tmp = rightMost.Split('.')[0];
        return tmp.Replace("-", String.Empty).Replace("_", String.Empty);
    }
    //
    // External progress query functions
    //

    public bool IsRegistering()
    {
        return isRegistering;
    }

    public void ResetProgress()
    {
        progress = -1;
    }

    //
    // New functions for scoring
    //

    public IEnumerator Register(string dataFilepath)
    {
        // Lock the state.
        isRegistering = true;
        ResetProgress();
        // Yielding once lets UI code observe isRegistering and progress -1 before any heavy work
        // begins.
        yield return new WaitForFixedUpdate();

        // Timestamp to associate with all references found in this index.
        float timestamp = Time.realtimeSinceStartup;

        // Assume all reference keys are to be matched, this initial comparison matrix drives the final results.
        // Uses the series count as the ordering.
        RegTransform[,] pairTransform = new RegTransform[count, count];
        List<string> scoreNameList = new List<string>()
        {
            "upright",     // Set-to-set upright
            "haussman"     // Set-to-set haussman
        };
        Dictionary<string, float[,]> scoreMatrix = new Dictionary<string, float[,]>();
        foreach (string scoreName in scoreNameList)
        {
            scoreMatrix.Add(scoreName, new float[count, count]);
        }

        // Load the sensor.
        original = PM.DataPoints.load(dataFilepath);
        // Prefix for debug output files, derived from the data file name so each input gets its
        // own set.
        string comparePrefix = "compare_" + CleanFilepath(dataFilepath);
        yield return new WaitForFixedUpdate();

        // Process the data set into clusters only.
        RegConverter.DataPointsToClusterList(original, clusterRadius, clusterMaxGap, -1, 1);
        TrimClusterList();

        // DEBUG Clusters
        int index = -1;
        foreach (RegCluster cluster in RegClusterList.list)
        {
            index++;
            PM.DataPoints dp_cluster = RegConverter.ClusterToDataPoints(cluster);
            dp_cluster.save("cluster" + index + ".vtk");
        }

        // Each reference is matched to exactly one cluster, so the cluster count must equal count;
        // -2 flags too few clusters and -3 too many, and both leave latest unchanged.
        if (count > RegClusterList.list.Count)
        {
            // There is insufficient data to complete, so abort.
            // Fail to have less references than clusters make it impossible to determine a fixed choice.
            isRegistering = false;
            progress = -2;
            yield break;
        }
        else if (count < RegClusterList.list.Count)
        {
            // Fail to have more references than clusters results in multiple references per cluster.
            isRegistering = false;
            progress = -3;
            yield break;
        }

        yield return new WaitForFixedUpdate();

        // Pre-transform clusters.
        PM.DataPoints[] clusterData = new PM.DataPoints[count];
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t[] initial = new SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t[count];
        for (int c = 0; c < count; c++)
        {
            // Convert the cluster and compute its initial position.
            clusterData[c] = RegConverter.ClusterToDataPoints(RegClusterList.list[c]);
            if (saveIntermediate)
            {
                clusterData[c].save(comparePrefix + "-cluster_" + c.ToString("00") + ".vtk");
            }

            Vector3 min = RegClusterList.list[c].min;
            Vector3 max = RegClusterList.list[c].max;
            Vector3 center_of_mass = RegClusterList.list[c].center_of_mass;
            // Starting guess: x is the negated midpoint of the cluster's x bounds, y the cluster
            // floor and z the centre of mass, e.g. min.x 10 and max.x 30 give x -20.
            Vector3 initPosition = new Vector3(((0 - min.x - max.x) / 2), min.y, center_of_mass.z); // Pretty middle.
            initial[c] = RegConverter.PositionVectorToMatrix(initPosition);
            yield return new WaitForFixedUpdate();
        }

        // Foreach reference/cluster, register and accumulate the results.
        int ror = -1;  // reference index
        Dictionary<int, int> bestByIndex = new Dictionary<int, int>();
        for (int rr = 0; rr < count; rr++)
        {
            bestByIndex.Add(rr, -1);
        }
        // Greedy assignment: each reference in key order takes the best cluster still unassigned,
        // so earlier keys get first choice.
        foreach (string refKey in orderedRefKeyList)
        {
            ror++;
            Debug.Log(ror + ": " + refKey);
            // A key skipped by AddReference has no mesh; it stays unassigned and is reported below.
            if (!reference.ContainsKey(refKey)) continue;

            PM.DataPoints refPoints = reference[refKey];
            if (saveIntermediate)
            {
                refPoints.save(comparePrefix + "-mesh_" + ror.ToString("00") + "-" + refKey + ".vtk");
            }

            // Track which cluster is not assigned and is most similar.
            int bestIndex = -1;
            int secondBestIndex = -1;
            float bestScore = float.PositiveInfinity;
            float secondBestScore = float.PositiveInfinity;

            for (int c = 0; c < count; c++)  // cluster index
            {
                // Only for unassigned clusters.
                if (!RegClusterList.list[c].isAssigned)
                {
                    // Process the registration.
                    string regPrefix;
                    if (saveIntermediate)
                    {
                        regPrefix = comparePrefix + "-transform_m" + ror.ToString("00") + "_c" + c.ToString("00");
                    }
                    else
                    {
                        regPrefix = String.Empty;
                    }

                    // Track the best rotation: create the ICP solver, start the coroutine, then wait until it finishes.
                    ICP icp = new ICP();
                    icp.loadFromYaml(config[refKey]);
                    yield return new WaitForFixedUpdate();

                    // Setup the intermediatePrefix and call the coroutine and wait for it.
                    string oldPrefix = intermediatePrefix;
                    intermediatePrefix = "ref" + refKey + "_clu" + c.ToString("000");
                    StartCoroutine(FindBestRotationByY(icp, refPoints, searchClosest[refKey], clusterData[c], RegClusterList.list[c], initial[c]));
                    // The rotation search is a separate coroutine, so this loop polls its flag
                    // until bestRotationByY holds its result.
                    while (isFindingBestRotationByY)
                    {
                        yield return new WaitForFixedUpdate();
                    }
                    intermediatePrefix = oldPrefix;

                    // bestRotationByY is null when every rotation scored infinity; the pair then
                    // scores infinity and is never picked.
                    RegTransform rt = bestRotationByY;
                    pairTransform[ror, c] = rt;
                    float currentScore = rt == null ? float.PositiveInfinity : rt.GetScore("upright");
                    // Keeps the lowest and second-lowest "upright" scores, where lower means a
                    // better match.
                    if (currentScore < bestScore)
                    {
                        secondBestScore = bestScore;
                        secondBestIndex = bestIndex;
                        bestScore = currentScore;
                        bestIndex = c;
                    }
                    else if (currentScore < secondBestScore)
                    {
                        secondBestScore = currentScore;
                        secondBestIndex = c;
                    }
                }
                else
                {
                    // Do not overwrite best, but create a dummy place holder for the matrix only.
                    pairTransform[ror, c] = new RegTransform();
                }
                yield return new WaitForFixedUpdate();
            }

            // Some biasing between first and second place as to use the model containing the least absolute amount of points.
            if (bestIndex != -1 && secondBestIndex != -1)
            {
                float uprightDiff = Mathf.Abs(bestScore - secondBestScore);
                // Only when the two upright scores are within 6 of each other does the haussdorf
                // score decide between them; otherwise upright alone picks.
                if (uprightDiff <= 6)
                {
                    // Score the second option by its highest score, because if we have constrained the scored to less points the final answer must be earned.
                    float hauss1 = pairTransform[ror, bestIndex].GetScore("haussdorf");
                    float hauss2 = pairTransform[ror, secondBestIndex].GetScore("haussdorf");
                    // A tie keeps the first choice, because the swap needs a strictly lower score.
                    if (hauss2 < hauss1)  // biased towards first.
                    {
                        // Swap, the second best upright with lower hauss (increased performance by having more of the produced point in the cluster).
                        bestIndex = secondBestIndex;
                        bestScore = secondBestScore;
                        secondBestIndex = -1;
                        secondBestScore = float.PositiveInfinity;
                    }
                }
            }

            // Final decision on the cluster to use for the mesh.
            if (bestIndex == -1)
            {
                Debug.LogError("No match found for " + refKey);
            }
            else
            {
                bestByIndex[ror] = bestIndex;
                RegClusterList.list[bestIndex].isAssigned = true;
            }

            // Update for UI: only a reference given a cluster counts as found.
            if (bestIndex != -1) progress = ror;
            yield return new WaitForFixedUpdate();
        }

        // Update with the matched results.
        for (int rr = 0; rr < count; rr++)
        {
            string refName = orderedRefKeyList[rr];
            int cluster = bestByIndex[rr];
            if (cluster == -1)
            {
                Debug.LogError("Cannot update " + refName + " (no cluster assigned).");
            }
            else
            {
                // The stored transform object is changed in place below; pairTransform still
                // refers to that same object.
                latest[refName] = pairTransform[rr, cluster];

                // Negate the unity Y-rotation, until I figure out why it is there,
                Vector3 eulerFix = latest[refName].rotation.eulerAngles;
                eulerFix.y *= -1;
                // Writing eulerAngles rebuilds the quaternion from the angles, so it is normalised
                // again and may differ from the raw result.
                latest[refName].rotation.eulerAngles = eulerFix;

                // Adjust
                latest[refName].Adjust(sceneScale, sensorMin, offsetPosition[refName], offsetEuler[refName], tabletopFix, tabletopFix);
            }
        }

        // Unlock the state.
        yield return new WaitForFixedUpdate();
        // The unlocked state is held for one fixed update before progress is reset, so observers
        // can read the final index.
        isRegistering = false;
        yield return new WaitForFixedUpdate();
        ResetProgress();
        yield return new WaitForFixedUpdate();
    }

    public void SaveSensorToFile(string filepath)
    {
        // Captures a live Kinect frame to a file that the file-based Register can later load.
        original = RegKinect.BuildIppClusterList(sensorSurfaceDistance, sensorMin, sensorMax, clusterRadius, clusterMaxGap);
        original.save(filepath);
    }

    // Utility functions used by the main registration.

    void TrimClusterList()
    {
        int originalLength = RegClusterList.list.Count;
        RegClusterList.Trim(clusterSize, clusterCutoffZ);
        int finalLength = RegClusterList.list.Count;
    }

    /// <summary>
    /// Runs the identity ICP twice in each direction and keeps the larger absolute squared
    /// distance, e.g. 2.0 from A to B and 3.5 from B to A gives 3.5.
    /// </summary>
    float ScoreByLibpm(PM.DataPoints a, PM.DataPoints b)
    {
        float maxA = -1;
        // The ICP is rebuilt from yaml on every pass so no state from an earlier run carries over.
        for (int i = 0; i < 2; i++)
        {
            identityICP = new ICP();
            identityICP.loadFromYaml(identityYaml);
            identityICP.process(a, b);
            float score = Mathf.Abs(identityICP.getFinalSquaredDistance());
            maxA = Mathf.Max(maxA, score);
        }
        string result = "AB Distance: " + maxA + "\n";
        result += identityICP.getPrefilteredReadingPtsCount() + "\n";
        result += identityICP.getPrefilteredReferencePtsCount() + "\n";

        float maxB = -1;
        for (int i = 0; i < 2; i++)
        {
            identityICP = new ICP();
            identityICP.loadFromYaml(identityYaml);
            identityICP.process(b, a);
            float score = Mathf.Abs(identityICP.getFinalSquaredDistance());
            maxB = Mathf.Max(maxB, score);
        }
        result = "BA Distance: " + maxB + "\n";
        result += identityICP.getPrefilteredReadingPtsCount() + "\n";
        result += identityICP.getPrefilteredReferencePtsCount() + "\n";

        float final = Mathf.Max(maxA, maxB);
        return final;
    }

    //
    // Old registration for now.
    //

    private IEnumerator FindBestRotationByY(ICP icp, PM.DataPoints reading, RegSearchCluster readCluster, PM.DataPoints reference, RegCluster refCluster, SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initial)
    {
        isFindingBestRotationByY = true;
        bestRotationByY = null;
        yield return new WaitForFixedUpdate();

        // Rotate about Y in 45-degree steps, and find the best result.
        int step = 45;
        float minScore = float.PositiveInfinity;
        RegTransform finalRotation = null;
        float finalTheta = float.PositiveInfinity;

        RegTransform initialRT = RegConverter.MatrixToRegTransform(initial, Time.realtimeSinceStartup);
        Vector3 position = initialRT.position;
        Vector3 euler = initialRT.rotation.eulerAngles;
        Vector3 scale = new Vector3(1, 1, 1);

        // A step of 45 gives yaw values 0, 45 … 315, eight ICP runs in all.
        for (int theta = 0; theta < 360; theta += step)
        {
            // Assign the new theta.
            euler.y = theta;

            // Build the initial transformation as the initial, and the identity.
            SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initialRotation = RegConverter.PositionEulerScaleToMatrix(position, euler, scale);

            // Score the model.
            string rotPrefix = String.Empty;
            RegTransform result;
            try
            {
                string oldPrefix = intermediatePrefix;
                intermediatePrefix = intermediatePrefix + "_" + theta.ToString("000");
                result = ScoredRegistration(icp, reading, readCluster, reference, refCluster, initialRotation);
                intermediatePrefix = oldPrefix;
            }
            catch (Exception)
            {
                // Dummy...
                result = new RegTransform();
                result.SetScore("upright", Mathf.Infinity);
                result.SetScore("haussdorf", Mathf.Infinity);
                result.SetScore("uprightHaussdorf", Mathf.Infinity);
            }

            // Filter the score for visibility on those metrics.
            float haussdorf = result.GetScore("haussdorf");
            float upright = result.GetScore("upright");
            float uprightHaussdorf = result.GetScore("uprightHaussdorf");
            float score = haussdorf;

            // Update if minimum.
            if (score < minScore)
            {
                minScore = score;
                finalRotation = result;
                finalTheta = theta;
            }

            yield return new WaitForFixedUpdate();
        }
        yield return new WaitForFixedUpdate();
        // The result is published before the flag clears, so the waiting loop never reads a stale
        // value.
        bestRotationByY = finalRotation;
        isFindingBestRotationByY = false;
        yield return new WaitForFixedUpdate();
    }

    // Same as scored, except that it returns a value for this iteration. It is intended to be used for the Y component.
    private RegTransform ScoredRegistration(ICP icp, PM.DataPoints reading, RegSearchCluster readCluster, PM.DataPoints reference, RegCluster refCluster, SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initial)
    {
        // Registers the reference mesh (reading) onto the cluster (reference) from the given
        // starting guess.
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t newTransform = icp.process(reading, reference, initial);
        if (saveIntermediate)
        {
            string prefix = intermediatePrefix;
            reading.save(prefix + "_meshAtOrigin.vtk");
            reference.save(prefix + "_clusterUnfiltered.vtk");
            // Builds copies so that applying the transforms for debug output does not move the
            // mesh that other calls reuse.
            PM.DataPoints readingT = new PM.DataPoints(reading.features, reading.featureLabels, reading.descriptors, reading.descriptorLabels);
            icp.transformations.apply(readingT, newTransform);
            readingT.save(prefix + "_meshTransform.vtk");
            PM.DataPoints readingI = new PM.DataPoints(reading.features, reading.featureLabels, reading.descriptors, reading.descriptorLabels);
            icp.transformations.apply(readingI, initial);
            readingI.save(prefix + "_meshInitial.vtk");
        }

        // Compute the scores and return.
        RegTransform rt = RegConverter.MatrixToRegTransform(newTransform, Time.realtimeSinceStartup);
        // The scores are added with Dictionary.Add, so calling this twice on the same RegTransform
        // would throw.
        rt.SetScore("upright", RegHelper.ScoreByUpright(rt));
        Matrix4x4 transform = RegConverter.MatrixToUnity4x4(newTransform);
        rt.SetScore("haussdorf", RegHelper.ScoreByHaussdorfAvg(readCluster, refCluster, transform));
        rt.SetScore("uprightHaussdorf", float.PositiveInfinity);
        return rt;
    }

    // Same as before.
    private void OldProcessRegistration(float timestamp)
    {
        // We cannot register without some points to register.
        if (RegClusterList.list.Count == 0)
        {
            return;
        }

        // Process the scene into clusters and estimate the position of each reference in the scene.
        //   Note that this does not yet do any fine-grain tweeking.
        int count = latest.Count;
        List<string> refKeyList = GetRefNameList();
        Dictionary<string, Vector3> estimateDict = new Dictionary<string, Vector3>(count);

        // Run ICP (libpm) for each model (expensive).
        ICP coarse = new ICP();
        coarse.loadFromYaml(coarseYaml);
        Vector3 coarseEstimate = RegClusterList.GetCenter(); // Find coarse estimate from the clusters.
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t coarseEstimateMatrix = RegConverter.PositionVectorToMatrix(coarseEstimate);
        RegHelper.DebugLogMatrix(coarseEstimateMatrix, "Coarse estimate (" + coarseEstimate.ToString() + "):");
        foreach (string refName in refKeyList)
        {
            // Run the registration for the model to the cluster, but only to find the offset.
            SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t tmpTransform = coarse.process(reference[refName], original, coarseEstimateMatrix);
            float[,] tmpStruct = RegConverter.MatrixToArray2d(tmpTransform);
            Vector3 estimate = new Vector3(tmpStruct[0, 3], tmpStruct[1, 3], tmpStruct[2, 3]);

            // Add to dict.
            estimateDict.Add(refName, estimate);
        }

        // Match clusters to the references.
        Dictionary<string, int> scoreDict = RegClusterList.MatchClosest(estimateDict);

        // Assign the new clusters for each object.
        foreach (string refName in refKeyList)
        {
            if (scoreDict.ContainsKey(refName))
            {
                // Get cluster, convert to mesh, and build the transformation at its center of mass.
                int clusterIndex = scoreDict[refName];
                PM.DataPoints clusterMesh = RegConverter.ClusterToDataPoints(RegClusterList.list[clusterIndex]);
                SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t origin = RegConverter.PositionVectorToMatrix(RegClusterList.list[clusterIndex].center_of_mass);

                // Both branches set isVisible false, so this path never marks a reference visible.
                latest[refName].isVisible = false;
            }
            else
            {
                latest[refName].isVisible = false;
            }
        }
    }

    //
    // Called every frame
    //

    private void Update()
    {
        RegKinect.Ping();
        ICP tester = new ICP(); tester.setDefault();
    }
}
