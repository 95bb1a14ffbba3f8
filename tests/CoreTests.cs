/*
 * Exercises the registration helpers one piece at a time: ICP through point files, the permutation
 * picker and pose scores, matrix logging and conversion, the bucketed nearest-point search,
 * clustering with trimming and matching, and the per-object track files of a sequence. Each test
 * builds its own points with the Support helpers and checks the files, values or console text that
 * come back. CleanSlate and RegClusterList.Clear reset the shared working directory and the static
 * cluster list where a test depends on them.
 */
using System.Collections.Generic;
using System.Linq;
using libpminterop;
using UnityEngine;
using Xunit;
using static Support;

public class CoreTests
{
    /// <summary>
    /// Takes column c of a 3-row feature array as a point; the loaded clouds hold one point per
    /// column, with x, y and z in rows 0 to 2.
    /// </summary>
    static Vector3 Column(float[,] m, int c) => new Vector3(m[0, c], m[1, c], m[2, c]);

    [Fact]
    public void IcpSimple_and_GetIcpTransformation_move_the_reading_onto_the_reference()
    {
        CleanSlate();
        List<Vector3> reference = Post();
        string referenceFile = Vtk("reference.vtk", reference);
        string readingFile = Vtk("reading.vtk", Moved(reference, new Vector3(0.6f, 0.3f, -0.4f)));

        // The test expects IcpSimple to leave two files in the working directory:
        // simple_reading_out.vtk with the reading moved back onto the reference, and
        // simple_reading.vtk with the reading as given, still offset by (0.6, 0.3, -0.4).
        RegHelper.IcpSimple(referenceFile, readingFile);
        float[,] moved = RegConverter.MatrixToArray2d(PM.DataPoints.load("simple_reading_out.vtk").features);
        float[,] unmoved = RegConverter.MatrixToArray2d(PM.DataPoints.load("simple_reading.vtk").features);
        for (int c = 0; c < reference.Count; c++) Near(reference[c], Column(moved, c), 0.01f);
        Near(reference[0] + new Vector3(0.6f, 0.3f, -0.4f), Column(unmoved, 0), 0.01f);

        // The result maps the reading onto the reference, so its translation column is the offset
        // negated: (0.6, 0.3, -0.4) becomes (-0.6, -0.3, 0.4).
        float[,] t = RegConverter.MatrixToArray2d(RegHelper.GetIcpTransformation(PM.DataPoints.load(referenceFile), PM.DataPoints.load(readingFile)));
        Near(new Vector3(-0.6f, -0.3f, 0.4f), new Vector3(t[0, 3], t[1, 3], t[2, 3]), 0.01f);
    }

    [Fact]
    public void GetMinPermutation_picks_by_sum_or_by_even_spread_and_refuses_the_rest()
    {
        float[,] matrix = { { 1, 5 }, { 5, 9 } };     // both pairings sum to 10; only the swap is even
        // Under SUM the tie of 1 + 9 and 5 + 5 goes to the identity pairing; under mse the squares
        // give 1 + 81 = 82 against 25 + 25 = 50, so the swap wins. SUM and sum both work, so case
        // does not matter.
        Assert.Equal(new Dictionary<int, int> { { 0, 0 }, { 1, 1 } }, RegHelper.GetMinPermutation(2, matrix, "SUM"));
        Assert.Equal(new Dictionary<int, int> { { 0, 1 }, { 1, 0 } }, RegHelper.GetMinPermutation(2, matrix, "mse"));
        // Each row's 1 sits in a different column, so the only pairing that sums to 3 is 0 to 1, 1
        // to 2 and 2 to 0.
        float[,] three = { { 9, 1, 9 }, { 9, 9, 1 }, { 1, 9, 9 } };
        Assert.Equal(new Dictionary<int, int> { { 0, 1 }, { 1, 2 }, { 2, 0 } }, RegHelper.GetMinPermutation(3, three, "sum"));
        Assert.Throws<UnityException>(() => RegHelper.GetMinPermutation(2, matrix, "max"));
        Assert.Throws<UnityException>(() => RegHelper.GetMinPermutation(4, new float[4, 4], "sum"));
    }

    [Fact]
    public void Scores_measure_tilt_and_mean_squared_distance()
    {
        RegTransform tilted = new RegTransform { rotation = Quaternion.Euler(30, 45, 0) };
        // The 45-degree turn about y leaves the up axis in place, so only the 30-degree tilt about
        // x is scored.
        Assert.Equal(30f, RegHelper.ScoreByUpright(tilted), 3);

        RegSearchCluster fine = new RegSearchCluster(0f);
        fine.AddPoint(new Vector3(0, 0, 0));
        fine.AddPoint(new Vector3(10, 0, 0));
        RegCluster coarse = new RegCluster { vertices = new List<Vector3> { new Vector3(1, 0, 0), new Vector3(12, 0, 3) } };
        // The shift moves the stored points 2 along x, to (2,0,0) and (12,0,0); the score is the
        // mean of the squared distances from the coarse vertices, (1 + 9) / 2 = 5.
        Matrix4x4 shift = RegConverter.MatrixToUnity4x4(RegConverter.PositionVectorToMatrix(new Vector3(2, 0, 0)));
        Assert.Equal((1f + 9f) / 2, RegHelper.ScoreByHaussdorfAvg(fine, coarse, shift), 3);   // distances 1 and 3
        coarse.vertices.Add(Vector3.zero);
        // With three coarse vertices against two stored points, the score is refused.
        Assert.Throws<UnityException>(() => RegHelper.ScoreByHaussdorfAvg(fine, coarse, shift));
    }

    [Fact]
    public void Debug_logs_print_the_matrix_row_by_row_and_the_elapsed_time()
    {
        string log = Console(() => RegHelper.DebugLogMatrix(RegConverter.PositionVectorToMatrix(new Vector3(5, 6, 7)), "T"));
        // The check maps -0.0 to 0.0 so a signed zero in the log still matches; each row ends with
        // a space.
        Assert.Contains("T (16 values):\n1.0 0.0 0.0 5.0 \n0.0 1.0 0.0 6.0 \n0.0 0.0 1.0 7.0 \n0.0 0.0 0.0 1.0 \n", log.Replace("-0.0", "0.0"));
        // Only the label and the opening bracket are checked, because the elapsed time varies.
        Assert.Contains("ICP (", Console(() => RegHelper.DebugLogTimeSinceFloat(0f, "ICP")));
    }

    [Fact]
    public void RegSearchCluster_finds_the_nearest_stored_point_under_a_transformation()
    {
        Matrix4x4 shift = RegConverter.MatrixToUnity4x4(RegConverter.PositionVectorToMatrix(new Vector3(1, 0, 0)));
        // Both radii run the same checks, so the distances must not depend on the radius.
        foreach (float radius in new[] { 0f, 3f })
        {
            RegSearchCluster cluster = new RegSearchCluster(radius);
            for (int x = 0; x <= 20; x++) cluster.AddPoint(new Vector3(x, 0, 0));
            cluster.AddPoint(new Vector3(7, 0, 0));    // a point held already
            // The duplicate is kept: 21 points from 0 to 20 plus the second (7,0,0) make 22.
            Assert.Equal(22, cluster.Total());
            Assert.Equal(0.2f, cluster.FindClosestDistance(new Vector3(7.2f, 0, 0), Matrix4x4.identity), 4);
            // The transformation applies to the stored points: shifted by 1 they run from 1 to 21,
            // so 7.5 is 0.5 from 7 or 8, and -4 is 5 from 1. Shifting the query instead would give
            // 3 for -4.
            Assert.Equal(0.5f, cluster.FindClosestDistance(new Vector3(7.5f, 0, 0), shift), 4);
            Assert.Equal(5f, cluster.FindClosestDistance(new Vector3(-4f, 0, 0), shift), 4);
        }
        RegSearchCluster buckets = new RegSearchCluster(3f);
        for (int x = 0; x <= 20; x++) buckets.AddPoint(new Vector3(x, 0, 0));
        Assert.Contains("RegSearchCluster: 7 buckets", Console(buckets.DebugLogStats));
    }

    [Fact]
    public void Clusters_join_points_within_the_gap_whatever_their_size()
    {
        RegClusterList.Clear();
        for (int i = 0; i < 300; i++) RegClusterList.Assign(new Vector3(i * 4, 0, 0), 6, 5);   // 4 apart: one line
        for (int i = 0; i < 300; i++) RegClusterList.Assign(new Vector3(i * 4, 6, 0), 6, 5);   // 6 away: another
        Assert.Equal(2, RegClusterList.list.Count);
        RegClusterList.Assign(new Vector3(0, 3, 0), 6, 5);                                     // within 5 of both
        RegCluster merged = Assert.Single(RegClusterList.list);
        // 300 + 300 + 1 points; the x values reach 299 * 4 = 1196.
        Assert.Equal(601, merged.vertices.Count);
        Near(new Vector3(0, 0, 0), merged.min);
        Near(new Vector3(1196, 6, 0), merged.max);
        // x sums to 2 * 4 * (0 + ... + 299) = 358800 = 598 * 600, over 601 points; y sums to 300 *
        // 6 + 3 = 1803.
        Near(new Vector3(598 * 600 / 601f, 1803 / 601f, 0), merged.center_of_mass, 0.01f);
    }

    [Fact]
    public void Trim_and_matching_keep_the_objects_near_the_sensor_and_pair_them_once()
    {
        RegConverter.DataPointsToClusterList(RegConverter.ClusterToDataPoints(new RegCluster
        {
            vertices = Grid(0, 10, 0, 10, -10, 0, 2)                                 // 216 points touching |z| <= 15
                .Concat(Grid(100, 110, 0, 10, -40, -20, 2))                           // 216 points all beyond 15
                .Concat(Grid(200, 210, 0, 2, -10, 0, 2)).ToList()                     // 72 points: too few
        }), 6, 5);
        Assert.Equal(3, RegClusterList.list.Count);
        RegClusterList.Trim(200, 15);
        // The kept cluster's center is the middle of x 0..10, y 0..10 and z -10..0.
        Near(new Vector3(5, 5, -5), Assert.Single(RegClusterList.list).center_of_mass);

        RegClusterList.Clear();
        // Two clusters of two points each, centered at (1,0,0) and (51,0,0).
        foreach (Vector3 p in Grid(0, 2, 0, 0, 0, 0, 2).Concat(Grid(50, 52, 0, 0, 0, 0, 2))) RegClusterList.Assign(p, 6, 5);
        // Nearest-only matching would send both targets to the cluster at 51; pairing each once by
        // error gives 45 to 51 and 40 to 1, a total of 6 + 39 = 45 against 44 + 11 = 55 the other
        // way.
        Assert.Equal(new Dictionary<int, int> { { 0, 1 }, { 1, 0 } },
            RegClusterList.MatchClosestByError(new List<Vector3> { new Vector3(45, 0, 0), new Vector3(40, 0, 0) }));
        Assert.Equal(new Dictionary<string, int> { { "near", 0 } },
            RegClusterList.MatchClosest(new Dictionary<string, Vector3> { { "near", new Vector3(3, 0, 0) } }));
        // 26 is the midpoint of the centers 1 and 51.
        Near(new Vector3(26, 0, 0), RegClusterList.GetCenter());
    }

    [Fact]
    public void MatrixToRegTransform_reads_the_pose_column_major()
    {
        SWIGTYPE_p_Eigen__MatrixT_float_Eigen__Dynamic_Eigen__Dynamic_t m =
            RegConverter.PositionEulerScaleToMatrix(new Vector3(1, 2, 3), new Vector3(0, 90, 0), Vector3.one);
        // A 90-degree turn about y makes the first rotation column (0, 0, -1), so reading back (0,
        // 0, -1, 0) shows the values come out column by column.
        Assert.Equal(new[] { 0f, 0f, -1f, 0f }, RegConverter.MatrixToArray(m, 4).Select(v => (float)System.Math.Round(v, 4)));
        RegTransform rt = RegConverter.MatrixToRegTransform(m, 7f);
        Near(new Vector3(1, 2, 3), rt.position);
        Assert.InRange(rt.rotation.eulerAngles.y, 89.9f, 90.1f);
        Assert.True(rt.isVisible);
        // The third argument scales the values read: the first two of 1, 2, 3, times 2, give 2 and
        // 4.
        Assert.Equal(new[] { 2f, 4f }, RegConverter.MatrixToArray(RegConverter.ArrayToMatrix(new[] { 1f, 2f, 3f }, 1, 3), 2, 2f));
    }

    [Fact]
    public void Track_data_round_trips_through_the_sequence_folder()
    {
        CleanSlate();
        FileManager.DuplicateTemplate("TRACK");
        GameObject sequencer = new GameObject("Sequencer");
        sequencer.AddComponent<RegRegistrar>().orderedRefKeyList = new List<string>();
        sequencer.AddComponent<DepthSourceManager>();
        sequencer.AddComponent<Sequencer>().Initialise("TRACK");
        string first = Sequencer.InsertNewKey("TRACK"), second = Sequencer.InsertNewKey("TRACK");
        ElementTracker cube = new GameObject("Cube").AddComponent<ElementTracker>();
        RegTransform pose = new RegTransform { position = new Vector3(1, 2, 3), rotation = Quaternion.Euler(0, 30, 0), isVisible = true };
        cube.SetTransform(first, pose);
        // A default RegTransform is stored for the second key, so the test also checks that an
        // invisible pose comes back invisible.
        cube.SetTransform(second, new RegTransform());
        cube.StorePositionalData("TRACK");

        // A fresh tracker with the same name reads back what the first one stored in the TRACK
        // folder.
        ElementTracker loaded = new GameObject("Cube").AddComponent<ElementTracker>();
        loaded.LoadPositionalData("TRACK");
        RegTransform back = loaded.GetTransform(first);
        Near(pose.position, back.position);
        Assert.Equal(30f, back.rotation.eulerAngles.y, 3);
        Assert.True(back.isVisible);
        Assert.False(loaded.GetTransform(second).isVisible);
        Assert.Contains("Position: (1.0, 2.0, 3.0)", Console(() => loaded.PrintPositionalDataAtGuid(first)));
    }
}
