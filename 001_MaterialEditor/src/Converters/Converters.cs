/*
 * Avalonia binding converters that turn model values into display or layout values and, where the
 * binding needs it, back again. Each class keeps no state, so one instance can be shared by many
 * bindings. Convert runs on the way from source to target and ConvertBack on the way back.
 * BoolToGridLengthConverter and IsTexturePropertyConverter return UnsetValue from ConvertBack, so
 * they only work for one-way bindings.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MaterialEditor.Models;

namespace MaterialEditor.Converters;

public class PropertyTypeToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is MtlPropertyType type)
        {
            // Each type becomes its digit string, and ConvertBack parses that digit and casts it
            // back, so "0" through "7" round-trip. Any other parsed integer is cast as-is, with no
            // check against the named members.
            return type switch
            {
                MtlPropertyType.Bool => "0",
                MtlPropertyType.Int => "1",
                MtlPropertyType.Float => "2",
                MtlPropertyType.Vec2 => "3",
                MtlPropertyType.Vec3 => "4",
                MtlPropertyType.Vec4 => "5",
                MtlPropertyType.String => "6",
                MtlPropertyType.Hash => "7",
                _ => "?"
            };
        }
        return "?";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string str && int.TryParse(str, out int i))
        {
            return (MtlPropertyType)i;
        }
        // Input that is not a string, or will not parse as an integer, maps to Float.
        return MtlPropertyType.Float;
    }
}

/// <summary>
/// Converter for GameTarget enum to display names (and vice versa for ComboBox binding)
/// </summary>
public class GameTargetToStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is GameTarget target)
        {
            // ConvertBack knows only the seven literal names below, so a name here has to match
            // one of them exactly to round-trip.
            return GameFormatInfo.GetDisplayName(target);
        }
        return value?.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string displayName)
        {
            return displayName switch
            {
                "WWE 2K21" => GameTarget.WWE_2K21,
                "WWE 2K22 Beta" => GameTarget.WWE_2K22_Beta,
                "WWE 2K22" => GameTarget.WWE_2K22,
                "WWE 2K23" => GameTarget.WWE_2K23,
                "WWE 2K24" => GameTarget.WWE_2K24,
                "WWE 2K25" => GameTarget.WWE_2K25,
                "WWE 2K26" => GameTarget.WWE_2K26,
                _ => GameTarget.WWE_2K26
            };
        }
        // A non-string value, like any unrecognized name above, maps to WWE_2K26.
        return GameTarget.WWE_2K26;
    }
}

/// <summary>
/// Converts bool to Visibility (IsVisible)
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any non-bool value gives false, so the element stays hidden.
        return value is bool b && b;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool b ? b : false;
    }
}

/// <summary>
/// Converts bool to GridLength for proper Grid size adjustment.
/// ConverterParameter specifies the size when true: "250" for pixels, "*" for star, "250*" for weighted star
/// </summary>
public class BoolToGridLengthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool visible = value is bool b && b;
        if (!visible)
        {
            // A hidden row or column takes no space at all, whatever the parameter says.
            return new GridLength(0); // Fully hidden
        }
        
        // Parse parameter: "250" = Pixel(250), "*" = Star(1), "250*" = Star(250)
        string param = parameter as string ?? "*";
        if (param == "*")
        {
            return new GridLength(1, GridUnitType.Star);
        }
        // For "250*", param[..^1] is "250", which gives Star(250). An unparsable weight such as
        // "x*" falls back to Star(1).
        if (param.EndsWith("*"))
        {
            // Weighted star (actual min is handled by MinWidth)
            if (double.TryParse(param[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double starVal))
            {
                return new GridLength(starVal, GridUnitType.Star);
            }
            return new GridLength(1, GridUnitType.Star);
        }
        // Pixel value
        if (double.TryParse(param, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pixelVal))
        {
            return new GridLength(pixelVal, GridUnitType.Pixel);
        }
        return new GridLength(0);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The layout size cannot be mapped back to a bool, so nothing is written to the source.
        return BindingNotification.UnsetValue;
    }
}

/// <summary>True for a property name that names a texture, or its "@ref" (MainWindow's texture-name rule).</summary>
public class IsTexturePropertyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string name && MaterialEditor.Views.MainWindow.IsTextureProperty(name.EndsWith("@ref") ? name[..^4] : name);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingNotification.UnsetValue;
}

/// <summary>Negates a bool, both ways.</summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null or a non-bool gives true, because only a boxed true counts as true; ConvertBack does
    /// the same.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
