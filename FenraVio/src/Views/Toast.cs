/*
 * Shows a short, translated message in a borderless, topmost window that takes no focus and is
 * sized to its wrapped text. Show places it near the owner's lower-right corner when it opens and
 * again whenever its bounds change, then closes it after seven seconds.
 */
#pragma warning disable IDE0005
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace FenraVio.Views;

// A small pop-up that waits in the corner of its owner window: no title bar,
// won't take focus, goes away by itself after a few seconds. It is placed
// when it opens and again whenever its own size changes; moving or resizing
// the owner doesn't chase it.
public sealed class Toast : Window
{
    Toast(string message)
    {
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Core.Ui.Ink(this, TextBlock.FontFamilyProperty, "FontUi");
        Content = new Border
        {
            Classes = { "toast" },
            Child = new TextBlock
            {
                Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = 430
            }
        };
    }

    public static void Show(Window owner, string message)
    {
        var toast = new Toast(Core.Lang.T(message));
        Action place = () =>
        {
            // Sizes and bounds are device-independent, so the margins are scaled to pixels before
            // being added to the owner's pixel position. For example, an owner 800 wide, a toast
            // 300 wide and a scale of 1.5 give (800 - 300 - 24) * 1.5 = 714 pixels right of the
            // owner's left edge.
            double scale = owner.RenderScaling;
            var size = owner.FrameSize ?? owner.ClientSize;
            int x = owner.Position.X +
                    (int)Math.Round((size.Width - toast.Bounds.Width - 24) * scale);
            int y = owner.Position.Y +
                    (int)Math.Round((size.Height - toast.Bounds.Height - 48) * scale);
            if (owner.Screens.ScreenFromWindow(owner)?.WorkingArea is { } area)
            {
                int width = (int)Math.Ceiling(toast.Bounds.Width * scale);
                int height = (int)Math.Ceiling(toast.Bounds.Height * scale);
                // Math.Max keeps the upper bound from falling below area.X when the toast is wider
                // than the working area, because Math.Clamp throws when its maximum is below its
                // minimum.
                x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - width));
                y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - height));
            }

            toast.Position = new PixelPoint(x, y);
        };
        toast.Opened += (_, _) => place();
        toast.PropertyChanged += (_, e) =>
        {
            // Bounds changes while the toast is hidden are ignored; the Opened handler covers the
            // first placement.
            if (e.Property == Visual.BoundsProperty && toast.IsVisible) place();
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the close happen on one tick only.
            timer.Stop();
            toast.Close();
        };
        timer.Start();
        toast.Show(owner);
    }
}
