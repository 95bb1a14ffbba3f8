// The host's part of the two scenes: builds the GameObjects under the names the scripts look up,
// sets the inspector values a user would set, turns a typed line into one frame's input, runs the
// frames, and tells what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps no scene of its own: each Build method calls PlayerLoop.Reset before creating any
/// GameObject, and Step and Describe work through PlayerLoop, so they act on whichever scene was
/// built last.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// The words Step takes as button presses; a word must match one of these exactly, case
    /// included.
    /// </summary>
    public static readonly string[] Buttons =
        { "Accept", "Reject", "Next", "Previous", "Delete", "Capture", "ToggleMenu", "UpdateFromFile", "SaveSensor" };
    /// <summary>
    /// Names accepted before the '=' of an Axis=value word, so UpdateFromSensor is set as an axis
    /// value, not pressed as a button.
    /// </summary>
    public static readonly string[] Axes = { "Horizontal", "Vertical", "UpdateFromSensor" };
    /// <summary>
    /// Upper bound on the frames one Step runs, so a coroutine that never ends cannot keep the host
    /// from reading the next line.
    /// </summary>
    const int MaxFramesPerStep = 200000;

    /// <summary>Controller's scene. Each element is (name, mesh file, config file).</summary>
    public static Controller BuildSequencer(IEnumerable<(string name, string mesh, string config)> elements, IEnumerable<string> files)
    {
        PlayerLoop.Reset();
        // These four labels start active and empty; Describe skips empty texts, so they show only
        // once a script writes into them.
        Canvas canvas = new GameObject("Canvas").AddComponent<Canvas>();
        Text sequenceName = Label("SequenceName", canvas.gameObject);
        Text frameLabel = Label("FrameLabel", canvas.gameObject);
        Text cameraLabel = Label("CameraLabel", canvas.gameObject);
        Text errorLabel = Label("ErrorLabel", canvas.gameObject);

        // Every popup child except the two button hints is built inactive, and then the popup
        // itself is deactivated, so a text shows in Describe only when both the popup and that
        // child are active.
        GameObject popup = Child("Popup", canvas.gameObject);
        popup.AddComponent<RectTransform>().sizeDelta = new Vector2(900, 500);
        Label("Capture", popup, "CAPTURE A KEYFRAME HERE?", false);
        Label("Delete", popup, "DELETE THIS KEYFRAME?", false);
        Label("Export", popup, "EXPORT THE KEYFRAMES AS PNG FILES?", false);
        Label("Controls", popup, "CONTROLS: A ACCEPT | B REJECT | X CAPTURE | Y DELETE | LB/RB PREVIOUS/NEXT | START MENU", false);
        Label("Quit", popup, "QUIT?", false);
        Label("AcceptButtonDisplay", popup, "(A) ACCEPT");
        Label("RejectButtonDisplay", popup, "(B) REJECT");
        Label("OkButtonDisplay", popup, "(A) OK", false);
        popup.SetActive(false);

        // Each panel is created closed with its own label child, and the label is passed to the
        // script, which writes to its label field.
        Menu menu = Panel<Menu>("Menu", canvas.gameObject, out Text menuLabel);
        menu.label = menuLabel;
        VirtualKeyboard keyboard = Panel<VirtualKeyboard>("VirtualKeyboard", canvas.gameObject, out Text keyboardLabel);
        keyboard.label = keyboardLabel;
        SequencePicker picker = Panel<SequencePicker>("SequencePicker", canvas.gameObject, out Text pickerLabel);
        picker.label = pickerLabel;
        TextAnimate textAnimator = Panel<TextAnimate>("TextAnimate", canvas.gameObject, out Text animatorLabel);
        textAnimator.label = animatorLabel;
        Gallery gallery = Panel<Gallery>("Gallery", canvas.gameObject, out Text galleryLabel);
        gallery.label = galleryLabel;
        // Gallery is the only panel switched back on here; its label stays empty until Gallery
        // refreshes it, and from then on Gallery's isOpen decides whether the label is active.
        gallery.gameObject.SetActive(true);

        GameObject sequencerObject = new GameObject("Sequencer");
        Sequencer sequencer = sequencerObject.AddComponent<Sequencer>();
        sequencer.frameLabel = frameLabel;
        sequencer.cameraLabel = cameraLabel;
        sequencer.errorLabel = errorLabel;
        RegRegistrar registrar = sequencerObject.AddComponent<RegRegistrar>();
        // The sequencer scene gives the registrar an empty key list and leaves count as it is.
        registrar.orderedRefKeyList = new List<string>();
        sequencerObject.AddComponent<DepthSourceManager>();
        textAnimator.registrar = registrar;
        Child("Camera0", sequencerObject).AddComponent<CameraTracker>();
        // The second camera tracker is built inactive, so only Camera0 is active in the hierarchy
        // at the start.
        Child("Camera1", sequencerObject).AddComponent<CameraTracker>().gameObject.SetActive(false);
        foreach (var (name, mesh, config) in elements)
        {
            // Names are not checked, so two elements with one name give two children with that
            // name.
            ElementTracker element = Child(name, sequencerObject).AddComponent<ElementTracker>();
            element.regFilename = mesh;
            element.regConfig = config;
        }

        GameObject controllerObject = new GameObject("Controller");
        controllerObject.AddComponent<AudioSource>();
        Controller controller = controllerObject.AddComponent<Controller>();
        controller.sequenceName = sequenceName;
        controller.canvas = canvas;
        controller.menu = menu;
        controller.virtualKeyboard = keyboard;
        controller.picker = picker;
        controller.popup = popup;
        controller.textAnimator = textAnimator;
        controller.capture = new AudioClip { name = "capture" };
        controller.delete = new AudioClip { name = "delete" };
        controller.export = new AudioClip { name = "export" };
        controller.reject = new AudioClip { name = "reject" };
        controller.foundModel = new AudioClip { name = "foundModel" };
        // The scan file names are copied into a new list, so later changes to the caller's
        // collection do not reach the controller.
        controller.fileList = new List<string>(files);
        return controller;
    }

    /// <summary>ExampleClouds' scene; references are the registrar's keys for Q, in order.</summary>
    public static ExampleClouds BuildClouds(string experiment, IEnumerable<string> references)
    {
        PlayerLoop.Reset();
        // Describe finds this object by the exact name Main Camera; it starts one unit up and ten
        // units back along z.
        new GameObject("Main Camera").transform.position = new Vector3(0, 1, -10);
        foreach (string name in new[] { "Reference Cloud", "Reading In Cloud", "Reading Out Cloud", "Sensor Cloud" })
        {
            // The four clouds start with no points, so Describe prints 'no points' for each until
            // one is loaded.
            new GameObject(name).AddComponent<RegCloud>();
        }
        GameObject bench = new GameObject("Bench");
        ExampleClouds clouds = bench.AddComponent<ExampleClouds>();
        clouds.experiment = experiment;
        clouds.regCloudPrefab = new GameObject("RegCloud Prefab");
        // The prefab object is inactive, so Describe, which walks only active objects, never lists
        // it.
        clouds.regCloudPrefab.SetActive(false);
        RegRegistrar registrar = bench.AddComponent<RegRegistrar>();
        registrar.orderedRefKeyList = new List<string>(references);
        // count follows the key list, so with no --refs both are empty and zero.
        registrar.count = registrar.orderedRefKeyList.Count;
        bench.AddComponent<DepthSourceManager>();
        return clouds;
    }

    static GameObject Child(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        // Parenting by transform makes the child's activeInHierarchy follow the parent's, so
        // closing a panel also hides its label.
        go.transform.parent = parent.transform;
        return go;
    }

    /// <summary>
    /// The defaults give an active, empty label, which Describe leaves out until text is set.
    /// </summary>
    static Text Label(string name, GameObject parent, string text = "", bool active = true)
    {
        Text label = Child(name, parent).AddComponent<Text>();
        label.text = text;
        label.gameObject.SetActive(active);
        return label;
    }

    // A closed panel with its text.
    static T Panel<T>(string name, GameObject parent, out Text label) where T : MonoBehaviour, new()
    {
        GameObject go = Child(name, parent);
        T panel = go.AddComponent<T>();
        // The label is made while the panel object is still active, and the panel is deactivated
        // last, so the label keeps activeSelf true and shows as soon as the panel is switched on.
        label = Label(name + "Label", go);
        go.SetActive(false);
        return panel;
    }

    /// <summary>
    /// Sets one frame's input from a typed line and runs frames until no coroutine is left (and at
    /// least three). Returns each screen that differed from the one before it.
    /// Words: a button name, Axis=value, a key (a letter, a digit or a KeyCode name), text:typed.
    /// </summary>
    public static List<string> Step(string line)
    {
        List<string> buttons = new List<string>();
        Dictionary<string, float> axes = new Dictionary<string, float>();
        List<KeyCode> keys = new List<KeyCode>();
        string text = string.Empty;
        // A null separator array splits on any whitespace, and empty entries are dropped, so an
        // empty line gives no input words at all.
        foreach (string word in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The order of checks decides ambiguous words: 'text:' comes first, so text:Accept
            // types text instead of pressing Accept, and button names come before the KeyCode
            // parse, so a button word is never taken as a key.
            string[] axis = word.Split('=');
            if (word.StartsWith("text:")) text += word.Substring(5);
            else if (Buttons.Contains(word)) buttons.Add(word);
            else if (axis.Length == 2 && Axes.Contains(axis[0])) axes[axis[0]] = float.Parse(axis[1], CultureInfo.InvariantCulture);
            else if (word.Length == 1 && char.IsDigit(word[0])) keys.Add(KeyCode.Alpha0 + (word[0] - '0'));
            else if (Enum.TryParse(word, true, out KeyCode key) && !char.IsDigit(word[0])) keys.Add(key);
            else Debug.Log("Not an input: " + word);
        }
        // All words of the line are set together, so one line can press several buttons, move axes
        // and type text in the same step.
        Input.Set(buttons, axes, keys, text);
        List<string> screens = new List<string>();
        for (int frame = 0; frame < MaxFramesPerStep && !PlayerLoop.quitRequested; frame++)
        {
            PlayerLoop.Frame();
            string screen = Describe();
            // A screen is kept only if it differs from the last one kept, so many unchanged frames
            // still return a single screen.
            if (screens.Count == 0 || screens[screens.Count - 1] != screen) screens.Add(screen);
            // frame >= 2 makes at least three frames run, so results of work spread over a couple
            // of Updates are seen; after that the step ends on the first frame with nothing
            // running.
            if (frame >= 2 && PlayerLoop.Running == 0) break;
        }
        return screens;
    }

    /// <summary>What the screen shows: the visible texts, the tracked elements and the clouds.</summary>
    public static string Describe()
    {
        List<string> lines = new List<string>();
        // Only objects active in the hierarchy are described, in PlayerLoop.Objects order, and one
        // object can add several lines.
        foreach (GameObject go in PlayerLoop.Objects.Where(g => g.activeInHierarchy))
        {
            Text text = go.GetComponent<Text>();
            ElementTracker element = go.GetComponent<ElementTracker>();
            RegCloud cloud = go.GetComponent<RegCloud>();
            ExampleClouds bench = go.GetComponent<ExampleClouds>();
            if (text != null && text.text != string.Empty) lines.Add("[" + go.name + "] " + text.text);
            if (element != null) lines.Add("[" + go.name + "] at " + go.transform.position + " rotation " + go.transform.eulerAngles);
            if (go.name == "Main Camera") lines.Add("[Main Camera] at " + go.transform.position + " rotation " + go.transform.eulerAngles);
            // The point count covers all the cloud's points, while drawn and centre cover only the
            // subsample, e.g. 2500 points at density 1000 give step 3 and 834 drawn.
            if (cloud != null) lines.Add("[" + go.name + "] " + (cloud.points == null ? "no points" : PointCount(cloud) + " points, "
                + cloud.drawnPoints.Length + " drawn, centre " + Centre(cloud.drawnPoints)));
            if (bench != null) lines.Add("[" + go.name + "] experiment '" + bench.experiment + "' folder '" + bench.folder + "' reading '"
                + bench.reading + "' reference '" + bench.reference + "' config '" + bench.config + "'");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// One point per column of the features matrix, the same layout RegConverter reads points from.
    /// </summary>
    static int PointCount(RegCloud cloud) => libpminterop.PM.getMatrixColumns(cloud.points.features);

    /// <summary>
    /// The mean of the drawn points, or zero when none are drawn.
    /// </summary>
    static Vector3 Centre(Vector3[] points) =>
        points.Length == 0 ? Vector3.zero : points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length;
}
