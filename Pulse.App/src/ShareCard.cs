/*
 * Renders a 1200×630 image from ShareFacts: the passed count and sentence, one bar per TallyCell,
 * counts of fixes and settings turned on, and either the given link or a fixed address. The public
 * Draw paints into a DrawingVisual through the private Draw, renders that to a bitmap and returns
 * a frozen 24-bit copy. Write places each text line and returns its height, so the private Draw
 * can stack lines downward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pulse.Core;
using Brushes = System.Windows.Media.Brushes;

namespace Pulse.App;

/// <summary>
/// Draws the picture people share: how many checks passed, one bar per
/// check raised where it found something, what was fixed or switched on,
/// and where to get the program. 1200×630: the size chats draw a
/// preview at.
/// </summary>
public static class ShareCard
{
    private const int Width = 1200;
    private const int Height = 630;
    private const int Left = 72;

    /// <summary>The card's sentence as plain text.</summary>
    public static string Words(ShareFacts facts) =>
        L.F($"{facts.Passed} of {facts.Tally.Count} checks passed on my PC");

    /// <summary>The number, drawn at its own size.</summary>
    private static string Count(ShareFacts facts) =>
        L.F($"{facts.Passed} of {facts.Tally.Count}");

    #region Brushes-and-bitmap

    private static readonly System.Windows.Media.Brush Ground = Solid(6, 7, 8);
    private static readonly System.Windows.Media.Brush Ink = Solid(232, 234, 236);
    private static readonly System.Windows.Media.Brush Quiet = Solid(154, 164, 174);
    private static readonly System.Windows.Media.Brush Unlit = Solid(57, 66, 75);
    private static readonly System.Windows.Media.Brush Ice = Solid(127, 211, 255);

    public static BitmapSource Draw(ShareFacts facts, string link)
    {
        DrawingVisual canvas = new();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            canvas, System.Windows.Media.BitmapScalingMode.HighQuality);
        using (DrawingContext dc = canvas.RenderOpen())
            Draw(dc, facts, link);
        // At 96 dpi one drawing unit is one pixel, so the bitmap matches the card. It is rendered
        // in Pbgra32, and the Bgr24 copy drops the alpha channel, which the opaque ground leaves
        // unused.
        RenderTargetBitmap bitmap = new(Width, Height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        FormatConvertedBitmap flat = new(bitmap, System.Windows.Media.PixelFormats.Bgr24,
            null, 0);
        flat.Freeze();
        return flat;
    }

    /// <summary>Paints the card.</summary>
    private static void Draw(DrawingContext dc, ShareFacts facts, string link)
    {
        // Keeps the oversized photo inside the card; the matching Pop is the method's last line.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, Width, Height)));
        dc.DrawRectangle(Ground, null, new Rect(0, 0, Width, Height));

        // The photo on the right, faded into the ground at its left edge.
        BitmapImage photo = new(new Uri(
            "pack://application:,,,/Assets/mark/006.jpg"));
        dc.DrawImage(photo, new Rect(398, -236, 1050, 1200));
        // Horizontal gradient over x 390 to 720: solid ground colour for its first 12%, then
        // fading out, so it hides the photo's left edge at x 398.
        dc.DrawRectangle(new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(6, 7, 8), 0),
            new GradientStop(Color.FromRgb(6, 7, 8), 0.12),
            new GradientStop(Color.FromArgb(0, 6, 7, 8), 1)
        }, 0), null, new Rect(390, 0, 330, Height));

        // The mark, scaled into the top-left corner.
        dc.PushTransform(new TransformGroup
        {
            Children = { new ScaleTransform(0.56, 0.56),
                         new TranslateTransform(64, 52) }
        });
        // The scale applies before the translate, so the path is shrunk to 0.56 and then moved to
        // (64, 52). The 8 px stroke shrinks with it to about 4.5 px.
        dc.DrawGeometry(null, new System.Windows.Media.Pen(Ice, 8) { MiterLimit = 2.2 },
            System.Windows.Media.Geometry.Parse("M12 25 H33.5 L40 36 L50 -3 L60 47 L66.5 25 H88"));
        dc.Pop();

        // The name, then the number and its words.
        Write(dc, "Pulse", 128, 48, 30, Ink, wide: true, family: "Font.Brand");
        double y = 158;
        // Each Write returns its line height, so y moves below the count and then the sentence,
        // plus gaps of 2 and 30 px.
        y += Write(dc, Count(facts), 68, y, 112, Ink, wide: true) + 2;
        y += Write(dc, L.T("checks passed on my PC"), Left, y, 33, Ink, wide: true, heavy: false) + 30;

        // One bar per check, raised where it found something.
        double left = Left;
        foreach (TallyCell cell in facts.Tally)
        {
            // A new group adds 14 px before its bar; bars are 14 px wide with 8 px between them.
            if (cell.StartsGroup) left += 14;
            bool lit = cell.Kind is "security" or "problem" or "advice";
            Brush tint = cell.Kind switch
            {
                "security" or "problem" => Ink,
                "advice" => Quiet,
                "pulse" => Ice,
                _ => Unlit
            };
            // Lit bars are 42 px tall from y, and the rest are 24 px tall from y + 18, so all
            // bottoms line up at y + 42. A 'pulse' cell is tinted Ice but stays short.
            dc.DrawRoundedRectangle(tint, null,
                new Rect(left, y + (lit ? 0 : 18), 14, lit ? 42 : 24), 3, 3);
            left += 22;
        }
        y += 68;

        List<string> made = [];
        if (facts.Fixed > 0)
            made.Add(L.F($"{facts.Fixed} fixed with Pulse"));
        if (facts.Settings > 0)
            made.Add(facts.Settings == 1 ? L.T("1 setting on") : L.F($"{facts.Settings} settings on"));
        if (made.Count > 0)
            Write(dc, string.Join(", ", made), Left, y, L.IsRussian ? 21 : 25, Quiet, heavy: false);

        // With a link the card names its site and path; without one,
        // where to get the program.
        Write(dc, L.T(link.Length > 0 ? "A week of Pulse Pro for you:" : "Check your own PC:"),
            Left, 506, 23, Quiet, heavy: false);
        // Authority plus AbsolutePath drops the scheme, query and fragment. A link that is not an
        // absolute URI makes the Uri constructor throw.
        Write(dc, link.Length > 0 ? new Uri(link).Authority + new Uri(link).AbsolutePath
                                   : "pc-check.example",
            Left, 538, 33, Ice, wide: true, heavy: false);
        dc.Pop();
    }

    /// <summary>Draws one line and returns its height.</summary>
    private static double Write(DrawingContext dc, string words, double x, double y,
        double size, Brush brush, bool wide = false, bool heavy = true, string? family = null)
    {
        // Fonts are application resources found by key. FindResource throws when a key is missing,
        // and family overrides the key chosen by wide.
        Typeface face = new((FontFamily)System.Windows.Application.Current.FindResource(
                family ?? (wide ? "Font.Wide" : "Font.Body")),
            FontStyles.Normal,
            wide ? (heavy ? FontWeights.ExtraBold : FontWeights.SemiBold) : FontWeights.Normal,
            wide ? FontStretches.Expanded : FontStretches.Normal);
        FormattedText text = new(words, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            face, size, brush, 1);
        dc.DrawText(text, new Point(x, y));
        return text.Height;
    }

    private static System.Windows.Media.SolidColorBrush Solid(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes are immutable and are shared by every render on any thread.
        brush.Freeze();
        return brush;
    }

    #endregion
}
