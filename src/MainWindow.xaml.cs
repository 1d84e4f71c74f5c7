/*
 * Binds the window to a BootstrapperViewModel and turns each Snapshot change into visual effects:
 * fades for changed text, a tweened progress bar, a looping sweep while progress is indeterminate,
 * and a delayed close once exit is requested. The last presented snapshot is kept in Previous so
 * Present can compare old and new. The demo bar appears only when a DemoController is passed in,
 * and its buttons step the scenario before restarting the model. On close, the handler is
 * detached, the timer and every animation are stopped, and the model is disposed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;
using dotnet_codex_bootstrapper.Services;
namespace dotnet_codex_bootstrapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// The ribbon starts at -SweepWidth so it begins fully off the left edge, and the same width is
    /// used to centre it when motion is off.
    /// </summary>
    private const double SweepWidth = 90;
    /// <summary>
    /// Used when the bar has not been laid out yet and reports an ActualWidth of 0.
    /// </summary>
    private const double FallbackTrackWidth = 380;
    private readonly BootstrapperViewModel Model;
    private readonly DemoController? Demo;
    /// <summary>
    /// Compared against each new snapshot so fades run only for text that actually changed.
    /// </summary>
    private BootstrapperSnapshot Previous = BootstrapperSnapshot.Initial;
    /// <summary>
    /// Keeps ShowSweep from restarting the endless animation on every indeterminate snapshot.
    /// </summary>
    private bool SweepRunning;
    /// <summary>
    /// Non-null once a close is scheduled; CloseSoon relies on this to schedule only one close.
    /// </summary>
    private DispatcherTimer? ExitTimer;

    /// <summary>
    /// Uses the default demo scenarios with no DemoController, so the demo bar stays hidden.
    /// </summary>
    public MainWindow() : this(new BootstrapperViewModel(() => new DemoBootstrapperFlow(DemoScenarios.Default, null))) { }

    public MainWindow(BootstrapperViewModel Model, DemoController? Demo = null)
    {
        this.Model = Model;
        this.Demo = Demo;
        InitializeComponent();
        DataContext = Model;
        if (Demo is not null)
        {
            DemoBar.DataContext = Demo;
            DemoBar.Visibility = Visibility.Visible;
        }
        Model.PropertyChanged += OnModelChanged;
        // The first Present runs with Initial true, so nothing fades in; changes raised before
        // loading are ignored by OnModelChanged and are covered by this call.
        Loaded += (_, _) => Present(Model.Snapshot, Initial: true);
        // The stored accent is read again on every activation, so a value changed in the registry
        // while the window was inactive is applied.
        Activated += (_, _) => AccentTheme.Apply(AccentTheme.ReadStored());
        Closed += OnClosed;
    }

    private void OnModelChanged(object? Sender, System.ComponentModel.PropertyChangedEventArgs E)
    {
        if (E.PropertyName == nameof(BootstrapperViewModel.Snapshot) && IsLoaded)
            Present(Model.Snapshot, Initial: false);
    }

    // Decides what a snapshot change means for the animation layer: a new
    // file, a percentage move, the transition to indeterminate, or a pending
    // exit. Every effect is skipped under reduced motion.
    private void Present(BootstrapperSnapshot Next, bool Initial)
    {
        var Prev = Previous;
        Previous = Next;
        // A change to either text fades both, each from 0.35 opacity back to 1.
        if (!Initial && (Prev.Title != Next.Title || Prev.Description != Next.Description))
        {
            Fade(TitleText, 0.35, MotionDurations.Normal);
            Fade(DescriptionText, 0.35, MotionDurations.Normal);
        }
        if (!Initial && Prev.CurrentFile != Next.CurrentFile)
            Fade(FileText, 0.55, MotionDurations.Fast);
        ShowProgress(Next);
        ShowSweep(Next.IsIndeterminate);
        if (Next.ExitRequested)
            CloseSoon();
    }

    private void CloseSoon()
    {
        // Repeated ExitRequested snapshots leave the first timer running instead of restarting it.
        if (ExitTimer is not null) return;
        ExitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MotionPolicy.Enabled ? 1100 : 300) };
        // Stopping before Close keeps the timer from ticking a second time.
        ExitTimer.Tick += (_, _) => { ExitTimer.Stop(); Close(); };
        ExitTimer.Start();
    }

    private static void Fade(UIElement Target, double From, Duration Length)
    {
        if (!MotionPolicy.Enabled) return;
        Target.BeginAnimation(OpacityProperty, new DoubleAnimation(From, 1, Length));
    }

    // Determinate: the bar tweens to the published percentage rather than
    // jumping. The undershoot guard (backwards by more than a percent) is for
    // a retry restarting from zero -- never animate backwards. While
    // indeterminate the bar shows no percentage.
    private void ShowProgress(BootstrapperSnapshot Next)
    {
        if (Next.IsIndeterminate)
        {
            // The running animation is removed first, because an active animation overrides a
            // locally set Value.
            Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            Bar.Value = 0;
            return;
        }
        var Target = Next.ProgressValue;
        // A backward step of up to one point still tweens; for example, with the bar at 40, a
        // target of 39.5 animates, while a target of 10 jumps at once.
        if (!MotionPolicy.Enabled || Target < Bar.Value - 1)
        {
            Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
            Bar.Value = Target;
            return;
        }
        // Only the end value is given, so the tween starts from the current animated value and a
        // tween already in flight carries on smoothly.
        Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new DoubleAnimation(Target, MotionDurations.Fast));
    }

    // The ribbon sweeps end to end while indeterminate.
    private void ShowSweep(bool On)
    {
        // The template is applied so the named part can be found even before the first render; if
        // the part is missing, the sweep is skipped.
        Bar.ApplyTemplate();
        if (Bar.Template.FindName("SweepShift", Bar) is not TranslateTransform Shift) return;
        var Track = Bar.ActualWidth > 0 ? Bar.ActualWidth : FallbackTrackWidth;
        if (!On)
        {
            Shift.BeginAnimation(TranslateTransform.XProperty, null);
            Shift.X = -SweepWidth;
            SweepRunning = false;
            return;
        }
        if (!MotionPolicy.Enabled)
        {
            Shift.BeginAnimation(TranslateTransform.XProperty, null);
            // With motion off, the ribbon is parked in the centre: a 380 track gives (380 - 90) /
            // 2 = 145.
            Shift.X = (Track - SweepWidth) / 2;
            SweepRunning = false;
            return;
        }
        if (SweepRunning) return; // already running -- never restart the sweep
        SweepRunning = true;
        // Moves from just off the left edge to the track's right end, eased at both ends and
        // repeated forever; the track width is taken once, when the sweep starts.
        Shift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-SweepWidth, Track, MotionDurations.Sweep)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
    }

    /// <summary>
    /// The handler is detached first so no later snapshot reaches Present, and the model is
    /// disposed only after every animation is cleared.
    /// </summary>
    private void OnClosed(object? Sender, EventArgs E)
    {
        Model.PropertyChanged -= OnModelChanged;
        ExitTimer?.Stop();
        Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
        ShowSweep(false);
        TitleText.BeginAnimation(OpacityProperty, null);
        DescriptionText.BeginAnimation(OpacityProperty, null);
        FileText.BeginAnimation(OpacityProperty, null);
        Model.Dispose();
    }

    private void Minimize_Click(object Sender, RoutedEventArgs E) => WindowState = WindowState.Minimized;
    private void Close_Click(object Sender, RoutedEventArgs E) => Close();

    /// <summary>
    /// Without a controller this click only restarts the model.
    /// </summary>
    private void PreviousScenario_Click(object Sender, RoutedEventArgs E)
    {
        Demo?.Previous();
        Model.Restart();
    }

    private void NextScenario_Click(object Sender, RoutedEventArgs E)
    {
        Demo?.Next();
        Model.Restart();
    }

    private void Replay_Click(object Sender, RoutedEventArgs E) => Model.Restart();
}
