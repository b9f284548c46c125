using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenSnipNext;

/// <summary>
/// Progress snapshot: frames stitched so far and the resulting image height.
/// </summary>
internal readonly record struct LongCaptureProgress(int FrameCount, int CapturedHeight);

/// <summary>
/// FrameCount of 1 or less is treated by the caller as an empty capture.
/// </summary>
internal sealed record LongCaptureResult(Bitmap Image, int FrameCount);

internal static class LongCaptureStitchingService
{
    private const int HintHeight = 28;
    private const int PollMilliseconds = 40;

    /// <summary>
    /// Captures until the stop hotkey or a stop request (the stitched image) or Esc or a cancel
    /// request (null). The hint strip covers the top of bounds, and only the area below it is
    /// captured, so the hint never shows up in a frame.
    /// </summary>
    internal static async Task<LongCaptureResult?> CaptureAsync(Rectangle bounds)
    {
        var settings = SettingsStore.Load();
        HotkeyBinding.TryParse(settings.StopLongCaptureHotkey, out var stopHotkey);
        var area = Rectangle.FromLTRB(bounds.Left, bounds.Top + HintHeight, bounds.Right, bounds.Bottom);
        LongCaptureController.MarkRunning();
        AppLog.Write($"long capture area {area} stop={stopHotkey.DisplayText}");

        using var font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 9);
        using var hint = new Form
        {
            AutoScaleMode = AutoScaleMode.None,
            BackColor = Color.FromArgb(9, 20, 32),
            Bounds = new Rectangle(bounds.Left, bounds.Top, bounds.Width, HintHeight),
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            TopMost = true,
        };
        var label = new Label { Dock = DockStyle.Fill, Font = font, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
        hint.Controls.Add(label);
        var stitcher = new LongCaptureStitcher();
        void ShowProgress(LongCaptureProgress progress) =>
            label.Text = $"长截屏中，请滚动内容 · 已拼接 {progress.FrameCount} 帧，高 {progress.CapturedHeight} 像素 · 按 {stopHotkey.DisplayText} 完成，Esc 取消";
        ShowProgress(new LongCaptureProgress(0, 0));
        hint.Show();

        // Frames are taken and stitched off the UI thread, so the keys are polled and the hint
        // repaints while a frame is in progress.
        Task<bool>? pending = null;
        while (true)
        {
            if ((NativeMethods.GetAsyncKeyState((int)Keys.Escape) & 0x8000) != 0 || LongCaptureController.IsCancelRequested)
            {
                AppLog.Write("long capture cancelled");
                return null;
            }

            if (stopHotkey.IsPressedGlobally() || LongCaptureController.IsStopRequested)
            {
                if (pending is not null)
                {
                    await pending;
                }

                AppLog.Write($"long capture stopped frames={stitcher.FrameCount} height={stitcher.Height}");
                return new LongCaptureResult(stitcher.Compose(), stitcher.FrameCount);
            }

            if (pending is null || pending.IsCompleted)
            {
                if (pending is not null && await pending)
                {
                    AppLog.Write($"long capture frame {stitcher.FrameCount} height={stitcher.Height}");
                    ShowProgress(new LongCaptureProgress(stitcher.FrameCount, stitcher.Height));
                }

                pending = Task.Run(() =>
                {
                    using var frame = ScreenCapture.CaptureRegion(area);
                    return stitcher.Add(frame);
                });
            }

            await Task.Delay(PollMilliseconds);
        }
    }

    internal static string FormatFailureMessage(Exception error) => "长截屏失败：" + error.Message;
}

/// <summary>
/// Joins frames of a scrolling area into one tall image. Rows that stay put between two frames at
/// the top and bottom are fixed content (kept once); the rows between scroll, and each frame's
/// offset against the one before places its rows, so only rows not seen yet are added, above or
/// below, whichever way the content scrolled.
/// </summary>
internal sealed class LongCaptureStitcher
{
    private readonly List<int[]> _body = new();
    private int[][]? _first;
    private int[][]? _previous;
    private int _top;
    private int _bottom;
    // Index in _body of the previous frame's first scrolling row.
    private int _position;

    internal int FrameCount { get; private set; }

    internal int Height => _top + _body.Count + _bottom;

    /// <summary>
    /// False when the frame is unchanged or no offset lines it up with the previous one; the
    /// previous frame stays the reference then.
    /// </summary>
    internal bool Add(Bitmap frame)
    {
        var rows = ReadRows(frame);
        if (_previous is null)
        {
            _first = _previous = rows;
            _body.AddRange(rows);
            FrameCount = 1;
            return true;
        }

        if (!TryFindShift(_previous, rows, out var top, out var bottom, out var shift))
        {
            return false;
        }

        // The fixed bands are taken from the first pair that scrolled and held from then on.
        if (FrameCount == 1)
        {
            _body.RemoveRange(rows.Length - bottom, bottom);
            _body.RemoveRange(0, top);
            _top = top;
            _bottom = bottom;
        }

        var scrolling = rows.Length - _top - _bottom;
        _position += shift;
        if (_position < 0)
        {
            _body.InsertRange(0, rows.Skip(_top).Take(-_position));
            _position = 0;
        }

        var missing = _position + scrolling - _body.Count;
        if (missing > 0)
        {
            _body.AddRange(rows.Skip(_top + scrolling - missing).Take(missing));
        }

        _previous = rows;
        FrameCount++;
        return true;
    }

    internal Bitmap Compose()
    {
        var first = _first!;
        var rows = first.Take(_top).Concat(_body).Concat(first.Skip(first.Length - _bottom)).ToList();
        var image = new Bitmap(rows[0].Length, rows.Count, PixelFormat.Format32bppArgb);
        var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (var y = 0; y < rows.Count; y++)
        {
            Marshal.Copy(rows[y], 0, data.Scan0 + y * data.Stride, rows[y].Length);
        }

        image.UnlockBits(data);
        return image;
    }

    private static int[][] ReadRows(Bitmap frame)
    {
        var data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var rows = new int[frame.Height][];
        for (var y = 0; y < rows.Length; y++)
        {
            rows[y] = new int[frame.Width];
            Marshal.Copy(data.Scan0 + y * data.Stride, rows[y], 0, frame.Width);
        }

        frame.UnlockBits(data);
        return rows;
    }

    /// <summary>
    /// Shift is how many rows the content moved up (negative: down). Only the columns that
    /// changed are compared, so still content beside the scrolling area does not spoil a match.
    /// </summary>
    private static bool TryFindShift(int[][] previous, int[][] current, out int top, out int bottom, out int shift)
    {
        var height = current.Length;
        var width = current[0].Length;
        top = bottom = shift = 0;
        while (top < height && previous[top].SequenceEqual(current[top]))
        {
            top++;
        }

        if (top == height)
        {
            return false;
        }

        while (previous[height - 1 - bottom].SequenceEqual(current[height - 1 - bottom]))
        {
            bottom++;
        }

        int left = width, right = 0;
        for (var y = top; y < height - bottom; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (previous[y][x] != current[y][x])
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x + 1);
                }
            }
        }

        var end = height - bottom;
        var previousHashes = previous.Select(row => Hash(row, left, right)).ToArray();
        var currentHashes = current.Select(row => Hash(row, left, right)).ToArray();
        // At least a quarter of the scrolling rows must overlap; the smallest shift that lines
        // every overlapping row up wins.
        for (var distance = 1; distance <= (end - top) * 3 / 4; distance++)
        {
            foreach (var candidate in new[] { distance, -distance })
            {
                var matched = true;
                for (var y = Math.Max(top, top - candidate); y < Math.Min(end, end - candidate) && matched; y++)
                {
                    matched = currentHashes[y] == previousHashes[y + candidate];
                }

                if (matched)
                {
                    shift = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    private static int Hash(int[] row, int left, int right)
    {
        var hash = 17;
        for (var x = left; x < right; x++)
        {
            hash = hash * 31 + row[x];
        }

        return hash;
    }
}
