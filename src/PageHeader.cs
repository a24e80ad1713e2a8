using System.Windows;
using System.Windows.Controls;

namespace DorlaVel;

/// <summary>
/// The page head: an eyebrow line over a heading that can carry an accented tail.
/// </summary>
public sealed class PageHeader : ContentControl
{
    /// <summary>The eyebrow above the heading.</summary>
    public string Eyebrow
    {
        // The cast is unchecked; the registered default is an empty string, so an unset eyebrow
        // reads as "" rather than null.
        get => (string)GetValue(EyebrowProperty);
        set => SetValue(EyebrowProperty, value);
    }
    /// <summary>The leading part of the heading.</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public bool IsHero
    {
        get => (bool)GetValue(IsHeroProperty);
        set => SetValue(IsHeroProperty, value);
    }
    /// <summary>
    /// The accented tail of the heading. A null value is stored as an empty string.
    /// </summary>
    public string TitleAccent
    {
        get => (string)GetValue(TitleAccentProperty);
        // Only this setter maps null to "", and a binding that writes the dependency property
        // directly bypasses it.
        set => SetValue(TitleAccentProperty, value ?? "");
    }

    public static readonly DependencyProperty EyebrowProperty =
        DependencyProperty.Register(nameof(Eyebrow), typeof(string), typeof(PageHeader), new PropertyMetadata(""));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageHeader), new PropertyMetadata(""));
    public static readonly DependencyProperty TitleAccentProperty =
        DependencyProperty.Register(nameof(TitleAccent), typeof(string), typeof(PageHeader), new PropertyMetadata(""));
    /// <summary>
    /// Defaults to false; nothing in this class reads it, so its effect lives in the control's
    /// template.
    /// </summary>
    public static readonly DependencyProperty IsHeroProperty =
        DependencyProperty.Register(nameof(IsHero), typeof(bool), typeof(PageHeader), new PropertyMetadata(false));
}
