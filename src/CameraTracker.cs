using UnityEngine;
using UnityEngine.UI;

public class CameraTracker : ElementTracker
{
    /// <summary>
    /// No-op on purpose, because the camera drives the view.
    /// </summary>
    public void CreateGhost()
    {
        // The camera cannot be a ghost because it drives the view.
    }

    public void ResetGhost()
    {
        // Broken due to how rendering occurs on screen space overlay.
    }

    public void Activate()
    {
        gameObject.SetActive(true);
    }

    public void Deactivate()
    {
        gameObject.SetActive(false);
    }
}
