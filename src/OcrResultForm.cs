using System.Drawing.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ScreenSnipNext;

/// <summary>
/// Recognises the text of a captured area with Windows' OCR and shows it editable, with a copy
/// button. Owns and disposes the image.
/// </summary>
internal sealed class OcrResultForm : Form
{
    private readonly Bitmap _image;
    private readonly Font _textFont = new((SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif), 11);
    private readonly TextBox _text;
    private readonly Label _status;

    internal OcrResultForm(Bitmap image)
    {
        _image = image;

        AutoScaleDimensions = new SizeF(96F, 96F);
        // Coordinates below are written for 96 DPI and are scaled to the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "文字识别";
        ClientSize = new Size(520, 360);
        MinimumSize = new Size(320, 220);
        StartPosition = FormStartPosition.CenterScreen;

        _text = new TextBox
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Font = _textFont,
            Location = new Point(12, 12),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Size = new Size(496, 290),
        };

        _status = new Label
        {
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AutoEllipsis = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(12, 320),
            Size = new Size(400, 24),
            Text = "正在识别文字…",
        };

        var copyButton = new Button
        {
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Enabled = false,
            Location = new Point(426, 316),
            Size = new Size(82, 30),
            Text = "复制",
        };
        // Clipboard.SetText refuses an empty string, so copying waits for some text.
        _text.TextChanged += (_, _) => copyButton.Enabled = _text.TextLength > 0;
        copyButton.Click += (_, _) =>
        {
            Clipboard.SetText(_text.Text);
            _status.Text = "已复制到剪贴板";
        };

        Controls.AddRange([_text, _status, copyButton]);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            // Windows' Simplified Chinese recogniser also reads Latin text; the user's own
            // languages are the fallback where it is not installed.
            var engine = OcrEngine.TryCreateFromLanguage(new Language("zh-Hans"))
                ?? OcrEngine.TryCreateFromUserProfileLanguages()
                ?? throw new InvalidOperationException("系统没有可用的文字识别语言。");
            using var memory = new MemoryStream();
            _image.Save(memory, ImageFormat.Png);
            memory.Position = 0;
            using var stream = memory.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync();
            var result = await engine.RecognizeAsync(bitmap);
            // OcrResult.Text runs all lines together; joining the lines keeps the layout.
            _text.Text = string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
            _status.Text = result.Lines.Count == 0 ? "未识别到文字" : "识别完成，可修改后复制";
        }
        catch (Exception error)
        {
            _status.Text = "识别失败：" + error.Message;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _textFont.Dispose();
        _image.Dispose();
        base.OnFormClosed(e);
    }
}
