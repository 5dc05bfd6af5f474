using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;

namespace ConfigMenu;

/// <summary>Which control the menu uses for a setting.</summary>
internal enum ConfigValueKind
{
    Bool,      // switch
    Choice,    // rotator over acceptable values / enum values
    Range,     // range bounded numeric slider
    Number,    // numeric stepper
    ReadOnly,  // anything else (strings, vectors, colors, ...)
}

/// <summary>
/// Wraps one BepInEx config entry with everything the table needs: display strings,
/// the concrete control kind, and a validating setter.  Values are written through
/// BepInEx, so the type converter and the <c>SaveOnConfigSet</c> handling stay intact.
/// </summary>
internal sealed class ConfigEntryAdapter
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private static readonly HashSet<Type> NumericTypes = new()
    {
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
    };

    // Types that get a slider when they have a range.
    private static readonly HashSet<Type> SliderTypes = new()
    {
        typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(float), typeof(double),
    };

    private readonly object[] _choices = Array.Empty<object>();
    private readonly string[] _choiceLabels = Array.Empty<string>();

    public ConfigEntryAdapter(BepInEx.Configuration.ConfigEntryBase entry)
    {
        Entry = entry;
        Kind = ConfigValueKind.ReadOnly;

        var type = entry.SettingType;
        var acceptable = entry.Description?.AcceptableValues;

        // An acceptable-value list wins over every type check, so even a bool or a number with a
        // list becomes a rotator.
        if (TryGetAcceptableList(acceptable, out var choices))
        {
            _choices = choices;
            _choiceLabels = choices.Select(FormatChoice).ToArray();
            Kind = ConfigValueKind.Choice;
        }
        else if (type == typeof(bool))
        {
            Kind = ConfigValueKind.Bool;
        }
        else if (type.IsEnum)
        {
            // Flag enums fall through to ReadOnly because a combined value has no single index
            // among the enum values.
            if (type.GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0)
            {
                _choices = Enum.GetValues(type).Cast<object>().ToArray();
                _choiceLabels = _choices.Select(FormatChoice).ToArray();
                Kind = ConfigValueKind.Choice;
            }
        }
        else if (NumericTypes.Contains(type) && TryGetRange(acceptable, out var min, out var max))
        {
            // Use a slider only if both ends are finite at float precision and the
            // span is not too wide.
            var fMin = (float)min;
            var fMax = (float)max;
            if (SliderTypes.Contains(type) &&
                float.IsFinite(fMin) && float.IsFinite(fMax) && fMax > fMin &&
                fMax - fMin <= 1_000_000f)
            {
                RangeMin = fMin;
                RangeMax = fMax;
                WholeNumbers = IsIntegral(type);
                NumberFormat = WholeNumbers ? "0" : "0.###";
                Kind = ConfigValueKind.Range;
            }
            else
            {
                // NumberFormat keeps its "0.###" default here even for integral types; Step is set
                // below.
                Kind = ConfigValueKind.Number; // numeric entry without the slider's precision limits
            }
        }
        else if (NumericTypes.Contains(type))
        {
            Kind = ConfigValueKind.Number;
            NumberFormat = IsIntegral(type) ? "0" : "0.###";
        }

        // Only stepper entries get a computed step; Range entries keep the default of 1.
        if (Kind == ConfigValueKind.Number)
            Step = ComputeStep(type, entry.DefaultValue);
    }

    public BepInEx.Configuration.ConfigEntryBase Entry { get; }
    public ConfigValueKind Kind { get; }

    public string Label => Entry.Definition.Key;

    /// <summary>Section name, defaulting to "General" like BepInEx does.</summary>
    public string Section => string.IsNullOrWhiteSpace(Entry.Definition.Section)
        ? "General"
        : Entry.Definition.Section;

    public string Description => Entry.Description?.Description ?? string.Empty;

    /// <summary>True for whole-number Range entries: labels and value ticks are rounded.</summary>
    public bool WholeNumbers { get; private set; }
    public float RangeMin { get; private set; }
    public float RangeMax { get; private set; }

    /// <summary>Boxed current value; null only if the entry could not be read.</summary>
    public object? CurrentValue
    {
        get
        {
            try { return Entry.BoxedValue; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Current value as a bool (Bool kind).</summary>
    public bool BoolValue => CurrentValue is bool value && value;

    /// <summary>Current value as a number, clamped to the range for Range entries.</summary>
    public double NumberValue
    {
        get
        {
            var value = ToDouble(CurrentValue, 0d);
            // Clamping only affects what is shown and stepped from; an out-of-range stored value
            // is not rewritten until a set happens.
            return Kind == ConfigValueKind.Range
                ? Math.Clamp(value, RangeMin, RangeMax)
                : value;
        }
    }

    public double Step { get; private set; } = 1d;
    public string NumberFormat { get; private set; } = "0.###";

    public IReadOnlyList<string> ChoiceLabels => _choiceLabels;
    public IReadOnlyList<object> Choices => _choices;

    /// <summary>Index of the current value among ChoiceLabels; 0 if it is not found.</summary>
    public int ChoiceIndex
    {
        get
        {
            var current = CurrentValue;
            for (var i = 0; i < _choices.Length; ++i)
            {
                // Equals compares boxed values, so a choice list whose element type differs from
                // the setting type never matches and shows index 0.
                if (Equals(_choices[i], current))
                    return i;
            }
            return 0;
        }
    }

    /// <summary>Serialized value for the right-hand column.</summary>
    public string DisplayValue
    {
        get
        {
            try
            {
                // An empty serialized string is treated as missing and replaced by the formatted
                // raw value.
                var serialized = Entry.GetSerializedValue();
                if (!string.IsNullOrEmpty(serialized))
                    return serialized;
            }
            catch (Exception)
            {
                // fall through to the raw value
            }
            return FormatChoice(CurrentValue);
        }
    }

    /// <summary>Row hint shown next to the control: description plus range info.</summary>
    public string Hint
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Description))
                parts.Add(Description.Trim());

            if (Kind == ConfigValueKind.Range)
                parts.Add("Range: " + FormatNumber(RangeMin) + ".." + FormatNumber(RangeMax));
            else if (Kind == ConfigValueKind.Number)
                parts.Add("Step: " + FormatNumber(Step));
            else if (Kind == ConfigValueKind.ReadOnly)
                parts.Add("Read-only here; edit the .cfg file with a text editor.");

            return string.Join("  ", parts);
        }
    }

    /// <summary>Commit a toggle; BepInEx saves the file when SaveOnConfigSet is on.</summary>
    public bool TrySetBool(bool value, out string error) => TrySet(value, out error);

    /// <summary>Commit a choice by index into Choices/ChoiceLabels.</summary>
    public bool TrySetChoice(int index, out string error)
    {
        if (index < 0 || index >= _choices.Length)
        {
            error = "The selected value is no longer available.";
            return false;
        }
        return TrySet(_choices[index], out error);
    }

    public bool TrySetNumber(double value, out string error) => TrySet(value, out error);

    /// <summary>
    /// Increment the current value by one step and write it.  For integral types the
    /// new value is rounded (midpoints away from zero) and clamped to the type's range.
    /// </summary>
    public bool TryStep(int direction, out string error)
    {
        // Math.Sign reduces any direction to -1, 0 or +1, so a direction of 5 still moves one
        // step.
        var next = NumberValue + Math.Sign(direction) * Step;
        var type = Entry.SettingType;
        if (IsIntegral(type))
        {
            // Rounding comes before clamping, so 2.5 becomes 3 and 255.6 on a byte becomes 256 and
            // is then clamped to 255.
            next = Math.Round(next, MidpointRounding.AwayFromZero);
            next = ClampIntegral(type, next);
        }
        return TrySetNumber(next, out error);
    }

    /// <summary>Restore the plugin default.</summary>
    public bool TryReset(out string error)
    {
        try
        {
            var value = Entry.DefaultValue;
            if (value is null)
            {
                error = "This setting has no default value.";
                return false;
            }
            return TrySet(value, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Coerce to the entry's type, write through BepInEx, and save if BepInEx does not.</summary>
    private bool TrySet(object? value, out string error)
    {
        try
        {
            if (value is null)
            {
                error = "The setting value is null.";
                return false;
            }

            Entry.BoxedValue = Coerce(value, Entry.SettingType);
            // BepInEx already saves on set when SaveOnConfigSet is on; saving only when it is off
            // avoids a second write.
            if (!Entry.ConfigFile.SaveOnConfigSet)
                Entry.ConfigFile.Save();
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static object Coerce(object value, Type targetType)
    {
        // An exact type match is returned untouched, skipping conversion rounding.
        if (targetType.IsInstanceOfType(value))
            return value;

        if (targetType.IsEnum)
        {
            if (value is string text)
                return Enum.Parse(targetType, text, ignoreCase: true);

            return Enum.ToObject(targetType, value);
        }

        if (targetType == typeof(bool))
            return Convert.ToBoolean(value, Invariant);

        // ChangeType on double to an integral type rounds to even and throws on overflow; TryStep
        // pre-rounds and clamps to avoid both.
        return Convert.ChangeType(value, targetType, Invariant)
            ?? throw new InvalidCastException($"Cannot convert '{value}' to {targetType.Name}.");
    }

    /// <summary>Choice list from a BepInEx.Configuration.AcceptableValueList, if any.</summary>
    private static bool TryGetAcceptableList(AcceptableValueBase? acceptable, out object[] values)
    {
        values = Array.Empty<object>();
        if (acceptable is null)
            return false;

        var type = acceptable.GetType();
        // Only the closed generic AcceptableValueList counts; subclasses of it are not recognised.
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(AcceptableValueList<>))
            return false;

        if (type.GetProperty("AcceptableValues")?.GetValue(acceptable) is not Array array || array.Length == 0)
            return false;

        values = array.Cast<object>().ToArray();
        return true;
    }

    /// <summary>Numeric bounds of an AcceptableValueRange, if any.</summary>
    private static bool TryGetRange(AcceptableValueBase? acceptable, out double min, out double max)
    {
        min = 0d;
        max = 0d;
        if (acceptable is null)
            return false;

        var type = acceptable.GetType();
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(AcceptableValueRange<>))
            return false;

        try
        {
            var minProp = type.GetProperty("MinValue");
            var maxProp = type.GetProperty("MaxValue");
            if (minProp is null || maxProp is null)
                return false;

            min = Convert.ToDouble(minProp.GetValue(acceptable), Invariant);
            max = Convert.ToDouble(maxProp.GetValue(acceptable), Invariant);
            // Inverted, equal or infinite bounds are reported as no range, so the entry gets the
            // plain stepper.
            return double.IsFinite(min) && double.IsFinite(max) && max > min;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Step of 1 for whole types; otherwise one tenth of the default's order of magnitude.</summary>
    private static double ComputeStep(Type type, object? defaultValue)
    {
        if (IsIntegral(type))
            return 1d;

        var magnitude = Math.Abs(ToDouble(defaultValue, 0d));
        if (!double.IsFinite(magnitude) || magnitude <= 0d)
            magnitude = 1d;

        // Step is a tenth of the default's decade: default 250 gives exponent 2 and step 10;
        // default 0.05 gives exponent -2 and step 0.001; default 0 uses 1 and gives 0.1.
        var exponent = Math.Floor(Math.Log10(magnitude));
        // The clamp keeps tiny or huge defaults to a step between 0.0001 and one million.
        return Math.Clamp(Math.Pow(10d, exponent - 1d), 0.0001d, 1_000_000d);
    }

    private static bool IsIntegral(Type type)
    {
        return type == typeof(byte) || type == typeof(sbyte) ||
               type == typeof(short) || type == typeof(ushort) ||
               type == typeof(int) || type == typeof(uint) ||
               type == typeof(long) || type == typeof(ulong);
    }

    private static double ClampIntegral(Type type, double value)
    {
        if (type == typeof(byte)) return Math.Clamp(value, byte.MinValue, byte.MaxValue);
        if (type == typeof(sbyte)) return Math.Clamp(value, sbyte.MinValue, sbyte.MaxValue);
        if (type == typeof(short)) return Math.Clamp(value, short.MinValue, short.MaxValue);
        if (type == typeof(ushort)) return Math.Clamp(value, ushort.MinValue, ushort.MaxValue);
        // Bounds are doubles, so for long and ulong the maximum rounds up to 2^63 or 2^64 and
        // Convert can still overflow at the top.
        if (type == typeof(int)) return Math.Clamp(value, int.MinValue, int.MaxValue);
        if (type == typeof(uint)) return Math.Clamp(value, uint.MinValue, uint.MaxValue);
        if (type == typeof(long)) return Math.Clamp(value, long.MinValue, long.MaxValue);
        if (type == typeof(ulong)) return Math.Clamp(value, ulong.MinValue, ulong.MaxValue);
        return value;
    }

    private static double ToDouble(object? value, double fallback)
    {
        if (value is null)
            return fallback;

        try
        {
            // Types that are not IConvertible, such as vectors, read as the fallback value.
            return value is IConvertible convertible
                ? convertible.ToDouble(Invariant)
                : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>Human string for one acceptable value (enums by name, everything else invariant).</summary>
    private static string FormatChoice(object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        bool flag => flag ? "True" : "False",
        Enum enumValue => enumValue.ToString(),
        IFormattable number => number.ToString(null, Invariant) ?? string.Empty,
        _ => value.ToString() ?? string.Empty,
    };

    private static string FormatNumber(double value) => value.ToString("0.######", Invariant);
}
