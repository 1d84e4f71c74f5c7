/*
 * Holds a fixed palette of accent colours and applies one by writing four brush keys into the
 * application's resources. An id is resolved case-insensitively, and a null or unknown id falls
 * back to the first entry. ReadStored takes the id from the current user's registry and returns
 * null on any failure, which then resolves to the default. The derived entries are computed once,
 * when the palette is built, by converting the accent to HSL and back.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
namespace dotnet_codex_bootstrapper.Services;

// One entry in the shared palette.
public sealed record AccentOption(string Id, string Name, Color Accent, Color Surface, Color Border, Color Strong);

// The shared accent palette. Coral's border and strong colors are pinned
// exactly; the others are derived from their accent through HSL.
public static class AccentTheme
{
    public const string DefaultId = "coral";
    public const string RegistryPath = @"Software\Codex\UI";
    public const string RegistryValue = "Accent";

    public static event Action? Changed;

    /// <summary>
    /// The first entry is the fallback for Resolve and the starting value of Current, so its
    /// position matters.
    /// </summary>
    public static IReadOnlyList<AccentOption> Palette { get; } =
    [
        new("coral", "Coral", Color.FromRgb(0xF1, 0x80, 0x81), Color.FromRgb(0x4A, 0x28, 0x2C), Color.FromRgb(0x5E, 0x32, 0x38), Color.FromRgb(0xE4, 0x6D, 0x67)),
        Derive("violet", "Violet", "#9C8CF0"),
        Derive("mint", "Mint", "#6CC4A8"),
        Derive("teal", "Teal", "#4FC8C0"),
        Derive("amber", "Amber", "#E8B06A"),
        Derive("sky", "Sky", "#6CB4F0"),
        Derive("rose", "Rose", "#E87AA8"),
    ];

    public static AccentOption Current { get; private set; } = Palette[0];

    /// <summary>
    /// For example, "MINT" returns the mint entry, while null or "unknown" returns the first entry.
    /// </summary>
    public static AccentOption Resolve(string? Id) =>
        Palette.FirstOrDefault(Option => string.Equals(Option.Id, Id, StringComparison.OrdinalIgnoreCase))
            ?? Palette[0];

    /// <summary>
    /// A missing key, a value that is not a string, or any exception while reading all return null.
    /// </summary>
    public static string? ReadStored(string KeyPath = RegistryPath)
    {
        try
        {
            using var Key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return Key?.GetValue(RegistryValue) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Changed fires only after all four keys are written, so listeners see a complete set.
    /// </summary>
    public static void Apply(string? Id)
    {
        var Option = Resolve(Id);
        Current = Option;
        Set("Page.Accent", Option.Accent);
        Set("Page.AccentSurface", Option.Surface);
        Set("Page.AccentBorder", Option.Border);
        Set("Page.AccentStrong", Option.Strong);
        Changed?.Invoke();
    }

    // Mutates the brush when it is an unfrozen resource; otherwise replaces
    // the key. A frozen brush cannot change, and a shared resource set can be
    // frozen, so this must handle both paths.
    private static void Set(string Key, Color Value)
    {
        // Without an application or its resources, the call does nothing.
        if (Application.Current?.Resources is not { } Resources) return;
        if (Resources[Key] is SolidColorBrush Brush && !Brush.IsFrozen)
        {
            Brush.Color = Value;
            return;
        }
        Replace(Resources, Key, new SolidColorBrush(Value));
    }

    /// <summary>
    /// Searches the top-level dictionary first, then merged dictionaries depth-first, and stops at
    /// the first match; a key found nowhere is not added, and Set ignores the false result.
    /// </summary>
    private static bool Replace(ResourceDictionary Dictionary, string Key, SolidColorBrush Brush)
    {
        if (Dictionary.Contains(Key))
        {
            Dictionary[Key] = Brush;
            return true;
        }
        return Dictionary.MergedDictionaries.Any(Merged => Replace(Merged, Key, Brush));
    }

    private static AccentOption Derive(string Id, string Name, string Hex)
    {
        // Surface and Border keep only the accent's hue, at saturation 0.30 and lightness 0.22 and
        // 0.28; Strong keeps hue and saturation, with lightness lowered by 0.08 and not below 0.
        var Accent = (Color)ColorConverter.ConvertFromString(Hex);
        var (Hue, Saturation, Lightness) = ToHsl(Accent);
        return new AccentOption(Id, Name, Accent, FromHsl(Hue, 0.30, 0.22), FromHsl(Hue, 0.30, 0.28), FromHsl(Hue, Saturation, Math.Max(0, Lightness - 0.08)));
    }

    private static (double H, double S, double L) ToHsl(Color Value)
    {
        // All three results are in 0..1, with hue as a fraction of a turn; for example, pure red
        // gives Max 1, Min 0, L 0.5, S 1 and H 0, and any grey has Delta 0, so H and S stay 0.
        double R = Value.R / 255.0, G = Value.G / 255.0, B = Value.B / 255.0;
        var Max = Math.Max(R, Math.Max(G, B));
        var Min = Math.Min(R, Math.Min(G, B));
        var L = (Max + Min) / 2;
        double H = 0, S = 0;
        var Delta = Max - Min;
        if (Delta > 0)
        {
            S = L > 0.5 ? Delta / (2 - Max - Min) : Delta / (Max + Min);
            // Adding 6 when red is largest keeps the hue non-negative before it is divided by 6.
            H = Max == R ? (G - B) / Delta + (G < B ? 6 : 0)
                : Max == G ? (B - R) / Delta + 2
                : (R - G) / Delta + 4;
            H /= 6;
        }
        return (H, S, L);
    }

    private static Color FromHsl(double H, double S, double L)
    {
        static double Hue(double P, double Q, double T)
        {
            // H ± 1/3 lies between -1/3 and 4/3, so a single step of wrapping brings T into 0..1.
            if (T < 0) T++;
            if (T > 1) T--;
            if (T < 1.0 / 6) return P + (Q - P) * 6 * T;
            if (T < 1.0 / 2) return Q;
            if (T < 2.0 / 3) return P + (Q - P) * (2.0 / 3 - T) * 6;
            return P;
        }

        double R, G, B;
        if (S == 0)
        {
            B = L; G = L; R = L;
        }
        else
        {
            var Q = L < 0.5 ? L * (1 + S) : L + S - L * S;
            var P = 2 * L - Q;
            R = Hue(P, Q, H + 1.0 / 3);
            G = Hue(P, Q, H);
            B = Hue(P, Q, H - 1.0 / 3);
        }
        // The channels stay within 0..1, so after rounding the byte casts never go past 255.
        return Color.FromRgb((byte)Math.Round(R * 255), (byte)Math.Round(G * 255), (byte)Math.Round(B * 255));
    }
}
