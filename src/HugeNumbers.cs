/*
 * Holds very large game values as a mantissa and a base-1000 exponent, value = mantis ×
 * 1000^exponent, with arithmetic, comparison, JSON-serialized fields and suffix formatting such as
 * 1.5k. Construction and arithmetic reduce the result so the mantissa stays below 1000 in
 * magnitude and at least 1 when the exponent is positive. Two level-indexed sequences build on it,
 * one quadratic in the level and one geometric with a linear term, each stepping up from level 0
 * and restarting when asked for a lower level.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;

/// <summary>
/// Value at level n is a·n² + b·n + c; level 0 holds c rounded.
/// </summary>
public struct HugeSequencePolynomial {
    public HugeNumber CurrentValue;
    public int level;
    
    HugeNumber a;
    HugeNumber b;
    HugeNumber c;

    public HugeSequencePolynomial ( HugeNumber a, HugeNumber b, HugeNumber c) {
        CurrentValue = 0;
        level = 0;
        this.a = a;
        this.b = b;
        this.c = c;
        Init();
    }
    public void Init() {
        level = 0;
        CurrentValue = c;
        CurrentValue.Round();
    }

    public void Next() {
        level++;
        // Computed directly from the level rather than from the previous value, and unlike Init it
        // is not rounded.
        CurrentValue = a * (level*level) + b * level + c;
    }

    public void SetLevel(int lvl) {
        // Going backward restarts at level 0 and steps up, so SetLevel(3) from level 5 runs Init
        // and then three Next calls.
        if(lvl < level) Init();
        while(level < lvl) Next();
    }

    internal HugeNumber GetValue(int v) {
        return a * (v*v) + b * v + c;
    }

    internal HugeNumber GetSum() {
        return GetSum(level);
    }

    /// <summary>
    /// Sums levels 0 through v inclusive, e.g. GetSum(2) = c + (a+b+c) + (4a+2b+c) = 5a + 3b + 3c.
    /// </summary>
    internal HugeNumber GetSum(int v) {
        HugeNumber h = 0;
        for (int i = 0; i <= v; i++) {
            h += GetValue(i);
        }

        return h;
    }
}

/// <summary>
/// Value at level n is start·mulⁿ + offset + n·add, rounded; state carries start·mulⁿ from one step
/// to the next.
/// </summary>
public struct HugeSequence {
    public HugeNumber CurrentValue;
    public int level;

    HugeNumber state;

    HugeNumber start;
    HugeNumber mul;
    HugeNumber add;
    HugeNumber offset;

    public HugeSequence (HugeNumber start, HugeNumber mul, HugeNumber add, HugeNumber offset) {
        CurrentValue = state = 0;
        level = 0;
        this.start = start;
        this.mul = mul;
        this.add = add;
        this.offset = offset;

        Init();
    }

    public void Init() {
        level = 0;
        state = start;
        CurrentValue = state + offset;
        CurrentValue.Round();
    }

    public void Next() {
        level++;
        // Only state is multiplied, so offset and the linear term never compound.
        state = state * mul;
        CurrentValue = state + offset + level * add;
        CurrentValue.Round();
    }

    public void SetLevel(int lvl) {
        if(lvl < level) Init();
        while(level < lvl) Next();
    }
}

public struct HugeNumber {
    [JsonProperty]
    double mantis;
    [JsonProperty]
    ulong exponent;

    /// <summary>
    /// Suffixes for exponents 1 through 5.
    /// </summary>
    const string powerSymbols = "kmbtq";

    public HugeNumber(double value) {
        mantis = value;
        exponent = 0;
        Reduce();
    }

    #region Operators
    public static HugeNumber operator +(HugeNumber a, HugeNumber b) {
        return a.Add(b);
    }

    public static HugeNumber operator -(HugeNumber a, HugeNumber b) {
        return a.Sub(b);
    }

    public static bool operator >= (HugeNumber a, HugeNumber b) {
        return a > b || a == b;
    }

    public static bool operator <= (HugeNumber a, HugeNumber b) {
        return a < b || a == b;
    }

    public static bool operator > (HugeNumber a, HugeNumber b) {
        if (a.exponent > b.exponent) return true;
        if (a.exponent < b.exponent) return false;
        return a.mantis > b.mantis;
    }

    public static bool operator < (HugeNumber a, HugeNumber b) {
        if (a.exponent < b.exponent) return true;
        if (a.exponent > b.exponent) return false;
        return a.mantis < b.mantis;
    }

    public static bool operator == (HugeNumber a, HugeNumber b) {
        if (a.exponent != b.exponent) return false;
        return a.mantis == b.mantis;
    }

    public static bool operator != (HugeNumber a, HugeNumber b) {
        if (a.exponent != b.exponent) return true;
        return !(a.mantis == b.mantis);
    }

    public static HugeNumber operator * (HugeNumber a, HugeNumber b) {
        return a.Multiply(b);
    }

    public static implicit operator HugeNumber(double d) {
        return new HugeNumber(d);
    }
    #endregion

    public void Set(double value) {
        mantis = value;
        exponent = 0;
        Reduce();
    }

    public void Set(double mantis, ulong exponent) {
        this.mantis = mantis;
        this.exponent = exponent;
        Reduce();
    }

    /// <summary>
    /// Parses the "mantis#exponent" form that ToPreciseString writes.
    /// </summary>
    void Set(string preciseString) {
        var strs = preciseString.Split("#".ToCharArray());
        mantis = double.Parse(strs[0]);
        exponent = ulong.Parse(strs[1]);
        Reduce();
    }

    string ToPreciseString(string preciseString) {
        return mantis.ToString() + "#" + exponent;
    }

    public override string ToString() {
        // Truncates the mantissa to one decimal before the suffix, e.g. mantis 12.37 with exponent
        // 1 gives "12.3k".
        return Math.Floor(mantis * 10) / 10 + ExponentString(exponent);
    }

    /// <summary>
    /// Moves up to four exponent steps into the mantissa and prints its whole part in comma groups,
    /// e.g. mantis 1.5 with exponent 2 gives "1,500,000".
    /// </summary>
    public string ToLongString() {
        ulong exp = exponent;
        double man = mantis;
        for (int i = 0; i < 4; i++) {
            if (exp == 0) break;
            man *= 1000;
            exp--;
        }
        
        string lesser = Math.Floor(man).ToString();
        string output = string.Empty;

        for (int i = lesser.Length; i > 0; i = i - 3) {
            int min = i - 3;
            if (min < 0) min = 0;
            if (i > min) {
                if (output.Length > 0) {
                    output = lesser.Substring(min, i - min) + "," + output;
                }
                else output = lesser.Substring(min, i - min);
            }

        }
        
        return output + ExponentString(exp);
    }

    public static string ExponentString(ulong exp) {
        if (exp == 0) return string.Empty;
        // Exponents 1 to 5 map to k, m, b, t, q; from 6 on a letter A to Z repeats, e.g. 6 gives
        // "A", 31 gives "Z" and 32 gives "AA".
        if (exp <= 5) return string.Empty + powerSymbols[(int)(exp-1)];

        ulong rem = exp - 6;
        int n = (int)(rem % 26);
        int l = (int)(rem / 26) + 1;
        char c = (char)(65+n);
        string str = string.Empty;
        for (int i = 0; i < l; i++) {
            str += c;
        }
        return str;
    }

    public void Reduce() {
        // Scales a small mantissa up while the exponent allows, then a large one down, e.g.
        // 1500000 becomes 1.5 with exponent 2; zero ends with exponent 0.
        while (Math.Abs(mantis) < 1 && exponent > 0) {
            exponent--;
            mantis *= 1000;
        }
        while (Math.Abs(mantis) >= 1000) {
            mantis /= 1000;
            exponent++;
        }
    }

    public void Round() {
        // Values below 1000 round to whole numbers, larger ones to one decimal of the mantissa,
        // e.g. 12.345k becomes 12.3k.
        if (exponent == 0) {
            mantis = Math.Round(mantis);
        } else {
            mantis = Math.Round(mantis*10)/10;
        }
        Reduce();
    }

    public HugeNumber Add(HugeNumber second) {
        HugeNumber a;
        HugeNumber b;
        if (exponent > second.exponent) {
            a = this;
            b = second;
        } else {
            a = second;
            b = this;
        }
        
        HugeNumber result;
        // The operand with the larger exponent keeps it, and the other mantissa is divided by 1000
        // for each step of exponent difference.
        result.mantis = a.mantis + (b.mantis / Math.Pow(1000,a.exponent - b.exponent));
        result.exponent = a.exponent;
        result.Reduce();
        return result;
    }

    public HugeNumber Sub(HugeNumber b) {
        HugeNumber result;
        // The result keeps this value's exponent, with b's mantissa divided by 1000 per step of
        // the difference.
        result.mantis = mantis - (b.mantis / Math.Pow(1000,exponent - b.exponent));
        result.exponent = exponent;
        result.Reduce();
        return result;
    }

    public HugeNumber Multiply(HugeNumber second) {
        HugeNumber result;
        result.mantis = mantis * second.mantis;
        result.exponent = exponent + second.exponent;
        result.Reduce();
        return result;
    }

    /// <summary>
    /// Returns this divided by b as a double after scaling both to the smaller exponent, e.g. 3k
    /// over 1.5 gives 3000 / 1.5 = 2000.
    /// </summary>
    public double Ratio(HugeNumber b) {
        ulong min = Math.Min(exponent,b.exponent);
        return (mantis*Math.Pow(1000,exponent - min)) / (b.mantis*Math.Pow(1000,b.exponent - min));
    }
}
