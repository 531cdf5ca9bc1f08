// Stand-in for the iOS haptic feedback plug-in: a hidden device object whose Trigger prints the
// feedback type and counts it (the counts are stand-in only, for tests).
using UnityEngine;

public class iOSHapticFeedback : MonoBehaviour
{
    public enum iOSFeedbackType
    {
        SelectionChange,
        ImpactLight,
        ImpactMedium,
        ImpactHeavy,
        Success,
        Warning,
        Failure
    }

    static iOSHapticFeedback _instance;
    static readonly int[] _counts = new int[7];

    static iOSHapticFeedback()
    {
        EngineHost.Resetting += () => System.Array.Clear(_counts, 0, _counts.Length);
    }

    public static iOSHapticFeedback Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("iOSHapticFeedback");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<iOSHapticFeedback>();
            }
            return _instance;
        }
    }

    // Stand-in only: how often each type was triggered since the last EngineHost.Reset.
    public static int TriggerCount(iOSFeedbackType type)
    {
        return _counts[(int)type];
    }

    public static int TotalTriggers
    {
        get { return System.Linq.Enumerable.Sum(_counts); }
    }

    public void Trigger(iOSFeedbackType type)
    {
        _counts[(int)type]++;
        Debug.Log("Haptic: " + type);
    }
}
