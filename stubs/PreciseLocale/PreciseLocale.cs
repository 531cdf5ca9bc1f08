// Stand-in for the PreciseLocale plug-in: the device's region, read from the machine's culture
// (LANG on Linux), else from the LC_ALL / LANG "xx_YY" part, else "US".
using System;
using System.Globalization;

public static class PreciseLocale
{
    public static string GetRegion()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        if (!string.IsNullOrEmpty(culture.Name))
        {
            try
            {
                return new RegionInfo(culture.Name).TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
            }
        }
        foreach (string name in new[] { "LC_ALL", "LANG" })
        {
            string value = Environment.GetEnvironmentVariable(name);
            int us = value == null ? -1 : value.IndexOf('_');
            if (us > 0 && value.Length >= us + 3 && char.IsLetter(value[us + 1]) && char.IsLetter(value[us + 2]))
            {
                return value.Substring(us + 1, 2).ToUpperInvariant();
            }
        }
        return "US";
    }
}
