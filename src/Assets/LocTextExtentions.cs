/*
 * Sets a UI Text to the localized string for a key, with localized format arguments inserted when
 * any are given.
 */
using UnityEngine.UI;

namespace Assets
{
	public static class LocTextExtentions
	{
		public static void SetLocText(this Text textObj, string key, params string[] formatParams)
		{
			if (formatParams.Length > 0)
			{
				textObj.text = string.Format(LocalizationManager.Instance.Localize(key), LocalizationManager.Instance.Localize(formatParams));
			}
			else
			{
				textObj.text = string.Format(LocalizationManager.Instance.Localize(key));			
			}
		}
	}
}
