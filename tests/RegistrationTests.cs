/*
 * Drives RegRegistrar and RegKinect end to end. A registrar is built with reference meshes written
 * as Ply files and is then fed either scan files or synthetic depth frames. The tests check the
 * poses, progress steps and point counts that come out. Register runs as a coroutine, so the
 * Register helper steps PlayerLoop frames until nothing is running. Expected points follow the
 * mirrored x and the depth divided by 4 that the test comments note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using libpminterop;
using UnityEngine;
using Xunit;
using static Support;

public class RegistrationTests
{
    /// <summary>
    /// Builds a registrar on a fresh slate with one reference per name and mesh pair, in the given
    /// order. Setup must pass first, because AddReference throws after a failed Setup, as the Setup
    /// test shows.
    /// </summary>
    static RegRegistrar Registrar(params (string name, List<Vector3> mesh)[] references)
    {
        CleanSlate();
        GameObject go = new GameObject("Registrar");
        go.AddComponent<DepthSourceManager>();
        RegRegistrar registrar = go.AddComponent<RegRegistrar>();
        registrar.orderedRefKeyList = references.Select(r => r.name).ToList();
        registrar.count = references.Length;
        Assert.True(registrar.Setup());
        foreach (var (name, mesh) in references)
            registrar.AddReference(name, Ply(name + ".ply", mesh), "default.yaml", Vector3.zero, Vector3.zero, 5f);
        return registrar;
    }

    // Runs the coroutine through the frame loop; the progress values seen, each once in order.
    static List<int> Register(RegRegistrar registrar, string scan)
    {
        List<int> progress = new List<int>();
        registrar.StartCoroutine(registrar.Register(scan));
        // Progress is read once after each frame, so a value that lasts less than a frame is not
        // seen.
        while (PlayerLoop.Running > 0)
        {
            PlayerLoop.Frame();
            if (progress.Count == 0 || progress[progress.Count - 1] != registrar.progress) progress.Add(registrar.progress);
        }
        return progress;
    }

    [Fact]
    public void Register_puts_each_reference_on_its_own_object()
    {
        RegRegistrar registrar = Registrar(("Post", Post()), ("Wall", Wall()));
        string scan = Vtk("scan.vtk", Moved(Wall(), new Vector3(0, 60, 3)).Concat(Moved(Post(), Vector3.zero, 90)).ToList());

        // Progress goes through the reference indices 0 and 1 between two -1 values.
        Assert.Equal(new[] { -1, 0, 1, -1 }, Register(registrar, scan));

        // Adjusted: (translation - sensorMin) * sceneScale, y rotation negated.
        Assert.True(registrar.GetLatestPosition("Post", out RegTransform post));
        // Post's scan offset is zero, so its position comes from the adjustment alone; its
        // 90-degree turn comes back as 270 once y is negated.
        Near(new Vector3(50, 50, 200), post.position);
        Assert.InRange(post.rotation.eulerAngles.y, 269.5f, 270.5f);
        Assert.True(post.isVisible);
        Assert.True(registrar.GetLatestPosition("Wall", out RegTransform wall));
        // Wall's scan offset of (0, 60, 3) appears as (0, 3, 0.15) away from Post, one twentieth
        // of each component.
        Near(new Vector3(50, 53, 200.15f), wall.position);
    }

    [Fact]
    public void Register_with_too_few_or_too_many_objects_keeps_the_poses()
    {
        RegRegistrar registrar = Registrar(("Post", Post()), ("Wall", Wall()));
        Assert.Equal(-2, Register(registrar, Vtk("one.vtk", Post())).Last());
        List<Vector3> three = Post().Concat(Moved(Wall(), new Vector3(0, 60, 0))).Concat(Moved(Post(), new Vector3(0, 170, 0))).ToList();
        Assert.Equal(-3, Register(registrar, Vtk("three.vtk", three)).Last());
        registrar.GetLatestPosition("Post", out RegTransform post);
        // Neither failed run sets a pose: Post's latest pose is still the shared
        // RegTransform.identity instance, which is not visible.
        Assert.Same(RegTransform.identity, post);
        Assert.False(post.isVisible);
    }

    [Fact]
    public void Register_leaves_unplaced_a_reference_that_fits_no_object_or_has_no_config()
    {
        // A mesh with fewer points than every cluster scores no turn: it is neither placed nor found.
        RegRegistrar registrar = Registrar(("Post", Post().Take(200).ToList()), ("Wall", Wall()));
        string scan = Vtk("scan.vtk", Moved(Wall(), new Vector3(0, 60, 3)).Concat(Post()).ToList());
        // Progress never shows 0, the Post index; it shows 1 for Wall.
        Assert.Equal(new[] { -1, 1, -1 }, Register(registrar, scan));
        Assert.False(registrar.IsRegistering());
        registrar.GetLatestPosition("Post", out RegTransform post);
        Assert.False(post.isVisible);
        Assert.True(registrar.GetLatestPosition("Wall", out RegTransform wall));
        Near(new Vector3(50, 53, 200.15f), wall.position);

        // A key that AddReference skipped for its empty config.
        registrar = Registrar(("Wall", Wall()));
        // Post is put first in the keys and the count is raised to 2 by hand, so the key list
        // names a reference that AddReference then skips.
        registrar.orderedRefKeyList.Insert(0, "Post");
        registrar.count = 2;
        registrar.AddReference("Post", Ply("Post.ply", Post()), string.Empty, Vector3.zero, Vector3.zero, 5f);
        Assert.Equal(new[] { -1, 1, -1 }, Register(registrar, scan));
        // GetLatestPosition returns false for a key with no added reference.
        Assert.False(registrar.GetLatestPosition("Post", out _));
        Assert.True(registrar.GetLatestPosition("Wall", out wall) && wall.isVisible);
    }

    [Fact]
    public void Setup_refuses_a_count_unlike_the_key_list()
    {
        CleanSlate();
        GameObject go = new GameObject("Registrar");
        go.AddComponent<DepthSourceManager>();
        RegRegistrar registrar = go.AddComponent<RegRegistrar>();
        registrar.orderedRefKeyList = new List<string> { "Post" };
        registrar.count = 2;
        Assert.False(registrar.Setup());
        Assert.Throws<UnityException>(() => registrar.AddReference("Post", Ply("post.ply", Post()), "default.yaml", Vector3.zero, Vector3.zero, 5f));
    }

    [Fact]
    public void SaveSensorToFile_writes_the_frame_points_inside_the_sensor_box()
    {
        RegRegistrar registrar = Registrar();
        // Only z decides here: the lower bound of -100 lets -50 in and keeps -500 out.
        registrar.sensorMin = new Vector3(-1000, -1000, -100);
        DepthFrame(8, 6, (x, y) => x < 4 ? 200 : 2000);    // z = -depth / 4: -50 inside, -500 outside
        registrar.SaveSensorToFile("sensor.vtk");
        float[,] saved = RegConverter.MatrixToArray2d(PM.DataPoints.load("sensor.vtk").features);
        // The 4 near columns of 6 rows give 24 saved points.
        Assert.Equal(24, saved.GetLength(1));
        Assert.All(Enumerable.Range(0, 24), c => Assert.Equal(-50f, saved[2, c]));
    }

    [Fact]
    public void RegKinect_turns_the_depth_frame_into_points_and_clusters()
    {
        RegRegistrar registrar = Registrar();
        // Two blocks far apart in depth on a background beyond the box.
        DepthFrame(20, 10, (x, y) => x < 5 ? 40 : x >= 15 ? 400 : 12000);
        Vector3 min = new Vector3(-1000, -1000, -1000), max = new Vector3(1000, 1000, 1);

        // Every pixel becomes a point, 20 x 10 = 200; pixel (0,0) comes out at x 20, y 10 and z
        // -(40 / 4) = -10.
        float[,] all = RegConverter.MatrixToArray2d(RegKinect.SensorToDataPoints().features);
        Assert.Equal(200, all.GetLength(1));
        Assert.Equal(new[] { 20f, 10f, -10f }, new[] { all[0, 0], all[1, 0], all[2, 0] });   // mirrored pixel, depth / 4

        // The background at -(12000 / 4) = -3000 lies below the box's z bound of -1000, which
        // leaves the two 5 x 10 blocks, 100 points.
        float[,] ipp = RegConverter.MatrixToArray2d(RegKinect.SensorToIpp(400, min, max).features);
        Assert.Equal(100, ipp.GetLength(1));

        RegKinect.BuildIppClusterList(400, min, max, 6, 5);
        Assert.Equal(new[] { 50, 50 }, RegClusterList.list.Select(c => c.vertices.Count).OrderBy(n => n));

        RegKinect.BuildClusterList(6, 5);
        // Without the box the background forms a third cluster between the blocks.
        Assert.Equal(3, RegClusterList.list.Count);

        // Mirrored columns 10 to 19; raw depth negated, so only the far block (-400) is in range.
        PM.DataPoints window = RegKinect.PartialSensorToDataPoints(new Vector3(1, 1, -500), new Vector3(10, 10, 0));
        Assert.Equal(50, PM.getMatrixColumns(window.features));

        // Clearing the frame setting leaves no depth frame, and the conversion then returns null.
        Environment.SetEnvironmentVariable(DepthSourceManager.FrameSetting, null);
        Assert.Null(RegKinect.SensorToDataPoints());
    }

    [Fact]
    public void TryRegister_runs_ICP_of_the_frame_onto_the_reference()
    {
        RegRegistrar registrar = Registrar();
        DepthFrame(6, 5, (x, y) => 40 + 4 * x);
        // The frame's points are (6 - X, 5 - Y, -(10 + X)); the reference lies 0.3 further along x.
        List<Vector3> reference = Enumerable.Range(0, 30).Select(i => new Vector3(6 - i % 6 + 0.3f, 5 - i / 6, -10 - i % 6)).ToList();
        // TryRegister is expected to log the 4x4 result and to write test_reading_out.vtk with the
        // frame's points moved onto the reference.
        string log = Console(() => RegKinect.TryRegister(Vtk("frame_reference.vtk", reference), registrar.GetComponent<DepthSourceManager>()));
        Assert.Contains("(16 values)", log);
        float[,] moved = RegConverter.MatrixToArray2d(PM.DataPoints.load("test_reading_out.vtk").features);
        for (int c = 0; c < 30; c++) Near(reference[c], new Vector3(moved[0, c], moved[1, c], moved[2, c]), 0.01f);
    }

    [Fact]
    public void OldRegister_runs_to_its_end_on_a_scan_with_clusters()
    {
        RegRegistrar registrar = Registrar(("Post", Post()), ("Wall", Wall()));
        registrar.OldRegister(Vtk("old.vtk", Post().Concat(Moved(Wall(), new Vector3(0, 60, 0))).ToList()));
        Assert.Equal(2, RegClusterList.list.Count);
        // The old path builds the two clusters but places no object, so every latest pose stays
        // invisible.
        Assert.All(registrar.GetAllLatestPositions().Values, rt => Assert.False(rt.isVisible));
    }
}
