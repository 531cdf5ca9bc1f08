// Stand-in for the Google Analytics V4 plug-in for Unity: only the component type, which
// GameScript holds in a field and never calls.
using UnityEngine;

public class GoogleAnalyticsV4 : MonoBehaviour
{
}
