using System.Windows;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// Decides whether animations run: an explicit override or the system setting.
/// </summary>
public static class MotionPolicy
{
    /// <summary>Overrides the system animation setting.</summary>
    public static bool? Override { get; set; }

    /// <summary>
    /// A set Override always wins. When it is null, the system setting is read again on every
    /// access.
    /// </summary>
    public static bool Enabled => Override ?? SystemAnimationsEnabled();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint Action, uint Param, out int Value, uint Flags);

    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    /// <summary>The system setting is read afresh, since the user may switch it at any time.</summary>
    private static bool SystemAnimationsEnabled()
    {
        try
        {
            // A nonzero value means animations are on. If the call returns false, the WPF value is
            // used.
            if (SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out int Enabled, 0))
                return Enabled != 0;
        }
        catch (Exception)
        {
            // If the call fails, the value WPF reports is used.
        }
        return SystemParameters.ClientAreaAnimation;
    }
}

/// <summary>
/// Animation durations, which are zero while animations are off.
/// </summary>
public static class MotionDurations
{
    /// <summary>
    /// Each read re-checks Enabled. A zero duration makes an animation jump straight to its end
    /// value.
    /// </summary>
    public static Duration Fast => MotionPolicy.Enabled ? new(TimeSpan.FromMilliseconds(120)) : new(TimeSpan.Zero);
    public static Duration Normal => MotionPolicy.Enabled ? new(TimeSpan.FromMilliseconds(180)) : new(TimeSpan.Zero);
    public static Duration Sweep => MotionPolicy.Enabled ? new(TimeSpan.FromMilliseconds(1100)) : new(TimeSpan.Zero);
}
