/*
 * Paints a clipped base fill and five concentric circles centered just below the bottom edge,
 * choosing one of two six-brush palettes by the verified flag. SetPhase stores the phase and
 * restarts a stopwatch. UpdateMotion runs on load, visibility and activation changes and every 40
 * ms tick, and decides both whether the timer keeps running and the time the circles oscillate by.
 */
using System.Windows;
using System.Windows.Media;

namespace Jaldatra.Desktop;

internal sealed class HomeWaveField : FrameworkElement
{
    /// <summary>
    /// Index 0 fills the background and indices 1–5 become ever smaller circles drawn on top, so
    /// later brushes cover earlier ones.
    /// </summary>
    private static readonly Brush[] Idle = Palette("#F7EEE6", "#F1E4D8", "#EBD9C9", "#E3CBB9", "#DBBDAB", "#CFAD9A");
    private static readonly Brush[] Verified = Palette("#E0EEE4", "#CEE5D5", "#B5D7C2", "#96C5A6", "#77B292", "#539B7D");
    private readonly System.Diagnostics.Stopwatch phaseTime = new();
    private readonly System.Windows.Threading.DispatcherTimer frames = new() { Interval = TimeSpan.FromSeconds(.04) };
    private bool verified;
    private bool transitioning;
    private double seconds;
    private Window? owner;

    public HomeWaveField()
    {
        frames.Tick += (_, _) => UpdateMotion();
        IsVisibleChanged += (_, _) => UpdateMotion();
        Loaded += (_, _) =>
        {
            owner = Window.GetWindow(this);
            if (owner is not null)
            {
                owner.Activated += ActivationChanged;
                owner.Deactivated += ActivationChanged;
            }
            UpdateMotion();
        };
        Unloaded += (_, _) =>
        {
            if (owner is not null)
            {
                owner.Activated -= ActivationChanged;
                owner.Deactivated -= ActivationChanged;
            }
            owner = null;
            frames.Stop();
        };
    }

    public void SetPhase(bool value, bool moving)
    {
        // Repeated identical calls return here so the stopwatch is not restarted, which would
        // replay the post-verification loop.
        if (verified == value && transitioning == moving)
            return;
        verified = value;
        transitioning = moving;
        phaseTime.Restart();
        UpdateMotion();
    }

    private void ActivationChanged(object? sender, EventArgs e) => UpdateMotion();

    private void UpdateMotion()
    {
        var elapsed = phaseTime.Elapsed.TotalSeconds;
        // 9.6 s is two full cycles at the verified 4.8 s period, so drift is back at zero when
        // motion stops and the circles do not jump.
        var active = IsVisible && owner?.IsActive == true
            && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast
            // Each verification gets its showcase loop; continuous motion is unnecessary work.
            && (transitioning || (verified && elapsed < 9.6));
        // With seconds at 0, sin(-phase) + sin(phase) cancels, so resting circles sit exactly at
        // their base radii.
        seconds = active ? elapsed : 0;
        frames.IsEnabled = active;
        InvalidateVisual();
    }

    private static Brush[] Palette(params string[] colors)
        => [.. colors.Select(color =>
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return (Brush)brush;
        })];

    protected override void OnRender(DrawingContext context)
    {
        var bounds = new Rect(RenderSize);
        var layers = verified ? Verified : Idle;
        context.PushClip(new RectangleGeometry(bounds));
        context.DrawRectangle(layers[0], null, bounds);
        // For a 400×300 area, size = max(495, 232) = 495.
        var size = Math.Max(bounds.Height * 1.65, bounds.Width * .58);
        var center = new Point(bounds.Width / 2, bounds.Height + 2);
        for (var i = 1; i < layers.Length; i++)
        {
            var phase = i * .72;
            var speed = verified ? 4.8 : 2.4;
            var drift = .028 * size * (Math.Sin(seconds / speed * Math.PI * 2 - phase) + Math.Sin(phase));
            // Each ring shrinks by 17.6% of size, so i = 5 gets 0.296 × size, and drift swings it
            // by at most about ±0.056 × size.
            var radius = size * (1 - (i - 1) * .176) + drift;
            context.DrawEllipse(layers[i], null, center, radius, radius);
        }
        context.Pop();
    }
}
