/*
 * Backs an editor form for a single material property. The constructor copies the name, type index
 * and display text from an existing property, or keeps the defaults when given null.
 * CreateProperty turns the edited text back into a typed value. The type index is cast straight to
 * MtlPropertyType, so its order must match the enum's. Input that cannot be parsed falls back to
 * zero values instead of raising errors.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialEditor.Models;

namespace MaterialEditor.Views;

public partial class PropertyEditorViewModel : ObservableObject
{
    [ObservableProperty]
    private string _propertyName = "newProperty";

    [ObservableProperty]
    private int _selectedTypeIndex = 2;

    [ObservableProperty]
    private string _valueString = "0.0";

    public PropertyEditorViewModel(MtlPropertyValue? property)
    {
        if (property != null)
        {
            PropertyName = property.Name;
            SelectedTypeIndex = (int)property.Type;
            ValueString = property.DisplayValue;
        }
    }

    public MtlPropertyValue CreateProperty()
    {
        var type = (MtlPropertyType)SelectedTypeIndex;
        var value = ParseValue(ValueString, type);
        
        return new MtlPropertyValue
        {
            Name = PropertyName,
            Type = type,
            Value = value
        };
    }

    private object ParseValue(string str, MtlPropertyType type)
    {
        str = str.Trim();
        switch (type)
        {
            case MtlPropertyType.Bool:
                // Numeric text is kept as that number, so "2" stays 2. Otherwise "true" in any
                // letter case gives 1 and anything else gives 0.
                return int.TryParse(str, out int i) ? i : (str.ToLower() == "true" ? 1 : 0);
            case MtlPropertyType.Int:
                return int.TryParse(str, out int val) ? val : 0;
            case MtlPropertyType.Float:
                // The invariant culture makes "0.5" read with a dot whatever the machine's locale
                // is.
                return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
            case MtlPropertyType.Vec2:
                return ParseFloatArray(str, 2);
            case MtlPropertyType.Vec3:
                return ParseFloatArray(str, 3);
            case MtlPropertyType.Vec4:
                return ParseFloatArray(str, 4);
            case MtlPropertyType.String:
                return str;
            case MtlPropertyType.Hash:
                return ParseHash(str);
            default:
                return str;
        }
    }

    private float[] ParseFloatArray(string str, int count)
    {
        var arr = new float[count];
        // Commas and spaces both separate values, so "1, 2 3" gives three parts. Missing or
        // unreadable parts stay 0 and extra parts are ignored; for Vec3, "1,x" yields [1,0,0].
        var parts = str.Split(new[] {',', ' '}, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < count && i < parts.Length; i++)
        {
            if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                arr[i] = f;
            }
        }
        return arr;
    }

    private ulong ParseHash(string str)
    {
        str = str.Trim();
        // HexNumber parsing rejects a "0x" prefix, so it is removed first: "0xFF" gives 255, and
        // text that is not hex gives 0.
        if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            str = str.Substring(2);
        }

        if (ulong.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong result))
        {
            return result;
        }

        return 0UL;
    }
}
