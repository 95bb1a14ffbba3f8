/*
 * Runs a keyframe capture interface from gamepad and keyboard input. Each frame, Update turns the
 * raw d-pad axes into one-frame direction flags and sends input to one open surface, checked in
 * the order popup, menu, virtual keyboard, picker, gallery; if none of them is open, it opens the
 * gallery. While the Sequencer reports a registration update, no UI input is handled and only
 * registration progress drives sounds and the text animator. Capture and delete run as coroutines
 * after a popup is confirmed, and they mark the gallery as animating so Update ignores input in
 * the meantime. Start calls Initialise, which must run before Update because it looks up the
 * sequence, gallery and audio source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Controller : MonoBehaviour
{
    Sequencer sequence;
    Gallery gallery;
    public Text sequenceName;
    public Canvas canvas;
    public Menu menu;
    public VirtualKeyboard virtualKeyboard;
    public SequencePicker picker;
    public GameObject popup;
    public TextAnimate textAnimator;

    /// <summary>
    /// Axis values from the previous frame, so a held d-pad direction only fires on the frame its
    /// value changes.
    /// </summary>
    float    lastDpadHorizontal;
    float    lastDpadVertical;

    /// <summary>
    /// One-frame edge flags set in Update and read by the menu and gallery handlers in the same
    /// frame.
    /// </summary>
    bool       left;
    bool       right;
    bool       up;
    bool       down;

    /// <summary>
    /// Starts at -1 so that a first reported progress of 0 counts as a new find.
    /// </summary>
    int     lastRegistrationProgress = -1;
    int     lastCycleInput = 0;
    /// <summary>
    /// Last integer value of the UpdateFromSensor axis, so one press starts only one capture.
    /// </summary>
    int     lastRegistrationInput = 0;

    AudioSource audioSource;

    public AudioClip    capture;
    public AudioClip    delete;
    public AudioClip    export;
    public AudioClip    reject;
    public AudioClip    foundModel;

    /// <summary>
    /// When set, sensor captures read the next name from fileList instead of saving live sensor
    /// data.
    /// </summary>
    public bool         fileOverride;
    public List<string> fileList;
    /// <summary>
    /// Starts at -1 so the first file capture advances to index 0.
    /// </summary>
    int                 fileIndex = -1;

    void Start()
    {
        canvas.gameObject.SetActive(true);
        canvas.enabled = true;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        // Creates the DEMO_001 folder from the template only if it does not exist yet, so
        // Initialise has data to load.
        FileManager.DuplicateTemplate("DEMO_001");
        Initialise ("DEMO_001");
    }

    /// <summary>
    /// Points the whole interface at the named sequence. The Sequencer and Gallery are found by
    /// scene object name once and reused on later calls. The gallery is initialised before the
    /// sequence fills it, then the overlays are closed and frame 0 is selected.
    /// </summary>
    void Initialise (string sequenceName)
    {
        this.sequenceName.text = sequenceName;

        // Initialise the sequencer
        if (sequence == null)
        {
            sequence = GameObject.Find ("Sequencer").GetComponent<Sequencer>();
        }
        if (gallery == null)
        {
            gallery = GameObject.Find ("Gallery").GetComponent<Gallery>();
        }
        sequence.Initialise (this.sequenceName.text);
        gallery.Initialise();
        sequence.PopulateGallery (this.sequenceName.text, gallery);
        if (gallery.IsOpen())
        {
            gallery.Close();
        }
        virtualKeyboard.Initialise();
        virtualKeyboard.Close();
        picker.Close();
        audioSource = gameObject.GetComponent<AudioSource>();
        // Sequencer keeps its active index in static state, so every caller sees this reset to
        // frame 0.
        Sequencer.SetActive (0);
        sequence.frameLabel.text = "FRAME " + Sequencer.GetActiveIndex();
    }

    void Update()
    {
        float dpadHorizontal    = Input.GetAxisRaw ("Horizontal");
        float dpadVertical      = Input.GetAxisRaw ("Vertical");
        // Example: holding right gives 1 every frame, so right is true only on the first frame.
        // Jumping straight from 1 to -1 sets left, because the value changed.
        left = dpadHorizontal < 0.0f && dpadHorizontal != lastDpadHorizontal;
        right = dpadHorizontal > 0.0f && dpadHorizontal != lastDpadHorizontal;
        up = dpadVertical > 0.0f && dpadVertical != lastDpadVertical;
        down = dpadVertical < 0.0f && dpadVertical != lastDpadVertical;
        lastDpadHorizontal    = dpadHorizontal;
        lastDpadVertical      = dpadVertical;

        // During registration all menus and popups are frozen; only progress changes are handled.
        if (sequence.IsUpdating())
        {
            int currentRegProg = sequence.RegistrationProgress();
            // Each increase plays one sound and marks only the latest index, so a jump from 1 to 3
            // marks 3 alone.
            if (currentRegProg > lastRegistrationProgress)
            {
                PlaySoundEffect (foundModel);
                textAnimator.MarkAsFound (currentRegProg);
            }
            lastRegistrationProgress = currentRegProg;
        }
        else if (!gallery.IsAnimating())
        {
            // This chain sets the priority: an active popup takes input before an open menu, and
            // so on down to the gallery.
            if (PopupIsActive())
            {
                ProcessPopupInput();
            }
            else if (menu.IsOpen())
            {
                ProcessMenuInput();
            }
            else if (virtualKeyboard.IsOpen())
            {
                ProcessVirtualKeyboardInput();
            }
            else if (picker.IsOpen())
            {
                ProcessPickerInput();
            }
            else if (gallery.IsOpen())
            {
                ProcessGalleryInput();
            }
            else
            {
                // With nothing else open the gallery is reopened, so the gallery is the resting
                // state.
                gallery.Open();
            }
        }
    }

    bool PopupIsActive()
    {
        return popup.activeInHierarchy;
    }

    /// <summary>
    /// Sub-panels are found by child name, and only the first active one handles the press. Reject
    /// has no branch for Controls, so only Accept closes that panel.
    /// </summary>
    void ProcessPopupInput()
    {
        if (Input.GetButtonDown ("Accept"))
        {
            if (popup.transform.FindChild ("Capture").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Capture");
                PlaySoundEffect (capture);
                // Marking the gallery as animating before the coroutine starts makes Update skip
                // input from the next frame on.
                gallery.SetAsAnimating (true);
                StartCoroutine (CaptureKeyframe());
            }
            else if (popup.transform.FindChild ("Delete").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Delete");
                PlaySoundEffect (delete);
                gallery.SetAsAnimating (true);
                StartCoroutine (DeleteKeyframe());
            }
            else if (popup.transform.FindChild ("Export").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Export");
                PlaySoundEffect (export);
                Export();
            }
            else if (popup.transform.FindChild ("Controls").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Controls");
            }
            else if (popup.transform.FindChild ("Quit").gameObject.activeInHierarchy)
            {
                Application.Quit();
            }
        }
        else if (Input.GetButtonDown ("Reject"))
        {
            if (popup.transform.FindChild ("Capture").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Capture");
            }
            else if (popup.transform.FindChild ("Delete").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Delete");
            }
            else if (popup.transform.FindChild ("Export").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Export");
            }
            else if (popup.transform.FindChild ("Quit").gameObject.activeInHierarchy)
            {
                SetActivePopup (false, "Quit");
            }
            PlaySoundEffect (reject);
        }
    }

    /// <summary>
    /// Closing uses ToggleMenu or d-pad down, and left and right move the highlight. Accept runs
    /// New or Open directly. Any other action name is treated as a popup child name, so "Export"
    /// shows the Export panel.
    /// </summary>
    void ProcessMenuInput()
    {
        if (Input.GetButtonDown ("ToggleMenu") || down)
        {
            ToggleMenu(false);
        }
        else if (Input.GetButtonDown ("Next") || right)
        {
            menu.HighlightNext();
        }
        else if (Input.GetButtonDown ("Previous") || left)
        {
            menu.HighlightPrevious();
        }
        else if (Input.GetButtonDown ("Accept"))
        {
            string actionName = menu.GetHighlightedAction();
            // The menu is closed before the action runs, so the action's own surface is the only
            // one open.
            ToggleMenu (false);

            if (actionName == "New")
            {
                virtualKeyboard.Open();
                gallery.gameObject.SetActive (false);
            }
            else if (actionName == "Open")
            {
                menu.Close();
                gallery.Close();
                picker.Open();
            }
            else
            {
                SetActivePopup (true, actionName);
            }
        }
    }

    void ProcessVirtualKeyboardInput()
    {
        if (Input.GetButtonDown ("Delete"))
        {
            virtualKeyboard.RemoveLastLetter();
            PlaySoundEffect (reject);
        }
        else if (Input.GetButtonDown ("Reject"))
        {
            virtualKeyboard.Close();
            PlaySoundEffect (reject);
            gallery.gameObject.SetActive (true);
        }
        else if (Input.GetButtonDown ("Accept") && virtualKeyboard.GetSequenceName() != String.Empty)
        {
            OpenNewSequence();
            PlaySoundEffect (capture);
            gallery.gameObject.SetActive (true);
        }
    }

    void ProcessPickerInput ()
    {
        if (Input.GetButtonDown ("Accept"))
        {
            picker.Close();
            PlaySoundEffect (capture);
            gallery.gameObject.SetActive (true);
            OpenExistingSequence (picker.GetHighlightedSequence());
        }
        else if (Input.GetButtonDown ("Reject"))
        {
            picker.Close();
            PlaySoundEffect (reject);
            gallery.gameObject.SetActive (true);
        }
    }

    /// <summary>
    /// A single AudioSource is shared, so a new clip replaces any clip still playing.
    /// </summary>
    void PlaySoundEffect(AudioClip clip)
    {
        audioSource.clip = clip;
        audioSource.Play();
    }

    /// <summary>
    /// Shows or hides the popup root and one named child panel. Hiding with an empty name only
    /// hides the root and leaves the child panels as they were. The Controls panel swaps the popup
    /// to its larger layout and back.
    /// </summary>
    void SetActivePopup (bool active, string actionName = "")
    {
        popup.SetActive (active);
        if (active)
        {
            popup.transform.FindChild (actionName).gameObject.SetActive (true);

            if (actionName == "Controls")
            {
                SpriteDisplayPopupSettings();
            }
        }
        else
        if (actionName != String.Empty)
        {
            if (actionName == "Controls")
            {
                DefaultPopupSettings();
            }
            popup.transform.FindChild (actionName).gameObject.SetActive (false);
        }
    }

    void SpriteDisplayPopupSettings()
    {
        gallery.gameObject.SetActive (false);
        // Controls layout: a larger popup with only the OK button display, and the gallery hidden
        // behind it.
        popup.gameObject.GetComponent<RectTransform> ().sizeDelta = new Vector2(1024, 729);
        popup.transform.FindChild ("RejectButtonDisplay").gameObject.SetActive (false);
        popup.transform.FindChild ("AcceptButtonDisplay").gameObject.SetActive (false);
        popup.transform.FindChild ("OkButtonDisplay").gameObject.SetActive (true);
    }

    void DefaultPopupSettings()
    {
        gallery.gameObject.SetActive (true);
        popup.gameObject.GetComponent<RectTransform> ().sizeDelta = new Vector2(900, 500);
        popup.transform.FindChild ("RejectButtonDisplay").gameObject.SetActive (true);
        popup.transform.FindChild ("AcceptButtonDisplay").gameObject.SetActive (true);
        popup.transform.FindChild ("OkButtonDisplay").gameObject.SetActive (false);
    }

    void ProcessGalleryInput()
    {
        int switchCameras   = 0;
        int cycleCameras    = 0;
        // The axis value is cast to int, so only a full -1 starts a capture. It fires once,
        // because lastRegistrationInput has to change first; releasing to 0 only records the new
        // value.
        int updateSensor    = (int)Input.GetAxis ("UpdateFromSensor");

        if (switchCameras != 0)
        {
            int newCamera = Mathf.Clamp (switchCameras, 0, 1);
            if (newCamera != sequence.ActiveCamera())
            {
                sequence.SwitchCamera (newCamera);
            }
        }
        else if (cycleCameras != lastCycleInput)
        {
            lastCycleInput = cycleCameras;
        }
        else if (updateSensor != lastRegistrationInput)
        {
            if (updateSensor == -1)
            {
                CaptureSensor (true);
            }
            lastRegistrationInput = updateSensor;
        }
        else if (Input.GetButtonDown ("UpdateFromFile"))
        {
            // UpdateFromFile always takes the next entry of fileList, whatever fileOverride is set
            // to.
            CaptureSensor (false);
        }
        else if (Input.GetButtonDown ("SaveSensor"))
        {
            sequence.SaveSensor ("./");
        }
        else if (Input.GetButtonDown ("Capture"))
        {
            SetActivePopup (true, "Capture");
        }
        else if (Input.GetButtonDown ("ToggleMenu") || up)
        {
            ToggleMenu (true);
        }
        else
        if (!Sequencer.IsEmpty())
        {
            if (Input.GetButtonDown ("Delete") && !Sequencer.AtStart())
            {
                SetActivePopup (true, "Delete");
            }
            else if (Input.GetButtonDown ("Next") && !Sequencer.AtEnd())
            {
                // The active index moves first, so the gallery, the label and the scene all follow
                // the guid of the new active key.
                Sequencer.IncrementActive (1);
                gallery.Next();
                sequence.frameLabel.text = "FRAME " + Sequencer.GetActiveIndex();
                string guid = Sequencer.GetActiveGuid();
                sequence.ArrangeScene (guid);
            }
            else if (Input.GetButtonDown ("Previous") && !Sequencer.AtStart())
            {
                Sequencer.IncrementActive (-1);
                gallery.Previous();
                sequence.frameLabel.text = "FRAME " + Sequencer.GetActiveIndex();
                string guid = Sequencer.GetActiveGuid();
                sequence.ArrangeScene (guid);
            }
        }
    }

    void ToggleMenu (bool openMenu)
    {
        if (openMenu)
        {
            gallery.gameObject.SetActive (false);
            menu.Open();
        }
        else
        {
            menu.Close();
            gallery.gameObject.SetActive (true);
        }
    }

    /// <summary>
    /// Opens the menu only if it is closed and up is set, and closes it only if it is open and up
    /// is not set; otherwise nothing changes.
    /// </summary>
    void ToggleMenus (bool up)
    {
        if (!menu.IsOpen() && up)
        {
            ToggleMenu (true);
        }
        else
        if (menu.IsOpen() && !up)
        {
            ToggleMenu (false);
        }
    }

    /// <summary>
    /// If a folder with the typed name already exists, it is not overwritten and the existing
    /// sequence is opened.
    /// </summary>
    public void OpenNewSequence()
    {
        string newSequenceName = virtualKeyboard.GetSequenceName();
        FileManager.DuplicateTemplate (newSequenceName);
        Initialise (newSequenceName);
    }

    public void OpenExistingSequence (string name)
    {
        Initialise (name);
    }

    /// <summary>
    /// Picks the data source for a registration, then starts the coroutine with a file name.
    /// Example: with 3 files and fileIndex 2, the index wraps to 0 and fileList[0] is used.
    /// </summary>
    void CaptureSensor (bool fromSensor = true)
    {
        string filename = string.Empty;
        if (fileOverride || !fromSensor)
        {
            if (fileList.Count > 0)
            {
                fileIndex = (fileIndex + 1) % fileList.Count;
                filename = fileList [fileIndex];
                Debug.Log ("Processing " + filename);
            }
            else
            {
                // With no files there is nothing to register, so no registration is started.
                Debug.Log ("Cannot register against file. No filenames found. Please add files to the file list.");
                return;
            }
        }
        else
        {
            // Live sensor data is saved into the sequence folder, and SaveSensor returns the name
            // that registration reads.
            string filepath = FileManager.GetSequenceFolder (sequenceName.text);
            filename = sequence.SaveSensor (filepath);
        }
        StartCoroutine (RegistrationCoroutine (filename));
    }

    /// <summary>
    /// Resets progress so the first report counts as new, and waits one fixed update before
    /// starting the layout update. It then polls until the update ends, keeps the result on screen
    /// for one second, and closes the text animator.
    /// </summary>
    IEnumerator RegistrationCoroutine (string filename)
    {
        lastRegistrationProgress = -1;
        textAnimator.Reset();
        textAnimator.Open (true);

        yield return new WaitForFixedUpdate();
        // Runs as its own coroutine so this one can poll IsUpdating while it works.
        StartCoroutine (sequence.UpdateSceneLayout (filename));
        while (sequence.IsUpdating())
        {
            yield return new WaitForFixedUpdate();
        }
        yield return new WaitForSeconds (1);
        textAnimator.Reset();
        lastRegistrationProgress = -1;
        textAnimator.Open (false);
        yield return new WaitForFixedUpdate();
    }

    /// <summary>
    /// Inserts the new key first to get its guid, then hides the overlays so the screenshot shows
    /// only the scene. It restores the labels, but leaves the camera label hidden. It then adds the
    /// thumbnail, stores pose data for the new guid, and starts the capture animation on the
    /// gallery.
    /// </summary>
    IEnumerator CaptureKeyframe()
    {
        string newGuid = Sequencer.InsertNewKey (sequenceName.text);

        gallery.gameObject.SetActive (false);
        sequenceName.gameObject.SetActive (false);
        sequence.cameraLabel.gameObject.SetActive (false);
        sequence.frameLabel.gameObject.SetActive (false);
        sequence.errorLabel.gameObject.SetActive (false);

        // ReadPixels inside WriteScreenToPNG needs the finished frame, which is only there at end
        // of frame.
        yield return new WaitForEndOfFrame();

        FileManager.WriteScreenToPNG (sequenceName.text, newGuid + ".png");
        gallery.gameObject.SetActive(true);

        sequenceName.gameObject.SetActive (true);
        sequence.frameLabel.gameObject.SetActive (true);
        sequence.cameraLabel.gameObject.SetActive (false);

        gallery.AddThumbnail(sequenceName.text, newGuid);
        gallery.SetActive (Sequencer.GetActiveIndex());

        sequence.AddPositionalData (newGuid);
        sequence.StorePositionalData (sequenceName.text);

        gallery.StartCoroutine (gallery.AnimateCapture());
        sequence.frameLabel.text = "FRAME " + Sequencer.GetActiveIndex();
    }

    /// <summary>
    /// Waits for the delete animation to finish first. The active guid is read before
    /// DeleteActiveKey, because deleting changes which key is active. Afterwards the scene is
    /// arranged for the new active key.
    /// </summary>
    IEnumerator DeleteKeyframe()
    {
        yield return StartCoroutine (gallery.AnimateDelete());

        string activeGuid = Sequencer.GetActiveGuid();
        Sequencer.DeleteActiveKey(sequenceName.text);
        sequence.RemovePositionalData(activeGuid);
        sequence.StorePositionalData(sequenceName.text);

        FileManager.DeletePNG(sequenceName.text, activeGuid + ".png");
        gallery.DeleteActiveThumbnail();
        string newActiveGuid = Sequencer.GetActiveGuid();

        sequence.ArrangeScene (newActiveGuid);
        sequence.frameLabel.text = "Frame " + Sequencer.GetActiveIndex();
    }

    void Export()
    {
        // Copies the sequence PNGs into numbered files in the export folder.
        FileManager.ExportPNGS(sequenceName.text);
    }
}
