/*
 * Wraps one material property so it can be edited as text. LoadValueString turns the stored object
 * into a display string based on the property type; the stored object may be a number, array,
 * string or JsonElement. When ValueString is set through its generated setter, ParseValueString
 * parses the text back into Value. Changing Type replaces the value with that type's default
 * before reformatting. Hash text is byte-reversed relative to the stored number in both
 * directions, so the formatting and parsing of hashes agree.
 */
using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialEditor.Models;

namespace MaterialEditor.ViewModels
{
  public partial class PropertyViewModel : ObservableObject
  {
    private readonly MtlPropertyValue _property;

    /// <summary>
    /// Backing field for the generated ValueString property; its setter calls OnValueStringChanged,
    /// which reparses the text.
    /// </summary>
    [ObservableProperty]
    private string _valueString = "";

    public PropertyViewModel(MtlPropertyValue property)
    {
      _property = property;
      LoadValueString();
    }

    public MtlPropertyValue Property => _property;
    public string Name
    {
      get => _property.Name;
      set
      {
        if (_property.Name != value)
        {
          _property.Name = value;
          OnPropertyChanged(nameof(Name));
        }
      }
    }
    public MtlPropertyType Type
    {
      get => _property.Type;
      set
      {
        if (_property.Type != value)
        {
          _property.Type = value;
          // The old value may not fit the new type, so it is replaced with that type's default,
          // such as a three-element float array for Vec3.
          _property.Value = GetDefaultForType(value);
          LoadValueString();
          OnPropertyChanged(nameof(Type));
          OnPropertyChanged(nameof(TypeDisplay));
          OnPropertyChanged(nameof(ValueString));
        }
      }
    }
    /// <summary>
    /// Shows the enum's numeric byte value rather than its name.
    /// </summary>
    public string TypeDisplay => ((byte)Type).ToString();

    public object? Value
    {
      get => _property.Value;
      set
      {
        // There is no equality check, so every assignment reformats the text and raises
        // notifications.
        _property.Value = value;
        LoadValueString();
        OnPropertyChanged(nameof(Value));
      }
    }

    /// <summary>
    /// Bool is formatted as an integer, so true shows as "1". Float is shown with two decimals, so
    /// 1.5 becomes "1.50".
    /// </summary>
    private void LoadValueString()
    {
      string newValue = _property.Type switch
      {
        MtlPropertyType.Bool => CoerceInt(_property.Value).ToString(),
        MtlPropertyType.Int => CoerceInt(_property.Value).ToString(),
        MtlPropertyType.Float => CoerceFloat(_property.Value).ToString("F2", CultureInfo.InvariantCulture),
        MtlPropertyType.Vec2 => FormatVector(2),
        MtlPropertyType.Vec3 => FormatVector(3),
        MtlPropertyType.Vec4 => FormatVector(4),
        MtlPropertyType.String => _property.Value?.ToString() ?? "",
        MtlPropertyType.Hash => FormatHash(),
        _ => _property.Value?.ToString() ?? ""
      };
      // Writes the field directly rather than the generated property, so OnValueStringChanged does
      // not fire and the value is not parsed back.
      _valueString = newValue;
      OnPropertyChanged(nameof(ValueString));
      OnPropertyChanged(nameof(DisplayValue));
    }

    /// <summary>
    /// Floating values truncate toward zero, so 2.9 becomes 2. Wider integers are cast without a
    /// range check. Unparseable strings and unknown types give 0.
    /// </summary>
    private static int CoerceInt(object? value) => value switch
    {
      int i => i,
      long l => (int)l,
      uint u => (int)u,
      ulong ul => (int)ul,
      short s => s,
      byte b => b,
      float f => (int)f,
      double d => (int)d,
      bool b => b ? 1 : 0,
      string s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : 0,
      System.Text.Json.JsonElement je => je.ValueKind switch
      {
        System.Text.Json.JsonValueKind.Number => je.TryGetInt32(out int ji) ? ji : je.TryGetInt64(out long jl) ? (int)jl : je.TryGetDouble(out double jd) ? (int)jd : 0,
        System.Text.Json.JsonValueKind.True => 1,
        System.Text.Json.JsonValueKind.False => 0,
        System.Text.Json.JsonValueKind.String => int.TryParse(je.GetString(), out int jsi) ? jsi : 0,
        _ => 0
      },
      _ => 0
    };

    /// <summary>
    /// Converts any numeric, string or JSON number to float; anything else, including null, becomes
    /// 0.
    /// </summary>
    private static float CoerceFloat(object? value) => value switch
    {
      float f => f,
      double d => (float)d,
      int i => i,
      long l => l,
      uint u => u,
      ulong ul => ul,
      short s => s,
      byte b => b,
      string s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 0f,
      System.Text.Json.JsonElement je => je.ValueKind switch
      {
        System.Text.Json.JsonValueKind.Number => je.TryGetSingle(out float jf) ? jf : je.TryGetDouble(out double jd) ? (float)jd : 0f,
        System.Text.Json.JsonValueKind.String => float.TryParse(je.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float jsf) ? jsf : 0f,
        _ => 0f
      },
      _ => 0f
    };

    /// <summary>
    /// A negative int is zero-extended, so -1 becomes 0xFFFFFFFF. A negative long keeps its bits,
    /// so -1 becomes ulong.MaxValue.
    /// </summary>
    private static ulong CoerceHash(object? value) => value switch
    {
      ulong ul => ul,
      long l => (ulong)l,
      int i => (uint)i,
      uint u => u,
      string s => TryParseHash(s),
      System.Text.Json.JsonElement je => je.ValueKind switch
      {
        System.Text.Json.JsonValueKind.String => TryParseHash(je.GetString() ?? ""),
        System.Text.Json.JsonValueKind.Number => (ulong)(je.TryGetUInt64(out ulong ju) ? (long)ju : je.TryGetInt64(out long jl) ? jl : 0L),
        _ => 0UL
      },
      _ => 0UL
    };

    /// <summary>
    /// Accepts hex with or without a "0x" prefix and returns 0 when parsing fails.
    /// </summary>
    private static ulong TryParseHash(string s)
    {
      s = s.Trim();
      if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        s = s[2..];
      return ulong.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong result) ? result : 0;
    }

    public void RefreshValue()
    {
      LoadValueString();
    }

    public string DisplayValue
    {
      get
      {
        if (_property.Type == MtlPropertyType.String && string.IsNullOrEmpty(_valueString))
          return "(empty)";
        // ulong.MaxValue is treated as the marker for an unset texture.
        if (_property.Type == MtlPropertyType.Hash && CoerceHash(_property.Value) == ulong.MaxValue)
          return "(null texture)";
        return _valueString;
      }
    }

    private string FormatHash()
    {
      ulong hash = CoerceHash(_property.Value);
      // The marker is returned directly; reversing its bytes would give the same text anyway.
      if (hash == ulong.MaxValue)
        return "FFFFFFFFFFFFFFFF";
      // A stored value of 0x0100000000000000 is reversed to 1 and shown as "0000000000000001".
      ulong reversed = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(hash);
      return reversed.ToString("X16");
    }

    private string FormatVector(int components)
    {
      if (_property.Value is float[] arr && arr.Length >= components)
      {
        var parts = new string[components];
        for (int i = 0; i < components; i++)
          parts[i] = arr[i].ToString("F2", CultureInfo.InvariantCulture);
        return string.Join(", ", parts);
      }
      // Strings are excluded because a string enumerates as characters.
      if (_property.Value is System.Collections.IEnumerable enumerable and not string)
      {
        var floats = new System.Collections.Generic.List<float>();
        foreach (var v in enumerable)
        {
          floats.Add(CoerceFloat(v));
          if (floats.Count >= components)
            break;
        }
        if (floats.Count >= components)
          return string.Join(", ", floats.Take(components).Select(v => v.ToString("F2", CultureInfo.InvariantCulture)));
      }
      // Used when the value has too few elements; for two components this gives "0.00, 0.00".
      return string.Join(", ", new string[components].Select(_ => "0.00"));
    }

    private void ParseValueString(string str)
    {
      // Null input is treated as empty.
      str = str?.Trim() ?? "";
      try
      {
        MtlPropertyValue prop = _property;
        prop.Value = _property.Type switch
        {
          MtlPropertyType.Bool => int.TryParse(str, out var b) ? b : (str.ToLower() == "true" ? 1 : 0),
          MtlPropertyType.Int => int.TryParse(str, out var i) ? i : 0,
          MtlPropertyType.Float => float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f,
          MtlPropertyType.Vec2 => ParseFloatArray(str, 2),
          MtlPropertyType.Vec3 => ParseFloatArray(str, 3),
          MtlPropertyType.Vec4 => ParseFloatArray(str, 4),
          MtlPropertyType.String => str,
          MtlPropertyType.Hash => ParseHash(str),
          _ => str
        };
      }
      catch
      {
      }
    }

    /// <summary>
    /// Entries that are missing or unparseable stay 0, and extra entries are ignored. For example,
    /// "1, abc" with count 3 gives [1, 0, 0].
    /// </summary>
    private float[] ParseFloatArray(string str, int count)
    {
      var result = new float[count];
      var parts = str.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < count && i < parts.Length; i++)
      {
        if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
          result[i] = val;
      }
      return result;
    }

    private ulong ParseHash(string str)
    {
      str = str.Trim();
      if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        str = str[2..];
      // The parsed number is byte-reversed before it is stored, so FormatHash's reversal displays
      // the same digits again, zero-padded to 16.
      if (ulong.TryParse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong result))
        return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(result);
      return 0;
    }

    /// <summary>
    /// Types not listed map to null.
    /// </summary>
    internal static object? GetDefaultForType(MtlPropertyType type) => type switch
    {
      MtlPropertyType.Bool => 0,
      MtlPropertyType.Int => 0,
      MtlPropertyType.Float => 0f,
      MtlPropertyType.Vec2 => new float[2],
      MtlPropertyType.Vec3 => new float[3],
      MtlPropertyType.Vec4 => new float[4],
      MtlPropertyType.String => "",
      MtlPropertyType.Hash => 0UL,
      _ => null
    };

    /// <summary>
    /// Called by the generated ValueString setter after the text changes.
    /// </summary>
    partial void OnValueStringChanged(string value)
    {
      ParseValueString(value);
      OnPropertyChanged(nameof(Value));
      OnPropertyChanged(nameof(DisplayValue));
    }
  }
}
