/*
 * Drives point-cloud registration experiments from the keyboard inside a Unity scene. A preset
 * chosen by the experiment string fills the reading, reference and config file lists. Keys 9 and 0
 * then step through combinations of those lists and copy the chosen names into reading, reference
 * and config, which the reload, ICP and registration actions read relative to folder. Start must
 * run first, because it binds the four scene RegCloud components that the reload, ICP and view
 * actions use. ICP results are kept in currentMatrix, which the R and S keys copy into savedMatrix
 * for reuse by M; the sensor keys write captured or clustered points to .vtk files, several of
 * them named with the running keyCount.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using libpminterop;

/// <summary>
/// Must sit on a GameObject that also carries a RegRegistrar component for the Q key. The scene
/// needs objects named Reference Cloud, Reading In Cloud, Reading Out Cloud, Sensor Cloud and Main
/// Camera, because Start and Update look them up by exact name.
/// </summary>
public class ExampleClouds : MonoBehaviour
{
    // pub
    public string reading = string.Empty;
    /// <summary>
    /// Like reading above, these hold file names relative to folder. string.Empty means none is
    /// chosen, so ReloadCloud skips the load and the first ICP test method calls setDefault instead
    /// of loadFromYaml. ResetCondition empties all three, and SetCondition fills them from the
    /// lists.
    /// </summary>
    public string reference = string.Empty;
    public string config = string.Empty;
    /// <summary>
    /// Used by the H key as the starting guess, after PositionVectorToMatrix. LoadExperimentPreset
    /// sets it to zero before each preset assigns its own value.
    /// </summary>
    public Vector3 hint = Vector3.zero;

    /// <summary>
    /// Read by LoadExperimentPreset after ToUpper and Trim, so " 3a" selects the 3A preset. NONE or
    /// an empty string clears the lists and loads nothing.
    /// </summary>
    public string experiment;
    /// <summary>
    /// Joined with "/" in front of every file name before loading. "." keeps paths relative to the
    /// working directory.
    /// </summary>
    public string folder = ".";
    /// <summary>
    /// Candidate file names for each role, filled by LoadExperimentPreset and walked by
    /// IncrementCondition. The three index fields below point into these lists.
    /// </summary>
    public List<string> readingList = new List<string>();
    public List<string> referenceList = new List<string>();
    public List<string> configList = new List<string>();

    /// <summary>
    /// Assigned to the static RegCloud.prefab in Start, so one assignment serves every RegCloud
    /// from then on.
    /// </summary>
    public GameObject regCloudPrefab;
    /// <summary>
    /// Point count passed to sensorCloud.Reset before each capture shown with the V key.
    /// </summary>
    public int sensorCloudPointCount = 1000;

    /// <summary>
    /// clusterRadius and clusterMaxGap feed the clustering calls; SaveClustersFromKinect passes a
    /// fixed 100 in place of the radius. clusterMinCount and clusterCutoffZ go only to
    /// RegClusterList.Trim in RegisterAgainstCluster.
    /// </summary>
    public float clusterRadius = 25.0f;
    public float clusterMaxGap = 5.0f;
    public int clusterMinCount = 200;
    public float clusterCutoffZ = 15.0f;

    /// <summary>
    /// These three values are passed unchanged to RegKinect.SensorToIpp and BuildIppClusterList.
    /// ippFactor also forms part of the O-key file name.
    /// </summary>
    public float ippFactor = 400;
    public Vector3 ippMin = new Vector3(-1000, 000, -500);
    public Vector3 ippMax = new Vector3(+1000, 1000, -001);


    // pvt
    private DepthSourceManager depthManager;
    /// <summary>
    /// When all three are -1, no condition has been chosen yet. IncrementCondition treats
    /// configIndex == -1 as the start and sets all three to 0.
    /// </summary>
    private int readingIndex    = -1;
    private int referenceIndex  = -1;
    private int configIndex     = -1;
    /// <summary>
    /// Incremented by the save and test actions and appended to several output file names, so
    /// repeated presses within a run write new files. Nothing in this class resets it.
    /// </summary>
    private int keyCount        = 0;
    /// <summary>
    /// Holds whole seconds since startup at the last ResetTimer; getTimeStamp subtracts it to give
    /// elapsed seconds.
    /// </summary>
    private int timeCount       = 0;
    /// <summary>
    /// Scene components found by name in Start. referenceCloud and readingInCloud supply the ICP
    /// inputs, readingOutCloud shows the transformed reading, and sensorCloud shows the live
    /// capture.
    /// </summary>
    private RegCloud referenceCloud;
    private RegCloud readingInCloud;
    private RegCloud readingOutCloud;
    private RegCloud sensorCloud;
    /// <summary>
    /// Set by both TestIcpWithVisualisation overloads; it stays null until the first of them runs.
    /// </summary>
    private SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t currentMatrix;
    /// <summary>
    /// Serves as the starting guess for the M key. S and R set it from currentMatrix and T sets it
    /// from getSampleMatrix; while it is still null, M runs ICP with no starting guess.
    /// </summary>
    private SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t savedMatrix;
    


    // ----- experiment presets -----
    private void LoadExperimentPreset()
    {
        // Normalising first lets the comparisons below match whatever the case or surrounding
        // spaces.
        experiment = experiment.ToUpper().Trim();
        folder = "."; // default path
        // The lists and hint are cleared before the preset chain, so an unknown key leaves empty
        // lists rather than the previous preset's files.
        readingList.Clear();
        referenceList.Clear();
        configList.Clear();
        hint = Vector3.zero;
        // Also empties the chosen names and sets every index back to -1, so the next 9 or 0 press
        // starts at the first combination of the new lists.
        ResetCondition();

        if (experiment == "NONE" || experiment == string.Empty)
        {
            return; // load nothing
        }

        // Preset 1 keeps folder as "." and gives 2 readings × 4 references × 4 configs, so
        // IncrementCondition cycles through 32 combinations before it wraps.
        if (experiment == "1")
        {
            // ASUS K2_left
            // KINECT 000168733547
            // sensor_left.vtk  -3.355  3.919 2.689 ; Z-rot: 18
            // sensor_right.vtk +3.355 -0.227 1.864 ; Z-rot: -3
            // depth clean (4.359m), use sensor_left config
            // depth dirty (3.134m), use sensor_left config
            readingList.Add("clean.vtk");
            readingList.Add("dirty.vtk");
            referenceList.Add("full_big.ply");
            referenceList.Add("full_same.ply");
            referenceList.Add("half_big.ply");
            referenceList.Add("half_same.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml"); // super good
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-248.6f, -188.1f, 211.1f); 
        }
        else if (experiment == "3A")
        {
            // Presets 3A to 3E share this folder and config set. They differ only in reading,
            // reference and hint.
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-chinchilla.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml");
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-193.0f, -201.0f, 150.5f);
        }
        else if (experiment == "3B")
        {
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-flying.vtk");
            referenceList.Add("flying.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml");
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-251.0f, -200.5f, 165.5f);
        }
        else if (experiment == "3C")
        {
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml");
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-222.0f, -200.75f, 158.0f);

        }
        else if (experiment == "3D")
        {
            // 3C, 3D and 3E load the same files and differ only in hint. 3D uses the same hint as
            // 3A, and 3E uses the same hint as 3B.
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml");
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-193.0f, -201.0f, 150.5f);
        }
        else if (experiment == "3E")
        {
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("none.yaml");
            configList.Add("normal.yaml");
            configList.Add("voxel.yaml");
            configList.Add("normal_voxel.yaml");
            hint = new Vector3(-251.0f, -200.5f, 165.5f);
        }
        else if (experiment == "3F")
        {
            // Same files and hint as 3D, but every config name carries a lots- prefix.
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("lots-none.yaml");
            configList.Add("lots-normal.yaml");
            configList.Add("lots-voxel.yaml");
            configList.Add("lots-normal_voxel.yaml");
            hint = new Vector3(-193.0f, -201.0f, 150.5f);
        }
        else if (experiment == "3G")
        {
            // Eight configs against one reading and one reference, so the 9 key cycles through 8
            // combinations.
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            configList.Add("none.yaml");
            configList.Add("init-knn01_s1-outlier_normal.yaml");
            configList.Add("init-knn20_s1.yaml");
            configList.Add("init-knn20_s1-outlier_normal.yaml");
            configList.Add("init-knn40_s2.yaml");
            configList.Add("init-knn40_s2-outlier_normal.yaml");
            configList.Add("init-knn80_s2.yaml");
            configList.Add("init-knn80_s2-outlier_normal.yaml");
            hint = new Vector3(-193.0f, -201.0f, 150.5f);
        }
        else if (experiment == "3H")
        {
            // One reading with several references suits RegisterAgainstCluster. It needs the
            // trimmed scene to hold exactly as many clusters as referenceList has entries, or
            // CoarseByCluster throws.
            folder = "experiment_03-buddies_close";
            readingList.Add("buddies1-both.vtk");
            referenceList.Add("chinchilla.ply");
            referenceList.Add("flying.ply");
            configList.Add("voxel2.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "7A")
        {
            folder = "experiment_07-clutter";
            readingList.Add("clutter.vtk");
            referenceList.Add("chinchilla.ply");
            referenceList.Add("flying.ply");
            configList.Add("voxel2.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "9A")
        {
            // Four readings, one reference and one config. Every 9 press advances the reading,
            // because configIndex and referenceIndex wrap straight back to 0; the 0 key gives the
            // same order here.
            folder = "experiment_09-scene";
            readingList.Add("sensor_001.vtk");
            readingList.Add("sensor_002.vtk");
            readingList.Add("sensor_003.vtk");
            readingList.Add("sensor_004.vtk");
            referenceList.Add("flying_base.ply");
            configList.Add("model2surface.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "9B")
        {
            folder = "experiment_09-scene";
            readingList.Add("sensor_005.vtk");
            readingList.Add("sensor_006.vtk");
            readingList.Add("sensor_007.vtk");
            readingList.Add("sensor_008.vtk");
            referenceList.Add("chinchilla_base.ply");
            configList.Add("model2surface.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "9C")
        {
            // 9C, 9D and 9E use the same four readings and two references. They differ only in the
            // config file.
            folder = "experiment_09-scene";
            readingList.Add("sensor_009.vtk");
            readingList.Add("sensor_010.vtk");
            readingList.Add("sensor_011.vtk");
            readingList.Add("sensor_012.vtk");
            referenceList.Add("flying_base.ply");
            referenceList.Add("chinchilla_base.ply");
            configList.Add("model2surface.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "9D")
        {
            folder = "experiment_09-scene";
            readingList.Add("sensor_009.vtk");
            readingList.Add("sensor_010.vtk");
            readingList.Add("sensor_011.vtk");
            readingList.Add("sensor_012.vtk");
            referenceList.Add("flying_base.ply");
            referenceList.Add("chinchilla_base.ply");
            configList.Add("model2surface_lots.yaml");
            hint = Vector3.zero;
        }
        else if (experiment == "9E")
        {
            folder = "experiment_09-scene";
            readingList.Add("sensor_009.vtk");
            readingList.Add("sensor_010.vtk");
            readingList.Add("sensor_011.vtk");
            readingList.Add("sensor_012.vtk");
            referenceList.Add("flying_base.ply");
            referenceList.Add("chinchilla_base.ply");
            configList.Add("model2surface_few.yaml");
            hint = Vector3.zero;
        }
        else
        {
            // An unknown key ends here with the lists already cleared.
            return;
        }
    }
    


    // ----- Unity methods -----
    void Start ()
    {
        // GameObject.Find returns null when no object has the exact name, and GetComponent on that
        // null would throw. All four names must therefore exist in the scene.
        referenceCloud = GameObject.Find("Reference Cloud").GetComponent<RegCloud>();
        readingInCloud = GameObject.Find("Reading In Cloud").GetComponent<RegCloud>();
        readingOutCloud = GameObject.Find("Reading Out Cloud").GetComponent<RegCloud>();
        sensorCloud = GameObject.Find("Sensor Cloud").GetComponent<RegCloud>();
        // The field is static, so this single assignment applies to every RegCloud. It is set
        // before any cloud is loaded or instantiated.
        RegCloud.prefab = this.regCloudPrefab;
        // Clears any file names set in the inspector, so the reload below finds empty names and
        // loads nothing. Clouds appear once a condition is chosen and L is pressed.
        ResetCondition();
        ReloadAllCloudsFromFiles();
        // Passes the name of the GameObject this component is attached to.
        RegKinect.Initialise(name, false);
    }
    


    // ----- clouds -----
    private void ReloadAllCloudsFromFiles()
    {
        // The reference loads with density 1000 and both reading clouds with 500. The leading
        // zeros are only formatting: C# has no octal literals, so these are plain decimal values.
        ReloadCloud(referenceCloud, reference, 001000); // 1000
        // Reading In and Reading Out load the same file. In stays the ICP input, while Out is the
        // copy that gets transformed for display.
        ReloadCloud(readingInCloud, reading,   000500);
        ReloadCloud(readingOutCloud, reading,  000500);
    }
    private void ReloadCloud(RegCloud cloud, string filename, int density)
    {
        // An empty name skips the load and leaves the cloud's previous points and active state as
        // they were.
        if (filename != string.Empty)
        {
            cloud.Load(folder + "/" + filename, density);
            cloud.gameObject.SetActive(true);
        }
    }
    


    // ----- utility -----
    private void ResetTimer()
    {
        // The cast truncates. For example, 12.8 s stores 12, and getTimeStamp called at 15.3 s
        // then returns (int)3.3 = 3.
        this.timeCount = (int)Time.realtimeSinceStartup;
    }
    private int getTimeStamp()
    {
        return (int)(Time.realtimeSinceStartup - timeCount);
    }
    private SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t getSampleMatrix()
    {
        // Identity rotation with translation (-253, -198, 925) in the last column; the bottom row
        // 0, 0, 0, 1 keeps it homogeneous. 001 is simply 1.
        float[,] matrix = new float[,]
        {
            { 1, 0, 0, -253 },
            { 0, 1, 0, -198 },
            { 0, 0, 1,  925 },
            { 0, 0, 0,  001 },
        };
        // The two 4s give the row and column counts of the array being converted.
        return RegConverter.Array2dToMatrix(matrix, 4, 4);
    }
    private SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t getSampleCloudMatrix()
    {
        // Thirty-two values read as 8 groups of 4, matching the 8, 4 passed to ArrayToMatrix.
        float[] pivot = new float[] {
            0, 0, 0, 0,
            0, 2, 0, 0,
            2, 2, 0, 0,
            2, 0, 0, 0,
            0, 0, 0, 3,
            0, 2, 0, 3,
            2, 2, 0, 3,
            2, 0, 0, 3,
        };
        return RegConverter.ArrayToMatrix(pivot, 8, 4);
    }
    /// <summary>
    /// Reads the Out cloud's features as a flat float array of four values per point, changes x, y
    /// and z in place, then writes the array back and refreshes the cloud.
    /// </summary>
    private void VisualiseTransformation(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t transformation)
    {
        // Dummy visualisation transformation...
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t matrix = readingOutCloud.points.features;
        float[] array = RegConverter.MatrixToArray(matrix, -1, 1.0f);
        // array.Length/4 drops any trailing partial group, so only complete four-value points are
        // changed.
        for (int i=0; i<(array.Length/4); i++)
        {
            int k = i*4;
            array[k+0] -= 245.0f;
            array[k+1] -= 205.0f;
            // For example, a point (300, 250, -900) becomes (55, 45, (-900 + 915) / 4 = 3.75); the
            // fourth value is left as it was.
            array[k+2] = (array[k+2]+915.0f)/4;
        }
        // The arguments are 4 and the point count, for example 4 and 1000 for a 4000-value array.
        readingOutCloud.points.features = RegConverter.ArrayToMatrix(array, 4, array.Length/4);
        readingOutCloud.ActivateAndRefresh();
    }



    // ----- ICP -----
    private void TestIcpWithVisualisation(SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initial = null)
    {
        // A new ICP object is built on each call, so settings from a previous config never carry
        // over.
        PM.ICP icp = new PM.ICP();
        
        // The config name is joined to folder here; the second overload takes a full path instead.
        if (config != string.Empty)
            icp.loadFromYaml(folder + "/" + config);
        else
            icp.setDefault();
        
        // A null initial uses the two-argument process. Otherwise the matrix is passed as the
        // starting guess, which is how H, R and M differ from I.
        if (initial == null)
            currentMatrix = icp.process(readingInCloud.points, referenceCloud.points);
        else
            currentMatrix = icp.process(readingInCloud.points, referenceCloud.points, initial);

        RegHelper.DebugLogMatrix(currentMatrix, "Transformation");
        // Only the Out cloud is transformed. I, H and R reload it from file first, so their result
        // lands on fresh points; M does not reload, so each M press applies its result on top of
        // the last one.
        icp.transformations.apply(readingOutCloud.points, currentMatrix);
        readingOutCloud.ActivateAndRefresh();
    }
    /// <summary>
    /// Runs the same flow on point sets supplied by the caller, with config used as a full path. It
    /// only stores and logs currentMatrix and changes no cloud.
    /// </summary>
    private void TestIcpWithVisualisation(string config, PM.DataPoints reading, PM.DataPoints reference, SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initial = null)
    {
        PM.ICP icp = new PM.ICP();
        if (config != string.Empty)
            icp.loadFromYaml(config);
        else
            icp.setDefault();

        if (initial == null)
            currentMatrix = icp.process(reading, reference);
        else
            currentMatrix = icp.process(reading, reference, initial);

        RegHelper.DebugLogMatrix(currentMatrix, "Transformation");
    }
    private void TestIcpNoVisualisation()
    {
        // Passes the reference first and the reading second to GetIcpTransformation. The result is
        // logged under "Resultset" plus keyCount and is not stored in currentMatrix.
        keyCount++;
        ResetTimer();
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t result = RegHelper.GetIcpTransformation(
            referenceCloud.points, 
            readingInCloud.points);
        string s = "Resultset " + keyCount;
        RegHelper.DebugLogMatrix(result, s);
    }



    // ----- sensor -----
    private void SaveClustersFromKinect()
    {
        // Fills the static RegClusterList.list, then writes each cluster to cluster_000.vtk,
        // cluster_001.vtk and so on. keyCount is not in the name, so a later press overwrites
        // files with the same index.
        keyCount++;
        ResetTimer();
        RegKinect.BuildClusterList(100.0f, clusterMaxGap);

        // k starts at -1 and is incremented before use, so the first cluster gets 0.
        // ToString("000") pads the number, so 7 prints as 007, while values of 1000 or more print
        // in full.
        int k = -1;
        foreach (RegCluster cluster in RegClusterList.list)
        {
            k++;
            PM.DataPoints pointdata = RegConverter.ClusterToDataPoints(cluster);
            pointdata.save("cluster_" + k.ToString("000") + ".vtk");
        }
    }
    private void SaveIppClustersFromKinect()
    {
        keyCount++;
        ResetTimer();
        // Works like SaveClustersFromKinect, but clusters the output built from the ipp settings,
        // using clusterRadius, and writes ippcluster_NNN.vtk files.
        RegKinect.BuildIppClusterList(
            this.ippFactor, this.ippMin, this.ippMax,
            this.clusterRadius, this.clusterMaxGap);

        int k = -1;
        foreach (RegCluster cluster in RegClusterList.list)
        {
            k++;
            PM.DataPoints pointdata = RegConverter.ClusterToDataPoints(cluster);
            pointdata.save("ippcluster_" + k.ToString("000") + ".vtk");
        }
    }



    // ----- registration of clusters -----
    private void RegisterAgainstRegistrar()
    {
        // GetComponent returns null if no RegRegistrar sits on this GameObject, so one must be
        // attached alongside this component.
        RegRegistrar registrar = GetComponent<RegRegistrar>();
        registrar.Clear();
        registrar.Setup();

        // The coarse and fine stages both use the one selected config.
        registrar.coarseYaml = folder + "/" + config;
        registrar.fineYaml   = folder + "/" + config;

        for (int i = 0; i < referenceList.Count; i++)
        {
            // Each reference is added under its file name, with the full path, the coarse config,
            // two zero vectors and 0.0f.
            registrar.AddReference(
                referenceList[i], 
                folder + "/" + referenceList[i],
                registrar.coarseYaml,
                Vector3.zero, 
                Vector3.zero, 
                0.0f);
        }
        // Register runs as a coroutine, so it can span several frames and this method returns
        // before registration finishes.
        StartCoroutine(registrar.Register(folder + "/" + reading));
    }
    /// <summary>
    /// Loads every reference and the reading scene, then splits the scene into clusters.
    /// CoarseByCluster pairs each reference with one cluster, and each pair is refined with ICP
    /// from the cluster's centre of mass. Finally it builds display clouds and a marker cube for
    /// each matched reference.
    /// </summary>
    private void RegisterAgainstCluster()
    {
        // Load everything
        List<PM.DataPoints> references = new List<PM.DataPoints>(referenceList.Count);
        List<SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t> results = 
            new List<SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t>(referenceList.Count);

        for (int i = 0; i < referenceList.Count; i++)
        {
            // Inserting at index i into a list of size i works as Add, so references[i] matches
            // referenceList[i].
            references.Insert(i, PM.DataPoints.load(folder + "/" + referenceList[i]));
        }
        PM.DataPoints scene = PM.DataPoints.load(folder + "/" + reading);
        // Fills the static RegClusterList.list. The trim, the coarse match and both loops below
        // all read that list.
        RegConverter.DataPointsToClusterList(scene, clusterRadius, clusterMaxGap);
        int originalCount = RegClusterList.list.Count;
        // Trim with clusterMinCount and clusterCutoffZ can shrink the list. CoarseByCluster,
        // called next, throws a UnityException unless the remaining count equals
        // referenceList.Count.
        RegClusterList.Trim(clusterMinCount, clusterCutoffZ);

        // Assign a cluster to each reference based on best corespondence
        Dictionary<int, int> clustersByReference = CoarseByCluster(references);

        // For each reference, find corresponding point clouds
        PM.ICP icp = new PM.ICP();
        // Loaded without an empty check, so config must name a file here, unlike the TestIcp
        // methods.
        icp.loadFromYaml(folder + "/" + config);
        for (int i = 0; i < referenceList.Count; i++)
        {
            // The dictionary maps reference indices to cluster indices in RegClusterList.list.
            if (clustersByReference.ContainsKey(i))
            {
                int c = clustersByReference[i];
                PM.DataPoints clusterdata = RegConverter.ClusterToDataPoints(RegClusterList.list[c]);
                SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t comvector =
                    RegConverter.PositionVectorToMatrix(RegClusterList.list[c].center_of_mass);
                // The reference is the first argument and the cluster data the second. The
                // starting guess is the cluster's centre of mass converted to a matrix.
                SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t result =
                    icp.process(references[i], clusterdata, comvector);
                // Results are stored by reference index, so results[i] below pairs with
                // references[i].
                results.Insert(i, result);

                RegHelper.DebugLogMatrix(result, "Found " + referenceList[i] + " at:");
            }
            else
            {
                // Do nothing.
            }
        }

        // A scene cloud named reading is created under Main Camera and hidden with Show(false).
        RegCloud scenecloud = RegCloud.Instantiate(
            "reading", "Main Camera", Color.red);
        scenecloud.Load(scene);
        scenecloud.Show(false);

        for (int i = 0; i < references.Count; i++)
        {
            // Split('.')[0] keeps the text before the first dot, so flying_base.ply gives
            // flying_base.
            string filename = referenceList[i].Split('.')[0];

            string gameobject = "ref" + i.ToString("00");
            Color themecolour = Color.clear;
            // Colours cycle every four references: 0 is blue, 1 white, 2 black, 3 red, and
            // reference 4 is blue again.
            int index = i % 4;
            if (index == 0)
                themecolour = Color.blue;
            else if (index == 1)
                themecolour = Color.white;
            else if (index == 2)
                themecolour = Color.black;
            else if (index == 3)
                themecolour = Color.red;

            RegCloud regcloud = RegCloud.Instantiate(gameobject + "-reference-"+filename, "Main Camera", themecolour);
            regcloud.Load(references[i]);

            if (clustersByReference.ContainsKey(i))
            {
                int c = clustersByReference[i];
                RegCluster cluster = RegClusterList.list[c];

                // For reference 1, cluster 3, file flying and 1234 vertices, the cluster cloud is
                // named ref01-clu03-cluster-flying (1234 verts). This makes the indices readable
                // from each object's name.
                string prefix = gameobject + "-clu" + c.ToString("00");
                string cloudname = prefix + "-cluster-" + filename + " (" + cluster.vertices.Count + " verts)";
                string tranname = prefix + "-transform-" + filename;
                string resultname = prefix + "-result-" + filename;
                RegCloud clustercloud = RegCloud.Instantiate(cloudname, "Main Camera", themecolour);
                clustercloud.Load(cluster);

                RegCloud transformedCluster = RegCloud.Instantiate(tranname, "Main Camera", Color.black);
                // A new DataPoints is built from the cluster, and the stored ICP result is applied
                // to it to produce the black transformed copy.
                PM.DataPoints clusterdata = RegConverter.ClusterToDataPoints(RegClusterList.list[c]);
                icp.transformations.apply(clusterdata, results[i]);
                transformedCluster.Load(clusterdata);

                GameObject gobj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                gobj.name = resultname;
                gobj.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
                // The result matrix is turned into a RegTransform and adjusted with 0.1f before
                // its position and rotation are read.
                RegTransform rt = RegConverter.MatrixToRegTransform(results[i]);
                rt.Adjust(0.1f, Vector3.zero, Vector3.zero, Vector3.zero, false, false);
                // The cube's x position and y Euler angle are negated. For example, a position of
                // (2, 1, 5) places the cube at (-2, 1, 5).
                Vector3 translate = new Vector3(-rt.position.x, rt.position.y, rt.position.z);
                gobj.transform.position = translate;
                Vector3 rotate = rt.rotation.eulerAngles; rotate = new Vector3(rotate.x, -rotate.y, rotate.z);
                gobj.transform.eulerAngles = rotate; 
            }
            else
            {
                // Do nothing.
            }
        }
    }



    // ----- coarse registration guesses -----
    private Dictionary<int, int> CoarseByCluster(List<PM.DataPoints> refData)
    {
        // Builds a square cost table by running ICP for every reference–cluster pair. Each pair is
        // scored by how far the estimated translation lands from that cluster's centre of mass,
        // and RegHelper.GetMinPermutationByMSE picks the assignment from the table. Three
        // references cost 9 ICP runs.
        int referenceSize = refData.Count;
        int clusterSize = RegClusterList.list.Count;

        // For each reference, select closest cluster
        if (clusterSize != referenceSize)
        {
            throw new UnityException(
                "Cannot perform coarse-by-cluster. Cluster list (" + clusterSize + " items) "
                + "and reference list (" + referenceSize + " items) are different sizes.");
        }
        List<PM.DataPoints> clusterData = new List<PM.DataPoints>();
        List<Vector3> comList = new List<Vector3>();
        List<SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t> comMatrices = 
            new List<SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t>();
            
        // Per-cluster data is built once here and reused for every reference in the nested loop.
        for (int i = 0; i < clusterSize; i++)
        {
            RegCluster cluster = RegClusterList.list[i];
            comList.Add(cluster.center_of_mass);
            comMatrices.Add(RegConverter.PositionVectorToMatrix(cluster.center_of_mass));
            clusterData.Add(RegConverter.ClusterToDataPoints(cluster));
        }
        // Array[E][R]: Transformation to reading E from reference R. E == R
        PM.ICP icp = new PM.ICP();
        icp.loadFromYaml(folder + "/" + config);
        float[,] distanceMatrix = new float[clusterSize, clusterSize];
            
        string s = string.Empty;
        for (int r = 0; r < clusterSize; r++) // rows, references
        {
            for (int e = 0; e < clusterSize; e++) // columns, scene clusters
            {
                // Uses compute rather than process, with the cluster's centre of mass as the
                // starting guess.
                SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m = 
                    icp.compute(refData[r], clusterData[e], comMatrices[e]);
                                 
                RegTransform rt = RegConverter.MatrixToRegTransform(m);

                // This is a hack for Z-AXXIS CONFIGURED ICP.
                // Em, not really a hack! Most of the code writes to a left-handed z-axis co-rodinate system. Just
                // that this 3D closest-point selection doesn't invert the Y axiss.
                rt.position.x *= -1.0f;

                // Node that distance is fundamentally flawed. If translation is relatively small (e.g. close mean-shift)
                // then we introduce a distance between two objects that, after normalisation, may be significant or taken
                // out fully.
                float distance = Vector3.Distance(comList[e], rt.position);
                // Formats each distance with ToString("00.000"), so 3.5 prints as 03.500.
                s += r + "-" + e + " : " + distance.ToString("00.000") + 
                    " (" + comList[e] + " - " + rt.position + ")\n";
                // Rows are references and columns are clusters, so reference 0 against cluster 2
                // fills distanceMatrix[0, 2]. With x flipped, a centre of mass (1, 2, 3) and a raw
                // translation (-1, 2, 3) score 0.
                distanceMatrix[r, e] = distance;
            }
        }

        // Returns the reference-index to cluster-index map chosen from the table.
        return RegHelper.GetMinPermutationByMSE(clusterSize, distanceMatrix);
    }
    /// <summary>
    /// Sorts the vectors by ascending x and passes them to RegHelper.DictFromList. The parameter is
    /// reassigned to a new sorted list, so the caller's list keeps its order.
    /// </summary>
    private Dictionary<int, int> CoarseByClusterByDistance(List<Vector3> distance)
    {
        distance = distance.OrderBy(v => v.x).ToList();

        string s = string.Empty;
        foreach (Vector3 v in distance)
        {
            s += v.x.ToString("0.0000") + " " + v.y + " " + v.z + "\n";
        }
        return RegHelper.DictFromList(distance);
    }
    /// <summary>
    /// Runs ICP for each reference against the whole reading, always starting from the negated
    /// centre of the current clusters. Only the translation column of each result is kept, for
    /// RegClusterList.MatchClosestByError.
    /// </summary>
    private Dictionary<int, int> CoarseByWhole(List<PM.DataPoints> refData, PM.DataPoints readPoints)
    {
        PM.ICP icp = new PM.ICP();
        icp.loadFromYaml(folder + "/" + config);
            
        Vector3 centroid = RegClusterList.GetCenter();
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t translation = 
            RegConverter.PositionVectorToMatrix(centroid * -1.0f);
        RegHelper.DebugLogMatrix(translation, "Coarse estimate (" + centroid.ToString() + "):");

        List<Vector3> distance = new List<Vector3>(referenceList.Count);
        // The loop runs to referenceList.Count, so refData must hold at least that many entries.
        for (int i = 0; i < referenceList.Count; i++)
        {
            PM.DataPoints r = refData[i];
            PM.DataPoints e = readPoints;
            SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t result = 
                icp.process(r, e, translation);
            // Rows 0 to 2 of column 3 hold the translation part of the 4×4 result.
            float[,] array = RegConverter.MatrixToArray2d(result);
            distance.Insert(i, new Vector3(array[0,3], array[1,3], array[2,3]));
        }
        return RegClusterList.MatchClosestByError(distance);
    }



    // ----- simpler sensorless registration -----
    private void SaveWholeFromKinect()
    {
        // Saves the whole capture as kinect_N.vtk, where N is the incremented keyCount. A null
        // result saves nothing but still uses up a count.
        keyCount++;
        ResetTimer();
        PM.DataPoints result = RegKinect.SensorToDataPoints();
        if (result != null)
        {
            result.save("kinect_" + keyCount + ".vtk");
        }
    }
    private PM.DataPoints SaveIppFromKinect()
    {
        keyCount++;
        PM.DataPoints result = RegKinect.SensorToIpp(this.ippFactor, this.ippMin, this.ippMax);
        // ippFactor 400 gives 40000; with keyCount 3 the file is ipp_400003.vtk, because the
        // prefix and the count are joined with no separator.
        string prefix = (ippFactor * 100).ToString("0000");
        if (result != null)
        {
            result.save("ipp_" + prefix + keyCount + ".vtk");
        }
        // Returns the points, including a null result.
        return result;
    }
    private void ViewWholeFromKinect()
    {
        // Reset with sensorCloudPointCount runs before the new capture is assigned and shown.
        this.sensorCloud.Reset(sensorCloudPointCount);
        this.sensorCloud.points = RegKinect.SensorToDataPoints();
        this.sensorCloud.ActivateAndRefresh();
    }
    private void SaveCubeFromKinect()
    {
        float ippStepX = 0.1f;
        float ippStepY = ippStepX * 2;
        Vector3 eye = new Vector3(24.75f, 20.400002f, -88.600006f);
        Vector3 half = new Vector3(2.3f, 3.4f, 7.4f); // AA=11.5000, AB=16.6000, AC=37.3000
        
        // With ippStepX 0.1 and ippStepY 0.2, center is about (247.5, 204, -886) and halfunit is
        // (11.5, 17, 37). The box therefore spans about (236, 187, -923) to (259, 221, -849).
        Vector3 center = new Vector3(
            eye.x / ippStepX, 
            eye.y / ippStepX, 
            eye.z / ippStepX);
        Vector3 halfunit = new Vector3(
            half.x / ippStepY, 
            half.y / ippStepY, 
            half.z / ippStepY);
        Vector3 min = center - halfunit;
        Vector3 max = center + halfunit;

        keyCount++;
        ResetTimer();
        // The result is saved as cube_N.vtk with the incremented keyCount, and only when it is not
        // null.
        PM.DataPoints result = RegKinect.PartialSensorToDataPoints(min, max);
        if (result != null)
        {
            result.save("cube_" + keyCount + ".vtk");
        }
    }



    // ----- keyboard input -----
    private void ResetCondition()
    {
        // Puts the state that IncrementCondition reads as "not started": every index -1 and every
        // name empty. folder goes back to ".", which the wrap in IncrementCondition undoes by
        // saving and restoring it.
        configIndex     = -1;
        readingIndex    = -1;
        referenceIndex  = -1;
        config          = string.Empty;
        reading         = string.Empty;
        reference       = string.Empty;
        folder          = ".";
    }
    /// <summary>
    /// Lists each role with two-digit indices, such as 01: dirty.vtk.
    /// </summary>
    private string AllConditionsToString()
    {
        string s = "CONDITIONS (full list)";
                s += "\n";
        
                s += "\nReadings:";
                for (int r = 0; r < readingList.Count; r++)
                {
                    s += "\n" + r.ToString("00") + ": " + readingList[r];
                }
                s += "\n";
        
                s += "\nReferences:";
                for (int r = 0; r < referenceList.Count; r++)
                {
                    s += "\n" + r.ToString("00") + ": " + referenceList[r];
                }
                s += "\n";
        
                s += "\nConfigurations:";
                for (int r = 0; r < configList.Count; r++)
                {
                    s += "\n" + r.ToString("00") + ": " + configList[r];
                }
        return s;
    }
    private string CurrentConditionToString()
    {
        string s = "Experimental condition";

                s += " " + readingIndex + "-" + referenceIndex + "-" + configIndex;
                // The second triple shows the last valid index of each list, for example 1-3-3 for
                // preset 1.
                s += " / " + (readingList.Count - 1) + "-" + (referenceList.Count - 1) + "-" + (configList.Count - 1);
        
                s += "\n";
                s += reading + " - " + reference + " - " + config;
        return s;
    }
    private void SetCondition()
    {
                // Indexes all three lists directly, so every index must be in range of its list.
                // Update calls this only when the increment did not report a reset.
                config = configList[configIndex];
                reference = referenceList[referenceIndex];
                reading = readingList[readingIndex];
    }
    /// <summary>
    /// Advances like an odometer: config is the fastest digit, then reference, then reading. Preset
    /// 1 runs 0-0-0, 0-0-1 up to 1-3-3 in reading-reference-config order. The press after 1-3-3
    /// wraps all three to 0, which ResetCondition turns back into -1, and the method returns true.
    /// </summary>
    private bool IncrementCondition()
    {
        bool reset = false;

        // With no configs there is nothing to select; returning true stops Update from calling
        // SetCondition.
        if (configList.Count == 0)
            return true;

        // The first press after a reset lands on the first combination instead of advancing past
        // it.
        if (configIndex == -1)
        {
            configIndex = 0;
            referenceIndex = 0;
            readingIndex = 0;
        }
        else
        {
            configIndex = (configIndex + 1) % configList.Count;
            if (configIndex == 0)
            {
                referenceIndex = (referenceIndex + 1) % referenceList.Count;
                if (referenceIndex == 0)
                {
                    readingIndex = (readingIndex + 1) % readingList.Count;
                    if (configIndex == 0 && referenceIndex == 0 && readingIndex == 0)
                    {
                        // folder is saved around ResetCondition so that the preset's folder
                        // survives the wrap.
                        string folderold = folder;
                        ResetCondition();
                        folder = folderold;
                        reset = true;
                    }
                }
            }
        }
        return reset;
    }
    /// <summary>
    /// The same odometer, except the reference never advances: referenceIndex stays 0, so config
    /// and then reading cycle against the first reference. With 4 configs and 2 readings it covers
    /// 8 combinations, and the ninth press wraps.
    /// </summary>
    private bool IncrementConditionNoReference()
    {
        bool reset = false;

        if (configList.Count == 0)
            return true;

        if (configIndex == -1)
        {
            configIndex = 0;
            referenceIndex = 0;
            readingIndex = 0;
        }
        else
        {
            configIndex = (configIndex + 1) % configList.Count;
            if (configIndex == 0)
            {
                readingIndex = (readingIndex + 1) % readingList.Count;
                if (configIndex == 0 && referenceIndex == 0 && readingIndex == 0)
                {
                    string folderold = folder;
                    ResetCondition();
                    folder = folderold;
                    reset = true;
                }
            }
        }
        return reset;
    }
    /// <summary>
    /// Key checks form an else-if chain, so at most one action runs per frame. If two listed keys
    /// go down in the same frame, the earlier branch wins.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.L))
        {
            ReloadAllCloudsFromFiles();
        }
        else if (Input.GetKeyDown(KeyCode.K))
        {
            SaveWholeFromKinect();
        }
        else if (Input.GetKeyDown(KeyCode.O))
        {
            SaveIppFromKinect();
        }
        else if (Input.GetKeyDown(KeyCode.U))
        {
            SaveIppClustersFromKinect();
        }
        else if (Input.GetKeyDown(KeyCode.V))
        {
            ViewWholeFromKinect();
        }
        // iterative closest point, no initial guess
        else if (Input.GetKeyDown(KeyCode.I))
        {  
            // The Out cloud is reloaded from the reading file first, so the ICP result is applied
            // to untransformed points.
            ReloadCloud(readingOutCloud, reading, 500);
            TestIcpWithVisualisation();
        }
        // iterative closest point, with initial hint
        else if (Input.GetKeyDown(KeyCode.H))
        {  
            ReloadCloud(readingOutCloud, reading, 500);
            // hint is converted to a matrix and passed as the starting guess.
            SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t initial =
                RegConverter.PositionVectorToMatrix(hint);
            TestIcpWithVisualisation(initial);
        }
        // iterative closest point, starting from the current transformation
        else if (Input.GetKeyDown(KeyCode.R))
        {  
            ReloadCloud(readingOutCloud, reading, 500);
            // Starting from the last result lets repeated R presses refine it. Before any ICP run,
            // currentMatrix is null, so R then behaves like I.
            this.savedMatrix = this.currentMatrix;
            TestIcpWithVisualisation(this.savedMatrix);
        }
        // chained colour cloud registration scenario
        else if (Input.GetKeyDown(KeyCode.Q))
        {
            this.RegisterAgainstRegistrar();
        }

        // save current transformation matrix
        else if (Input.GetKeyDown(KeyCode.S))
        {  
            this.savedMatrix = this.currentMatrix;
            RegHelper.DebugLogMatrix(this.savedMatrix, "Saved current transformation");
        }
        // load hint transformation matrix (L reloads the clouds)
        else if (Input.GetKeyDown(KeyCode.T))
        {  
            // Replaces savedMatrix with the fixed sample, so the next M press starts ICP from it.
            this.savedMatrix = getSampleMatrix();
            RegHelper.DebugLogMatrix(this.savedMatrix, "Load hint transformation");
        }
        // apply loaded hint transformation matrix
        else if (Input.GetKeyDown(KeyCode.M))
        {  
            // Unlike I, H and R, this does not reload the Out cloud, so the new result is applied
            // on top of any earlier one.
            TestIcpWithVisualisation(this.savedMatrix);
        }
        // test transformation of out cloud
        else if (Input.GetKeyDown(KeyCode.P))
        {
            // The Out cloud is not reloaded first, so repeated presses compound the shift; L
            // restores the cloud from file.
            VisualiseTransformation(getSampleMatrix());
        }

        // next cloud
        else if (Input.GetKeyDown(KeyCode.Alpha9))
        {  
            // On a reset, SetCondition is skipped and the names stay empty until the next press
            // starts again.
            bool reset = IncrementCondition();
            if (!reset) SetCondition();
        }
        // next cloud, no reference
        else if (Input.GetKeyDown(KeyCode.Alpha0))
        {  
            bool reset = IncrementConditionNoReference();
            if (!reset) SetCondition();
        }
        // load experiment preset
        else if (Input.GetKeyDown(KeyCode.X))
        {  
            // Replaces the lists and clears the selection. Press 9 or 0 next to choose a
            // combination, then L to load it.
            LoadExperimentPreset();
        }
        // toggle view modes
        else if (Input.GetKeyDown(KeyCode.C))
        {  
            GameObject go = GameObject.Find("Main Camera");
            // Cycles through three camera poses keyed on the current x position: 10 goes to 18.3,
            // 18.3 goes to 6, and any other x, including 6 and the starting pose, goes to 10.
            if (go.transform.position.x == 10.0f)
            {
                go.transform.position = new Vector3(18.3f, 31.3f, 44.2f);
                // Resetting to identity first makes each Rotate call set an absolute orientation
                // instead of adding to the previous pose.
                go.transform.rotation = Quaternion.identity;
                go.transform.Rotate(new Vector3(9.0f, 180.0f, 0.0f));
            }
            else if (go.transform.position.x == 18.3f)
            {
                go.transform.position = new Vector3(6.0f, 3.0f, 20.0f);
                go.transform.rotation = Quaternion.identity;
                go.transform.Rotate(new Vector3(0.0f, 180.0f, 0.0f));
            }
            else
            {
                go.transform.position = new Vector3(10.0f, 1.0f, 5.0f);
                go.transform.rotation = Quaternion.identity;
                go.transform.Rotate(new Vector3(0.0f, 270.0f, 0.0f));
            }
        }
	}
}
