/*
 * Plays the sequencer scene through scripted input. Start writes two meshes and two scan files,
 * builds the scene for Post and Wall, and lets it run once. Each test then presses buttons with
 * Run and reads the screen text from Scenes.Describe, where a label shows as [Name] text and the
 * highlighted gallery or menu item sits in brackets. The checks also cover the sequence folder
 * under Work/data_tabletop: its guid list, keyframe images and per-element xml. UpdateFromFile
 * reads the scan files given to Start one per use, and poses come out around (50, 50, 200) at one
 * twentieth of the scan offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Support;

public class SequencerTests
{
    // The scan files: Post turned 90 at the origin and Wall 60 up, then both moved a little.
    static readonly string[] Scans = { "scanA.vtk", "scanB.vtk" };

    static Controller Start(params string[] files)
    {
        CleanSlate();
        Ply("post.ply", Post());
        Ply("wall.ply", Wall());
        Vtk(Scans[0], Moved(Post(), Vector3.zero, 90).Concat(Moved(Wall(), new Vector3(0, 60, 3))).ToList());
        // scanB moves Post 2 along z and Wall 2 back along z, which shows in the scene as 200.1
        // and 199.9.
        Vtk(Scans[1], Moved(Post(), new Vector3(0, 0, 2)).Concat(Moved(Wall(), new Vector3(0, 60, -2))).ToList());
        Controller controller = Scenes.BuildSequencer(new[] { ("Post", "post.ply", "default.yaml"), ("Wall", "wall.ply", "default.yaml") }, files);
        // An empty action lets the freshly built scene run before any input.
        Run("");
        return controller;
    }

    /// <summary>
    /// Path of a file inside a sequence's folder in the working directory.
    /// </summary>
    static string InSequence(string file, string sequence = "DEMO_001") => Path.Combine(Work, "data_tabletop", sequence, file);
    static List<string> Guids(string sequence = "DEMO_001") => FileManager.LoadGuidListFromXml(sequence);
    static GameObject Object(string name) => PlayerLoop.Objects.First(go => go.name == name);
    static string Screen => Scenes.Describe();

    [Fact]
    public void Start_makes_DEMO_001_from_the_template_once_and_opens_it()
    {
        Start();
        Assert.True(File.Exists(InSequence("guidList.xml")));
        Assert.Contains("[SequenceName] DEMO_001\n[FrameLabel] FRAME 0", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: NO KEYFRAMES", Screen);
        // One keyframe is captured so the rebuild below can show that the folder was not made
        // again.
        Run("Capture", "Accept");

        // A second build with another element list and no files must keep DEMO_001 and its one
        // keyframe.
        Scenes.BuildSequencer(new[] { ("Post", "post.ply", "default.yaml") }, new string[0]);
        Run("");
        Assert.Single(Guids());
        Assert.Contains("[GalleryLabel] GALLERY: [0 (640x360)]", Screen);
    }

    [Fact]
    public void Capture_adds_a_keyframe_after_the_active_one_and_Reject_adds_none()
    {
        Start();
        Run("Capture");
        Assert.Contains("[Capture] CAPTURE A KEYFRAME HERE?", Screen);
        // Reject closes the prompt without adding a keyframe.
        Run("Reject");
        Assert.DoesNotContain("[Capture]", Screen);
        Assert.Empty(Guids());

        Object("Post").transform.position = new Vector3(1, 2, 3);
        // After two captures frame 1 is active; Previous goes to frame 0, and the third capture
        // lands right after it. It becomes guids[1], and the old second frame moves to index 2.
        Run("Capture", "Accept", "Capture", "Accept", "Previous", "Capture", "Accept");
        List<string> guids = Guids();
        Assert.Equal(3, guids.Count);
        Assert.Equal(guids[1], Sequencer.GetActiveGuid());
        Assert.Contains("[FrameLabel] FRAME 1", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: 0 (640x360) [1 (640x360)] 2 (640x360)", Screen);
        byte[] png = File.ReadAllBytes(InSequence(guids[1] + ".png"));
        // The first four bytes are the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        // The loader is expected to give the full 640-pixel width for these arguments.
        Assert.Equal(640, FileManager.LoadPngFromGuid("DEMO_001", guids[1], 1, 1).width);
        Assert.Contains(guids[1], File.ReadAllText(InSequence("Post.xml")));
        ElementTracker post = new GameObject("Post").AddComponent<ElementTracker>();
        post.LoadPositionalData("DEMO_001");
        // Post was moved before all three captures, so the new frame holds (1, 2, 3).
        Near(new Vector3(1, 2, 3), post.GetTransform(guids[1]).position);
    }

    [Fact]
    public void Next_and_Previous_arrange_each_keyframe_and_its_camera()
    {
        Controller controller = Start(Scans);
        // The first update reads scanA and is captured as frame 0 while Camera0 is active.
        Run("UpdateFromFile", "Capture", "Accept");
        Object("Camera0").SetActive(false);
        Object("Camera1").SetActive(true);
        // With Camera1 active, frame 1 is captured and then updated from scanB, so it holds the
        // moved poses.
        Run("Capture", "Accept", "UpdateFromFile");
        Near(new Vector3(50, 50, 200.1f), Object("Post").transform.position);
        Sequencer sequencer = Object("Sequencer").GetComponent<Sequencer>();

        Run("Previous");
        Assert.Contains("[FrameLabel] FRAME 0", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: [0 (640x360)] 1 (640x360)", Screen);
        Near(new Vector3(50, 50, 200), Object("Post").transform.position);
        Near(new Vector3(50, 53, 200.15f), Object("Wall").transform.position);
        // Going back restores frame 0's stored poses and its camera.
        Assert.Equal(0, sequencer.ActiveCamera());
        Assert.Equal("CAMERA 0", sequencer.cameraLabel.text);
        // Previous at the first frame stays there.
        Run("Previous");
        Assert.Contains("[FrameLabel] FRAME 0", Screen);

        // Next past the last frame stays at frame 1, which brings back scanB's poses and Camera1.
        Run("Next", "Next");
        Assert.Contains("[FrameLabel] FRAME 1", Screen);
        Near(new Vector3(50, 50, 200.1f), Object("Post").transform.position);
        Near(new Vector3(50, 53, 199.9f), Object("Wall").transform.position);
        Assert.Equal(1, sequencer.ActiveCamera());
        Assert.False(Object("Camera0").activeSelf);
    }

    [Fact]
    public void Delete_removes_the_active_keyframe_but_never_the_first()
    {
        Start();
        // Delete on frame 0 opens no prompt, so the first keyframe is kept.
        Run("Capture", "Accept", "Capture", "Accept", "Previous", "Delete");
        Assert.DoesNotContain("[Delete]", Screen);
        List<string> before = Guids();

        Run("Next", "Delete");
        Assert.Contains("[Delete] DELETE THIS KEYFRAME?", Screen);
        // Accepting removes the guid, its image and its entry in Post.xml, and leaves frame 0
        // active.
        Run("Accept");
        Assert.Equal(new[] { before[0] }, Guids());
        Assert.False(File.Exists(InSequence(before[1] + ".png")));
        Assert.DoesNotContain(before[1], File.ReadAllText(InSequence("Post.xml")));
        Assert.Contains("[FrameLabel] Frame 0", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: [0 (640x360)]", Screen);
    }

    [Fact]
    public void Export_copies_the_keyframes_in_order()
    {
        Start();
        Run("Capture", "Accept", "Capture", "Accept");
        // The menu opens on New, and two Next steps move the highlight to Export.
        Run("ToggleMenu", "Next", "Next");
        Assert.Contains("[MenuLabel] MENU: New Open [Export] Controls Quit", Screen);
        Run("Accept");
        Assert.Contains("[Export] EXPORT", Screen);
        Run("Accept");
        List<string> guids = Guids();
        // Export names the files keyframe1 and keyframe2 in guid-list order and copies the bytes
        // unchanged.
        for (int i = 0; i < 2; i++)
            Assert.Equal(File.ReadAllBytes(InSequence(guids[i] + ".png")),
                File.ReadAllBytes(Path.Combine(Work, "Keyframes", "DEMO_001", "keyframe" + (i + 1) + ".png")));
    }

    [Fact]
    public void Controls_show_OK_alone_without_the_gallery_until_accepted()
    {
        Controller controller = Start();
        // Horizontal=-1 steps back like Previous: from New it wraps to Quit, and Previous then
        // moves to Controls, which Accept opens.
        Run("ToggleMenu", "Horizontal=-1", "Previous", "Accept");
        Assert.Contains("[Controls] CONTROLS", Screen);
        Assert.Contains("[OkButtonDisplay] (A) OK", Screen);
        Assert.DoesNotContain("[AcceptButtonDisplay]", Screen);
        Assert.DoesNotContain("[GalleryLabel]", Screen);
        // The controls popup is wider, 1024 against the usual 900, and shows only the OK button.
        Assert.Equal(1024, controller.popup.GetComponent<RectTransform>().sizeDelta.x);

        Run("Accept");
        Assert.DoesNotContain("[Controls]", Screen);
        Assert.Contains("[GalleryLabel]", Screen);
        // Closing it restores the usual width and buttons.
        Assert.Equal(900, controller.popup.GetComponent<RectTransform>().sizeDelta.x);
        Assert.True(controller.popup.transform.FindChild("AcceptButtonDisplay").gameObject.activeSelf);
        Assert.False(controller.popup.transform.FindChild("OkButtonDisplay").gameObject.activeSelf);
    }

    [Fact]
    public void Quit_ends_the_program_on_Accept_and_Reject_closes_it()
    {
        Start();
        // Previous from New, the first item, wraps to Quit.
        Run("ToggleMenu", "Previous", "Accept");
        Assert.Contains("[Quit] QUIT?", Screen);
        Run("Reject");
        Assert.DoesNotContain("[Quit]", Screen);
        Assert.False(PlayerLoop.quitRequested);
        // The second attempt goes through to the end and sets quitRequested.
        Run("Vertical=1", "Accept", "Accept");
        Assert.True(PlayerLoop.quitRequested);
    }

    [Fact]
    public void New_takes_a_typed_name_and_opens_a_sequence_made_from_the_template()
    {
        Start();
        // New is the first menu item, so ToggleMenu then Accept opens the keyboard; the gallery is
        // hidden while it is open.
        Run("Capture", "Accept", "ToggleMenu", "Accept");
        Assert.Contains("[VirtualKeyboardLabel] NEW SEQUENCE: _", Screen);
        Assert.DoesNotContain("[GalleryLabel]", Screen);
        // Typed text is shown in capitals, and Delete removes the last character, so ab1 becomes
        // AB.
        Run("text:ab1", "Delete");
        Assert.Contains("NEW SEQUENCE: AB_", Screen);
        // Reject drops the name and goes back to DEMO_001 with its gallery.
        Run("Reject");
        Assert.DoesNotContain("[VirtualKeyboardLabel]", Screen);
        Assert.Contains("[SequenceName] DEMO_001", Screen);
        Assert.Contains("[GalleryLabel]", Screen);

        // Accepting my-seq makes MY-SEQ, in capitals, from the template and opens it with no
        // keyframes.
        Run("ToggleMenu", "Accept", "text:my-seq", "Accept");
        Assert.True(File.Exists(InSequence("guidList.xml", "MY-SEQ")));
        Assert.Contains("[SequenceName] MY-SEQ", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: NO KEYFRAMES", Screen);
        Assert.DoesNotContain("[VirtualKeyboardLabel]", Screen);
    }

    [Fact]
    public void Open_lists_the_sequences_and_opens_the_highlighted_one()
    {
        Start();
        Object("Post").transform.position = new Vector3(4, 5, 6);
        Run("Capture", "Accept");
        string guid = Sequencer.GetActiveGuid();
        // A second sequence is made so the picker has more than one entry to move between.
        FileManager.DuplicateTemplate("OTHER");

        Run("ToggleMenu", "Next", "Accept");
        // The picker lists the sequence folders, including the template, with the first entry
        // highlighted.
        Assert.Contains("[SequencePickerLabel] OPEN SEQUENCE: [DEMO_001] OTHER TEMPLATE", Screen);
        // Reject closes the picker and leaves DEMO_001 open.
        Run("Next", "Reject");
        Assert.DoesNotContain("[SequencePickerLabel]", Screen);
        Assert.Contains("[SequenceName] DEMO_001", Screen);

        // The menu keeps Open highlighted, so Accept goes straight to the picker, and Next picks
        // OTHER.
        Run("ToggleMenu", "Accept", "Next", "Accept");
        Assert.Contains("[SequenceName] OTHER", Screen);
        Assert.Contains("GALLERY: NO KEYFRAMES", Screen);
        // The picker starts on its first entry, DEMO_001, which reopens with its keyframe and with
        // Post's stored pose.
        Run("ToggleMenu", "Accept", "Accept");
        Assert.Contains("[SequenceName] DEMO_001", Screen);
        Assert.Contains("[GalleryLabel] GALLERY: [0 (640x360)]", Screen);
        Near(new Vector3(4, 5, 6), Object("Post").GetComponent<ElementTracker>().GetTransform(guid).position);
    }

    [Fact]
    public void UpdateFromFile_places_the_elements_and_stores_them_for_the_active_keyframe()
    {
        Start(Scans[0], "one.vtk");
        // one.vtk holds Post alone and is the second file in the list, so it is read only on the
        // second update.
        Vtk("one.vtk", Post());
        Run("Capture", "Accept");
        // Run returns every screen it saw, so the animation can be checked partway: it names Post,
        // then Post and Wall, and is gone by the end.
        List<string> screens = Run("UpdateFromFile");
        Assert.Contains(screens, s => s.Contains("[TextAnimateLabel] FOUND: Post\n"));
        Assert.Contains(screens, s => s.Contains("[TextAnimateLabel] FOUND: Post, Wall"));
        Assert.DoesNotContain("[TextAnimateLabel]", Screen);
        Near(new Vector3(50, 50, 200), Object("Post").transform.position);
        Near(new Vector3(50, 53, 200.15f), Object("Wall").transform.position);
        // Wall's pose was also stored in the sequence for the active keyframe.
        ElementTracker stored = new GameObject("Wall").AddComponent<ElementTracker>();
        stored.LoadPositionalData("DEMO_001");
        Near(new Vector3(50, 53, 200.15f), stored.GetTransform(Sequencer.GetActiveGuid()).position);

        // The second update reads one.vtk; one object for two elements fails, and the poses stay
        // as placed.
        Run("UpdateFromFile");
        Assert.Contains("[ErrorLabel] UPDATE FAILED: FEWER OBJECTS THAN ELEMENTS", Screen);
        Near(new Vector3(50, 50, 200), Object("Post").transform.position);
    }

    [Fact]
    public void UpdateFromFile_with_no_files_says_so_and_goes_on()
    {
        Start();
        // With no scan files the update only logs to the console, and the scene still takes input
        // afterwards.
        Assert.Contains("No filenames found", Console(() => Run("UpdateFromFile")));
        Run("Capture");
        Assert.Contains("[Capture]", Screen);
    }

    [Fact]
    public void UpdateFromSensor_saves_the_frame_in_the_sequence_and_registers_it()
    {
        Start();
        DepthFrame(20, 10, (x, y) => x < 10 ? 40 : 12000);     // one object in the box
        Run("UpdateFromSensor=-1");
        // The frame is saved in the sequence folder before registration, which then fails because
        // it finds one object for two elements.
        Assert.Single(Directory.GetFiles(InSequence(""), "sensor_*.vtk"));
        Assert.Contains("[ErrorLabel] UPDATE FAILED: FEWER OBJECTS THAN ELEMENTS", Screen);
    }

    [Fact]
    public void SaveSensor_writes_the_frame_to_the_working_directory()
    {
        Start();
        // Earlier sensor files are removed so exactly one new file is found.
        foreach (string old in Directory.GetFiles(Work, "sensor_*.vtk")) File.Delete(old);
        DepthFrame(20, 10, (x, y) => 40);
        Run("SaveSensor");
        string saved = Assert.Single(Directory.GetFiles(Work, "sensor_*.vtk"));
        // Every pixel of the uniform 20 x 10 frame is saved, 200 points.
        Assert.Equal(200, libpminterop.PM.getMatrixColumns(libpminterop.PM.DataPoints.load(saved).features));
    }
}
