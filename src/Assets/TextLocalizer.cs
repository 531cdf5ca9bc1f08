/*
 * Fills the required Text component with the localized string for LocKey once, in Awake, when a
 * key is set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets
{
	[RequireComponent(typeof(Text))]
	class TextLocalizer : MonoBehaviour
	{
		private Text _text;

		public bool SetByCode;
		public string LocKey = string.Empty;

		void Awake ()
		{
			_text = GetComponent<Text>();
			if (!string.IsNullOrEmpty(LocKey))
			{
				_text.text = LocalizationManager.Instance.Localize(LocKey);
			}
		}

		/// <summary>
		/// Builds the hierarchy path by prepending each ancestor's name, e.g. Canvas/Panel/Label.
		/// </summary>
		private string FullPath
		{
			get
			{
				string retVal = gameObject.name;
				var t = gameObject.transform.parent;
				while (t != null)
				{
					retVal = t.gameObject.name + "/" + retVal;
					t = t.transform.parent;
				}
				return retVal;
			}
		}

	}
}
