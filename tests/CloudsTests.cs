/*
 * Drives the scene that Scenes.BuildClouds makes, one key press per frame, and checks what each
 * control does: preset loading and stepping, cloud loading, ICP, registration, sensor saving and
 * camera poses. Start writes the preset folders and their cloud and config files under Work,
 * builds the scene and runs one frame. Each test goes through it first, so every test begins from
 * the same files. Assertions read cloud centres, point counts, files written and console output.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Support;

public class CloudsTests
{
    /// <summary>
    /// buddies1-flying.vtk holds flying.ply moved by minus this offset. In the last part of the ICP
    /// test, H with preset 3B must therefore bring the Out cloud back onto the reference.
    /// </summary>
    static readonly Vector3 Hint3B = new Vector3(-251.0f, -200.5f, 165.5f);

    // Presets 3A, 3B and 7A with their files, relative to the working directory as the presets name them.
    static ExampleClouds Start(string experiment)
    {
        CleanSlate();
        // This removes .vtk files left by earlier tests. Without it, the sensor test's check that
        // nothing was written and the Q test's cluster file checks could pass on old files.
        foreach (string old in Directory.GetFiles(Work, "*.vtk")) File.Delete(old);
        string close = Directory.CreateDirectory(Path.Combine(Work, "experiment_03-buddies_close")).FullName;
        Ply(Path.Combine(close, "chinchilla.ply"), Post());
        Vtk(Path.Combine(close, "buddies1-chinchilla.vtk"), Moved(Post(), new Vector3(0.6f, 0.3f, -0.4f)));
        Ply(Path.Combine(close, "flying.ply"), Wall());
        Vtk(Path.Combine(close, "buddies1-flying.vtk"), Moved(Wall(), -Hint3B));
        File.Copy("default.yaml", Path.Combine(close, "none.yaml"), true);
        string clutter = Directory.CreateDirectory(Path.Combine(Work, "experiment_07-clutter")).FullName;
        Ply(Path.Combine(clutter, "chinchilla.ply"), Post());
        Ply(Path.Combine(clutter, "flying.ply"), Wall());
        // The clutter reading holds both shapes at once: the post turned 90 and the wall shifted
        // by (0, 60, 3). Q can then match it against each reference of preset 7A.
        Vtk(Path.Combine(clutter, "clutter.vtk"), Moved(Post(), Vector3.zero, 90).Concat(Moved(Wall(), new Vector3(0, 60, 3))).ToList());
        File.Copy("default.yaml", Path.Combine(clutter, "voxel2.yaml"), true);
        ExampleClouds clouds = Scenes.BuildClouds(experiment, new[] { "chinchilla.ply", "flying.ply" });
        Run("");
        return clouds;
    }

    static RegCloud Cloud(string name) => GameObject.Find(name).GetComponent<RegCloud>();

    static Vector3 Centre(RegCloud cloud) => cloud.drawnPoints.Aggregate(Vector3.zero, (sum, p) => sum + p) / cloud.drawnPoints.Length;

    [Fact]
    public void X_loads_the_named_preset_and_9_and_0_step_through_its_conditions()
    {
        // A leading space and lower case still select preset 7A, as the folder assertion shows.
        ExampleClouds clouds = Start(" 7a");
        Run("X");
        Assert.Equal("experiment_07-clutter", clouds.folder);
        Run("9");
        Assert.Equal(new[] { "clutter.vtk", "chinchilla.ply", "voxel2.yaml" }, new[] { clouds.reading, clouds.reference, clouds.config });
        Run("9");
        Assert.Equal("flying.ply", clouds.reference);
        Run("9");
        // A third 9 clears the reading and reference but keeps the folder.
        Assert.Equal(new[] { "", "", "experiment_07-clutter" }, new[] { clouds.reading, clouds.reference, clouds.folder });
        // "0" sets the first reference again. "Alpha0" then clears it, and the folder stays.
        Run("0");
        Assert.Equal("chinchilla.ply", clouds.reference);
        Run("Alpha0");
        Assert.Equal(new[] { "", "experiment_07-clutter" }, new[] { clouds.reference, clouds.folder });

        // For an experiment name that is not a preset, X and 9 leave no reading, an empty reading
        // list and the folder ".".
        clouds.experiment = "nope";
        Run("X", "9");
        Assert.Equal(new[] { "", "." }, new[] { clouds.reading, clouds.folder });
        Assert.Empty(clouds.readingList);
    }

    [Fact]
    public void L_loads_the_clouds_keeping_at_most_1000_and_500_points_to_draw()
    {
        Start("7A");
        Run("X", "9", "L");
        Assert.Equal(486, Cloud("Reference Cloud").drawnPoints.Length);
        // The reading keeps all 972 points for ICP, while only 400 to 500 are drawn. The
        // reference's 486 points are under the cap, so all of them are drawn.
        Assert.Equal(972, libpminterop.PM.getMatrixColumns(Cloud("Reading In Cloud").points.features));
        Assert.InRange(Cloud("Reading In Cloud").drawnPoints.Length, 400, 500);
        Assert.InRange(Cloud("Reading Out Cloud").drawnPoints.Length, 400, 500);
        Assert.Contains("[Reference Cloud] 486 points, 486 drawn", Scenes.Describe());
    }

    [Fact]
    public void ICP_keys_move_the_out_cloud_onto_the_reference_from_each_start()
    {
        ExampleClouds clouds = Start("3A");
        Run("X", "9", "L");
        Vector3 target = Centre(Cloud("Reference Cloud"));
        string log = Console(() => Run("I"));
        Assert.Contains("Transformation (16 values)", log);
        Near(target, Centre(Cloud("Reading Out Cloud")), 0.02f);
        Near(target + new Vector3(0.6f, 0.3f, -0.4f), Centre(Cloud("Reading In Cloud")), 0.02f);

        Run("R");
        Near(target, Centre(Cloud("Reading Out Cloud")), 0.02f);
        // Replace maps negative zeros to 0.0, so the expected text does not depend on the sign of
        // zero.
        Assert.Contains("Saved current transformation (16 values):\n1.0", Console(() => Run("S")).Replace("-0.0", "0.0"));
        Assert.Contains("Load hint transformation (16 values):\n1.0 0.0 0.0 -253.0", Console(() => Run("T")).Replace("-0.0", "0.0"));
        Run("S");
        Run("M");    // M does not reload the Out cloud first, so the result moves it once more
        // The saved transformation removes the In cloud's offset (0.6, 0.3, -0.4). Applied to an
        // Out cloud already at target, it leaves the cloud at target minus that offset.
        Vector3 twice = target - new Vector3(0.6f, 0.3f, -0.4f);
        Near(twice, Centre(Cloud("Reading Out Cloud")), 0.02f);
        Run("P");
        // After P the centre has x − 245, y − 205 and z at (z + 915) / 4. For example, z = 5
        // becomes 230.
        Near(new Vector3(twice.x - 245, twice.y - 205, (twice.z + 915) / 4), Centre(Cloud("Reading Out Cloud")), 0.02f);

        clouds.experiment = "3B";
        Run("X", "9", "L", "H");
        Near(Centre(Cloud("Reference Cloud")), Centre(Cloud("Reading Out Cloud")), 0.02f);
    }

    [Fact]
    public void Q_registers_the_reading_against_the_presets_references()
    {
        ExampleClouds clouds = Start("7A");
        string log = Console(() => Run("X", "9", "Q"));
        Assert.Contains("0: chinchilla.ply", log);
        Assert.Contains("1: flying.ply", log);
        // One cluster file is written per reference.
        Assert.True(File.Exists("cluster0.vtk") && File.Exists("cluster1.vtk"));
        RegRegistrar registrar = clouds.GetComponent<RegRegistrar>();
        Assert.False(registrar.IsRegistering());
        Assert.True(registrar.GetLatestPosition("flying.ply", out RegTransform flying));
        Near(new Vector3(50, 53, 200.15f), flying.position);
    }

    [Fact]
    public void Sensor_keys_save_and_show_the_depth_frame_and_write_nothing_without_one()
    {
        Start("");
        // With no depth frame set, K and O must write no .vtk file.
        Run("K", "O");
        Assert.Empty(Directory.GetFiles(Work, "*.vtk"));

        DepthFrame(20, 10, (x, y) => x < 10 ? 40 : 400);
        Run("K", "O", "U", "V");
        // 20 × 10 pixels give 200 points.
        Assert.Equal(200, libpminterop.PM.getMatrixColumns(libpminterop.PM.DataPoints.load("kinect_3.vtk").features));
        Assert.Equal(120, libpminterop.PM.getMatrixColumns(libpminterop.PM.DataPoints.load("ipp_400004.vtk").features));   // rows with y >= 0
        Assert.True(File.Exists("ippcluster_000.vtk") && File.Exists("ippcluster_001.vtk"));
        Assert.Contains("[Sensor Cloud] 200 points", Scenes.Describe());
    }

    [Fact]
    public void C_moves_the_main_camera_through_its_three_poses()
    {
        Start("");
        Transform camera = GameObject.Find("Main Camera").transform;
        Run("C");
        Near(new Vector3(10, 1, 5), camera.position);
        Assert.Equal(270f, camera.eulerAngles.y, 3);
        Run("C");
        Near(new Vector3(18.3f, 31.3f, 44.2f), camera.position);
        Near(new Vector3(9, 180, 0), camera.eulerAngles);
        // The third press shows the third pose and the fourth wraps back to the first.
        Run("C", "C");
        Near(new Vector3(10, 1, 5), camera.position);
    }
}
