/*
 * The basic per-application limit and its store. A LimitRule caps one executable's download and
 * upload in Kbit/s, 0 meaning unlimited; RuleStore keeps them by path, ignoring case, in one JSON
 * file under AppData.Root and refuses rates that ValidRate rejects.
 */
namespace ArusLimit;

/// <summary>Doubles as the index into RateUnits.Labels.</summary>
internal enum RateUnit { Auto, Bit, Kbit, Mbit, Gbit }

internal sealed record LimitRule(string Path, double DownloadKbps, double UploadKbps, bool Enabled)
{
    /// <summary>The limit for one direction, or 0 (unlimited) when the rule is disabled.</summary>
    public double Rate(bool outbound) => !Enabled ? 0 : outbound ? UploadKbps : DownloadKbps;

    /// <summary>Finite and from 0 to 100,000,000 Kbit/s (100 Gbit/s).</summary>
    public static bool ValidRate(double kbps) => double.IsFinite(kbps) && kbps >= 0 && kbps <= 100_000_000;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Path) || !ValidRate(DownloadKbps) || !ValidRate(UploadKbps))
            throw new ArgumentException("Invalid application limit: " + Path);
    }
}

internal sealed class RuleStore
{
    private readonly string file;
    public Dictionary<string, LimitRule> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public RuleStore(string? file = null) => this.file = file ?? Path.Combine(AppData.Root, "rules.json");

    /// <summary>Replaces the rules with the file's only when every saved rule is valid.</summary>
    public void Load()
    {
        var loaded = AppData.Read(file, new List<LimitRule>());
        foreach (var rule in loaded) rule.Validate();
        Rules.Clear();
        foreach (var rule in loaded) Rules[rule.Path] = rule;
    }

    public void Save()
    {
        foreach (var rule in Rules.Values) rule.Validate();
        AppData.Write(file, Rules.Values.ToList());
    }
}
