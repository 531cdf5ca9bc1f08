/*
 * Debug GUI that draws seven stacked buttons, each triggering the haptic feedback type whose enum
 * value matches its index.
 */
using UnityEngine;

public class iOSHapticFeedbackExample : MonoBehaviour
{
	private void OnGUI()
	{
		for(int i=0;i<7;i++)
		{
			if(GUI.Button(new Rect(0,i*60,300,50), "Trigger "+(iOSHapticFeedback.iOSFeedbackType)i))
				iOSHapticFeedback.Instance.Trigger((iOSHapticFeedback.iOSFeedbackType)i);
		}
	}
}
