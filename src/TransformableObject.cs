/*
 * Swaps an object between a Before and an After look: Start shows Before, TransformObject switches
 * to After once, and Reset restores Before and clears the state so the object can be used again.
 */
using UnityEngine;

public class TransformableObject : MonoBehaviour
{
	public GameObject Before;
	public GameObject After;
	
	public string Special = string.Empty;

    private bool _transformed;
    public bool Collected;
    internal float lifeTime;

    public bool Transformed { get { return _transformed; } }

    // Use this for initialization
    void Start () {
        if (Before != null)
            Before.SetActive(true);
        if (After != null)
            After.SetActive(false);
        _transformed = false;
    }

    public bool TransformObject()
    {
        // A second transform is refused, and so is any object with a non-empty Special value;
        // false tells the caller that nothing changed.
        if (_transformed || !string.IsNullOrEmpty(Special))
            return false;

        if (Before != null)
            Before.SetActive(false);
        if (After != null)
            After.SetActive(true);
        _transformed = true;
        return true;
    }

    /// <summary>
    /// Requires both Before and After to be assigned, unlike Start.
    /// </summary>
    internal void Reset()
    {
        lifeTime = 0;
        _transformed = false;
        Before.SetActive(true);
        After.SetActive(false);
        Collected = false;
    }
}
