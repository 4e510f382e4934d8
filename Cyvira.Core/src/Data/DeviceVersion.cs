/*
 * Represents a device version. The base type keeps only the original text and fails every AtLeast
 * check. ModernDeviceVersion adds the parsed parts and compares them in order. The Is6VPlus,
 * Is8VPlus and Is10VPlus shortcuts call the virtual AtLeast, so they are false on the base type.
 */
using System.Collections.Immutable;
using Cyvira.Core.Util;

namespace Cyvira.Core.Data;

public class DeviceVersion : Structural {
    public DeviceVersion(string original) {
        Original = original;
    }

    public string Original { get; }
    public virtual bool IsModern => false;
    public bool Is6VPlus => AtLeast(6);
    public bool Is8VPlus => AtLeast(8);
    public bool Is10VPlus => AtLeast(10);

    /// <summary>
    /// Lowercasing means base versions that differ only in case share a structure.
    /// </summary>
    public override object Structure => Original.ToLower();

    public virtual bool AtLeast(int major, int minor = 0, int build = 0) {
        return false;
    }
}

public class ModernDeviceVersion : DeviceVersion {
    public ModernDeviceVersion(
        string original,
        int major,
        int minor,
        Option<int> build,
        Option<string> internalBuild,
        Option<string> boardRev,
        ImmutableList<string> adders) : base(original) {
        Major = major;
        Minor = minor;
        Build = build;
        InternalBuild = internalBuild;
        BoardRev = boardRev.Or(() => "R22");
        Adders = adders;
    }

    public int Major { get; }
    public int Minor { get; }
    public Option<int> Build { get; }
    public Option<string> InternalBuild { get; }
    public string BoardRev { get; }
    public ImmutableList<string> Adders { get; }

    public override bool IsModern => true;

    public override object Structure =>
        (Major, Minor, Build, InternalBuild, BoardRev, Adders.Structural());

    // "Internal beta"s have versions like x.x.x.A or x.x.x.B (build == x).
    public override bool AtLeast(int major, int minor = 0, int build = 0) {
        if (Major > major) {
            return true;
        }
        if (Major == major) {
            if (Minor > minor) {
                return true;
            }
            if (Minor == minor) {
                // A missing build counts as 0, so 5.2 checked with AtLeast(5, 2) reaches the tie
                // branch.
                var ownBuild = Build.Or(() => 0);
                if (ownBuild > build) {
                    return true;
                }
                if (ownBuild  == build) {
                    // On an exact tie, the check passes only with no internal build or with A or
                    // B. For example, 8.0.0 with internal build C fails AtLeast(8).
                    return !InternalBuild.HasValue(out var internalBuild) || internalBuild is "A" or "B";
                }
            }
        }
        return false;
    }
}
