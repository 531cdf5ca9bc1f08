using UnityEngine;

public class UIStarter : MonoBehaviour {

	public GameObject CanvasObject;

	// Use this for initialization
	void Start () {
		CanvasObject.SetActive(true);
	}
}
