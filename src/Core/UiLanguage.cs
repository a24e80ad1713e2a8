using System.Globalization;

namespace DorlaVel.Core;

/// <summary>One interface language as <see cref="Strings.Languages"/> lists it.</summary>
public sealed class UiLanguage
{
    public UiLanguage(string code, string name, string culture)
    {
        Code = code;
        Name = name;
        Culture = CultureInfo.GetCultureInfo(culture);
    }

    /// <summary>The code the translations are keyed by, e.g. "zh".</summary>
    public string Code { get; }
    /// <summary>The language's own name, shown in the language box.</summary>
    public string Name { get; }
    /// <summary>Formats numbers and dates for this language.</summary>
    public CultureInfo Culture { get; }

    public override string ToString() => Name;
}
