using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A floating text such as "+$12": it rises and fades out, then hides, or destroys itself when
/// AutoDestroy is set.
/// </summary>
public class PopupTextScript : MonoBehaviour
{
    public bool AutoDestroy = true;
    public float Duration = 1f;
    public float Rise = 60f;

    private Text _text;
    private RectTransform _rect;
    private Vector2 _startPosition;
    private float _elapsed;
    private bool _started;

    public void Popup(string text)
    {
        if (_text == null)
        {
            _text = GetComponent<Text>();
            _rect = transform as RectTransform;
        }
        if (!_started)
        {
            // The first popup keeps where the popup was placed; later ones restart from there.
            _startPosition = _rect.anchoredPosition;
            _started = true;
        }
        _elapsed = 0f;
        _rect.anchoredPosition = _startPosition;
        _text.text = text;
        _text.color = Color.white;
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (!_started)
        {
            return;
        }
        _elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(_elapsed / Duration);
        _rect.anchoredPosition = _startPosition + new Vector2(0f, Rise * t);
        _text.color = new Color(1f, 1f, 1f, 1f - t);
        if (t >= 1f)
        {
            if (AutoDestroy)
            {
                Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
