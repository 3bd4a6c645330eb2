/*
 * Parses, orders and formats versions shaped major.minor.patch with an optional -alpha.N, -beta.N
 * or -rc.N suffix. Parse and ToString share one text form and the invariant culture, so a parsed
 * value prints back as its input. CompareTo orders by the three numbers, then stage, then stage
 * number, and NextForSelfTest yields a version that CompareTo ranks higher.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DrasaLin;

internal enum VoiceReleaseStage
{
    Alpha,
    Beta,
    ReleaseCandidate,
    Stable
}

internal readonly record struct VoiceProductVersion(int Major, int Minor, int Patch, VoiceReleaseStage Stage, int StageNumber) : IComparable<VoiceProductVersion>
{
    /// <summary>
    /// Leading zeros are rejected and a stage suffix must carry a number, so "1.2.3-beta.2" matches
    /// while "01.2.3" and "1.2.3-beta" fail; ExplicitCapture keeps only the named groups.
    /// </summary>
    private static readonly Regex Pattern = new("^(?<major>0|[1-9][0-9]*)\\.(?<minor>0|[1-9][0-9]*)\\.(?<patch>0|[1-9][0-9]*)(?:-(?<stage>alpha|beta|rc)\\.(?<number>0|[1-9][0-9]*))?$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    public static VoiceProductVersion Parse(string value)
    {
        var match = Pattern.Match(value);
        if (!match.Success)
            throw new InvalidDataException("Voice update version was invalid.");
        // An absent stage group reads as an empty string, which maps to Stable.
        var stage = match.Groups["stage"].Value switch
        {
            "alpha" => VoiceReleaseStage.Alpha,
            "beta" => VoiceReleaseStage.Beta,
            "rc" => VoiceReleaseStage.ReleaseCandidate,
            "" => VoiceReleaseStage.Stable,
            _ => throw new InvalidDataException("Voice update release stage was invalid.")
        };
        // Stable versions have no number group, so their StageNumber is fixed at 0.
        var number = stage == VoiceReleaseStage.Stable ? 0 : int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
        // Digit runs too large for int make int.Parse throw OverflowException.
        return new VoiceProductVersion(int.Parse(match.Groups["major"].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups["minor"].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups["patch"].Value, CultureInfo.InvariantCulture), stage, number);
    }

    public int CompareTo(VoiceProductVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison != 0) return comparison;
        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0) return comparison;
        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0) return comparison;
        // Stage order follows the enum declaration, Alpha < Beta < ReleaseCandidate < Stable, so
        // 1.0.0-rc.5 sorts before 1.0.0.
        comparison = Stage.CompareTo(other.Stage);
        if (comparison != 0) return comparison;
        // Two stable versions with equal numbers compare equal whatever StageNumber holds.
        return Stage == VoiceReleaseStage.Stable ? 0 : StageNumber.CompareTo(other.StageNumber);
    }

    public VoiceProductVersion NextForSelfTest()
    {
        // Prerelease stages only bump their number, e.g. 1.2.3-beta.2 becomes 1.2.3-beta.3; a
        // stable release moves to the next patch's first alpha, e.g. 1.2.3 becomes 1.2.4-alpha.1,
        // and checked arithmetic throws OverflowException at int.MaxValue.
        return Stage switch
        {
            VoiceReleaseStage.Alpha => this with { StageNumber = checked(StageNumber + 1) },
            VoiceReleaseStage.Beta => this with { StageNumber = checked(StageNumber + 1) },
            VoiceReleaseStage.ReleaseCandidate => this with { StageNumber = checked(StageNumber + 1) },
            VoiceReleaseStage.Stable => new VoiceProductVersion(Major, Minor, checked(Patch + 1), VoiceReleaseStage.Alpha, 1),
            _ => throw new InvalidOperationException("Voice update release stage was invalid.")
        };
    }

    public override string ToString()
    {
        var core = Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture) + "." + Patch.ToString(CultureInfo.InvariantCulture);
        return Stage switch
        {
            VoiceReleaseStage.Alpha => core + "-alpha." + StageNumber.ToString(CultureInfo.InvariantCulture),
            VoiceReleaseStage.Beta => core + "-beta." + StageNumber.ToString(CultureInfo.InvariantCulture),
            VoiceReleaseStage.ReleaseCandidate => core + "-rc." + StageNumber.ToString(CultureInfo.InvariantCulture),
            VoiceReleaseStage.Stable => core,
            _ => throw new InvalidOperationException("Voice update release stage was invalid.")
        };
    }
}
