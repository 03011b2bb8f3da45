/*
 * Draws one of 49 bundled JPEG frames, scaled to cover the element and overlaid with the next
 * frame to blend fractional positions. Becoming visible loads the frames and starts a per-frame
 * CompositionTarget.Rendering handler; becoming hidden or unloaded stops it. Each frame, OnFrame
 * advances its own clock, eases a pointer lean toward the mouse's horizontal place in the window,
 * and turns sine and lean into a fractional frame index _at. OnRender reads only _at and whichever
 * frames are loaded, so drawing works while the rest of the frames are still being read.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pulse.Core;

namespace Pulse.App;

/// <summary>
/// Pulse's mark, turning: 49 still frames cycled by wall clock through a sine the pointer can lean, with a linear
/// blend between neighbouring frames. Stays on the middle frame when motion is off.
/// </summary>
public sealed class TurningMark : FrameworkElement
{
    private const int Count = 49;
    private const double Wide = 840, High = 960;

    private readonly ImageSource?[] _frames = new ImageSource[Count];
    /// <summary>
    /// _at starts at the middle frame, 24, and stays there while the handler never runs.
    /// </summary>
    private double _pointer, _at = 24;
    private TimeSpan _last, _time;
    private bool _running, _loading;

    public TurningMark()
    {
        // Load runs on every show but skips frames already read; Run follows visibility either
        // way.
        IsVisibleChanged += (_, _) => { if (IsVisible) Load(); Run(IsVisible); };
        Unloaded += (_, _) => Run(false);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    private async void Load()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            _frames[24] = Read(24);
            InvalidateVisual();
            // Frames are frozen in Read, so the ones created on the thread pool can be drawn on
            // the UI thread; each slot is filled once, and frame 24 is already there.
            await Task.Run(() => { for (var i = 0; i < Count; i++) _frames[i] ??= Read(i); }); InvalidateVisual();
        }
        catch (Exception ex) { Log.Warn("The turning logo could not be loaded.", ex); }
    }

    private static BitmapImage Read(int i)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri($"pack://application:,,,/Pulse;component/Assets/mark/{i:000}.jpg");
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void Run(bool on)
    {
        on &= Motion.Enabled; // a still frame when motion is off
        if (on == _running) return;
        _running = on;
        _last = default;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The first frame after starting counts as no time, and a gap longer than 0.1 s counts as
        // 0.1 s, so a stall does not make the pose jump.
        var dt = _last == default ? 0 : Math.Min((now - _last).TotalSeconds, 0.1);
        _last = now;
        _time += TimeSpan.FromSeconds(dt);

        var target = 0.0;
        if (Window.GetWindow(this) is { IsMouseOver: true } window && window.ActualWidth > 0)
            target = Math.Clamp(Mouse.GetPosition(window).X / window.ActualWidth * 2 - 1, -1, 1);
        // Exponential easing with rate 3 per second: at 60 fps (dt ≈ 0.0167) each frame closes
        // about 4.9% of the remaining gap.
        _pointer += (target - _pointer) * (1 - Math.Exp(-dt * 3));

        // The sine's period is 11 s. With both terms at +1 the value is 1, giving frame 48; with
        // both at -1 it is 0, giving frame 0; at rest it is 0.5, giving frame 24.
        var at = (0.6 * Math.Sin(_time.TotalSeconds * Math.Tau / 11) + 0.4 * _pointer) * 0.5 + 0.5;
        var frame = at * 48;
        // Redraw only when the pose has moved noticeably; time still advances every frame.
        if (Math.Abs(frame - _at) < 0.004) return;
        _at = frame;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // The scale is set by whichever dimension needs more, then enlarged by 1.2 and centred, so
        // the edges crop. Example: at 420×480 both ratios are 0.5, scale is 0.6, and the image is
        // 504×576 placed at (-42, -48).
        var scale = 1.2 * Math.Max(ActualWidth / Wide, ActualHeight / High);
        var rect = new Rect((ActualWidth - Wide * scale) / 2, (ActualHeight - High * scale) / 2,
                            Wide * scale, High * scale);

        var i = Math.Clamp((int)_at, 0, Count - 1);
        // While the other frames load, the middle frame stands in; until it exists, nothing is
        // drawn.
        var plate = _frames[i] ?? _frames[24];
        if (plate == null) return;
        dc.DrawImage(plate, rect);

        // Example: with _at = 12.3, frame 12 draws fully and frame 13 draws at 0.3 opacity; a
        // blend under 0.02 is skipped.
        var blend = _at - i;
        if (blend >= 0.02 && i + 1 < Count && _frames[i] != null && _frames[i + 1] is { } next)
        {
            dc.PushOpacity(blend);
            dc.DrawImage(next, rect);
            dc.Pop();
        }
    }
}
