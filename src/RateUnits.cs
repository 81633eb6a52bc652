/*
 * Rates are always kept as Kbit/s doubles, and these helpers only change how they are shown and
 * typed. The unit preference lives in a per-user text file. Display helpers pick a unit, scale the
 * value and append its label. TryParse reverses this, so the PropertyGrid converter and the
 * RateInput control both round-trip through Kbit/s. A RateUnit value doubles as its index into
 * Labels, with Auto at 0 and bit/s to Gbit/s at 1–4.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;

namespace ArusLimit;

/// <summary>Display unit used for every transfer-rate value.</summary>
internal static class RateUnits
{
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ArusLimit", "rate-unit.txt");
    /// <summary>Auto chooses bit/s, Kbit/s, Mbit/s, or Gbit/s based on the value.</summary>
    public static readonly string[] Labels = ["Auto bit", "bit/s", "Kbit/s", "Mbit/s", "Gbit/s"];
    /// <summary>
    /// Read once when the type is first used; after that, only Save changes it.
    /// </summary>
    public static RateUnit Current { get; private set; } = Load();

    private static RateUnit Load()
    {
        try
        {
            // Enum.TryParse also accepts numeric text, so IsDefined rejects out-of-range numbers.
            // A missing file raises an IOException, and any failure falls back to Auto.
            return Enum.TryParse(File.ReadAllText(PreferencePath), out RateUnit unit) &&
                Enum.IsDefined(unit)
                ? unit
                : RateUnit.Auto;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return RateUnit.Auto; }
    }

    public static void Save(RateUnit unit)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
        // The file is written before Current is updated, so if the write fails the in-memory unit
        // stays as it was.
        File.WriteAllText(PreferencePath, unit.ToString());
        Current = unit;
    }

    /// <summary>
    /// Auto picks a unit by magnitude. For example, 2500 resolves to Mbit, 0.5 resolves to Bit, and
    /// 0 resolves to Bit.
    /// </summary>
    public static RateUnit Resolve(double kbps, RateUnit unit) => unit != RateUnit.Auto ? unit :
        Math.Abs(kbps) >= 1_000_000 ? RateUnit.Gbit :
        Math.Abs(kbps) >= 1_000 ? RateUnit.Mbit :
        Math.Abs(kbps) >= 1 ? RateUnit.Kbit : RateUnit.Bit;

    /// <summary>Number of Kbit/s contained in one displayed unit.</summary>
    public static decimal Factor(RateUnit unit) => unit switch
    {
        RateUnit.Bit => 0.001m,
        RateUnit.Kbit => 1m,
        RateUnit.Mbit => 1_000m,
        RateUnit.Gbit => 1_000_000m,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>Formats a stored Kbit/s value without changing its underlying units.</summary>
    public static string Number(double kbps, RateUnit unit)
    {
        double number = kbps / (double)Factor(unit);
        // Values of at least 0.01 get two decimals. Smaller values get up to nine decimals, so
        // 0.005 shows as "0.005", and anything below 1E-09 switches to scientific notation.
        var format = Math.Abs(number) >= 0.01 || number == 0 ? "0.##" :
            Math.Abs(number) >= 1E-09 ? "0.#########" : "0.##E+0";
        return number.ToString(format, CultureInfo.CurrentCulture);
    }

    /// <summary>Formats a stored Kbit/s value for display.</summary>
    public static string Format(double kbps, RateUnit? unit = null)
    {
        var resolved = Resolve(kbps, unit ?? Current);
        return Number(kbps, resolved) + " " + Labels[(int)resolved];
    }

    /// <summary>Formats a rate limit, using Unlimited for a zero value.</summary>
    public static string Limit(double kbps) => kbps == 0 ? "Unlimited" : Format(kbps);

    /// <summary>Formats a value as a compact rounded rate for the tree.</summary>
    public static string Compact(double kbps)
    {
        var unit = Resolve(kbps, Current);
        var number = kbps / (double)Factor(unit);
        // Positive values under 0.01 of the chosen unit show as "<0.01" instead of rounding to 0.
        var text = number > 0 && number < .01 ? "<0.01" : number.ToString("0.##", CultureInfo.CurrentCulture);
        return text + " " + Labels[(int)unit];
    }

    /// <summary>Formats a stored Kbit/s value as editable exact decimal text.</summary>
    public static string Editable(double kbps, RateUnit? unit = null, CultureInfo? culture = null)
    {
        var resolved = Resolve(kbps, unit ?? Current);
        // Decimal division keeps the exact digits for editing, where double formatting could show
        // rounding noise.
        var number = (decimal)kbps / Factor(resolved);
        return number.ToString("G", culture ?? CultureInfo.CurrentCulture) + " " + Labels[(int)resolved];
    }

    public static bool TryParse(string? text, out double kbps, CultureInfo? culture = null)
    {
        kbps = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        // Text without a unit suffix is read in the current unit, or in Kbit/s when the unit is
        // Auto.
        var unit = Current == RateUnit.Auto ? RateUnit.Kbit : Current;
        // Suffixes are checked from Gbit/s down to bit/s, skipping Auto. Since "bit/s" ends every
        // other label, checking it last stops "5 Kbit/s" being read as bit/s.
        for (var candidate = Labels.Length - 1; candidate >= 1; candidate--)
        {
            var suffix = Labels[candidate];
            if (!text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            unit = (RateUnit)candidate;
            text = text[..^suffix.Length].Trim();
            break;
        }
        if (!double.TryParse(text, NumberStyles.Float,
            culture ?? CultureInfo.CurrentCulture, out var number)) return false;
        kbps = number * (double)Factor(unit);
        // kbps is already set even when the range check fails. For example, "5 Mbit/s" gives 5 ×
        // 1000 = 5000.
        return LimitRule.ValidRate(kbps);
    }
}

/// <summary>PropertyGrid converter for editing rates in a selected unit.</summary>
internal sealed class RateUnitConverter : DoubleConverter
{
    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string text)
        {
            return RateUnits.TryParse(text, out var kbps, culture) ? kbps :
                throw new FormatException("Gunakan angka dengan bit/s, Kbit/s, Mbit/s, atau Gbit/s.");
        }
        return base.ConvertFrom(context, culture, value);
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture,
        object? value, Type destinationType) => destinationType == typeof(string) && value is double kbps
            ? RateUnits.Editable(kbps, culture: culture)
            : base.ConvertTo(context, culture, value, destinationType);
}

/// <summary>Editable rate control with a unit selector.</summary>
internal sealed class RateInput : UserControl
{
    private RateUnit unit;
    private readonly NumericUpDown number = new()
    {
        DecimalPlaces = 9, ThousandsSeparator = true, Dock = DockStyle.Fill
    };
    private readonly ComboBox units = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Right, Width = 96
    };

    /// <summary>
    /// The control's value is converted back to Kbit/s using whichever unit is selected now.
    /// </summary>
    public double Kbps => (double)(number.Value * RateUnits.Factor(unit));

    public RateInput(double kbps)
    {
        Height = 28;
        unit = RateUnits.Resolve(kbps, RateUnits.Current);
        // Auto is left out of the list, so list positions are enum values minus one.
        units.Items.AddRange(RateUnits.Labels.Skip(1).Cast<object>().ToArray());
        units.SelectedIndex = (int)unit - 1;
        Controls.Add(number);
        Controls.Add(units);
        SetRate((decimal)kbps);
        // The handler is attached after the initial selection, so setting up the control does not
        // trigger a conversion.
        units.SelectedIndexChanged += (_, _) =>
        {
            // The rate is captured in the old unit before switching, so the rate is kept. For
            // example, 1.5 Mbit/s becomes 1500 Kbit/s.
            var currentKbps = number.Value * RateUnits.Factor(unit);
            unit = (RateUnit)(units.SelectedIndex + 1);
            SetRate(currentKbps);
        };
    }

    private void SetRate(decimal kbps)
    {
        var factor = RateUnits.Factor(unit);
        // The decimal places keep the smallest step at one bit/s in every unit. For example, 3
        // decimals of Kbit/s is 0.001 Kbit/s.
        number.DecimalPlaces = unit switch
        {
            RateUnit.Bit => 0, RateUnit.Kbit => 3, RateUnit.Mbit => 6, _ => 9
        };
        // The ceiling is 100,000,000 Kbit/s (100 Gbit/s) whichever unit is shown, and larger
        // inputs are clamped to it.
        number.Maximum = 100_000_000 / factor;
        number.Increment = 1;
        number.Value = Math.Min(number.Maximum, kbps / factor);
    }
}
