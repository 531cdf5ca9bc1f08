using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Assets;

/// <summary>
/// Looks texts up in the English table (Resources/en.json). A whole key gives its text; otherwise
/// each "$key" inside a text is replaced, and "$key{a,b}" formats the key's text with a and b.
/// Anything else passes through unchanged.
/// </summary>
public class LocalizationManager
{
    static LocalizationManager _instance;
    static readonly Regex Token = new Regex(@"\$(\w+)(?:\{([^}]*)\})?");

    readonly Dictionary<string, string> _table;

    public static LocalizationManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new LocalizationManager();
            }
            return _instance;
        }
    }

    LocalizationManager()
    {
        TextAsset asset = Resources.Load<TextAsset>("en");
        _table = asset != null ? JSONUtils.FromJson<Dictionary<string, string>>(asset.text) : new Dictionary<string, string>();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        string value;
        if (_table.TryGetValue(text, out value))
        {
            return value;
        }
        return Token.Replace(text, match =>
        {
            if (!_table.TryGetValue(match.Groups[1].Value, out value))
            {
                return match.Value;
            }
            if (!match.Groups[2].Success)
            {
                return value;
            }
            return string.Format(value, match.Groups[2].Value.Split(','));
        });
    }

    public string[] Localize(string[] texts)
    {
        string[] result = new string[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            result[i] = Localize(texts[i]);
        }
        return result;
    }
}
