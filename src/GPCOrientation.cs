using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// This component is used to get the interstitials prefab to know when orientation is changing.
/// </summary>
[RequireComponent(typeof(RectTransform))]
internal class GPCOrientation : MonoBehaviour
{
    // The mothod to call when orientation changed.
    private UnityAction onOrientationChange;

    // The last detected orientation.
    private ScreenOrientation orientation;

    /// <summary>
    /// Initialise the mecanism.
    /// </summary>
    /// <param name="changeListener">A listener for the "onRectTransformDimensionsChange" Unity event.</param>
    public void Init(UnityAction changeListener)
    {
        orientation = Screen.orientation;
        onOrientationChange = changeListener;
    }

    /// <summary>
    /// This method is called by Unity when screen dimensions change due to orientation change.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        ScreenOrientation newOrientation = Screen.orientation;
        // Unknown readings are ignored, so the stored orientation keeps the last known value.
        if (newOrientation == ScreenOrientation.Unknown)    return;

        // This runs on every dimension change, even when the orientation is the same, so the
        // listener may be called without a real rotation.
        GPCLogs.Log("GPCOrientation : Orientation changed from " + orientation + " to " + newOrientation, GPCLogs.LogLevel.SOME_EVENTS);
        orientation = newOrientation;
        // Init may not have been called yet, in which case there is no listener.
        if (onOrientationChange != null)
        {
            onOrientationChange();
        }
    }
}
