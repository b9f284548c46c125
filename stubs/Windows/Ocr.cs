// Stand-in for WinRT's Windows.Media.Ocr on Linux, with the Windows.Globalization,
// Windows.Graphics.Imaging and Windows.Storage.Streams members OCR needs and the
// System.Runtime.WindowsRuntime AsRandomAccessStream extension: recognition runs tesseract.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new RandomAccessStream(stream);
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    internal sealed class RandomAccessStream(Stream stream) : IRandomAccessStream
    {
        internal Stream Stream { get; } = stream;

        public void Dispose() => Stream.Dispose();
    }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap bitmap) => Bitmap = bitmap;

        internal Bitmap Bitmap { get; }

        public void Dispose() => Bitmap.Dispose();
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap _frame;

        private BitmapDecoder(Bitmap frame) => _frame = frame;

        // A Bitmap read from a stream needs that stream for its lifetime, so the frame is copied
        // out at once and the caller may close the stream afterwards.
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            using var source = new Bitmap(((RandomAccessStream)stream).Stream);
            return Task.FromResult(new BitmapDecoder(new Bitmap(source)));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(new Bitmap(_frame)));
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(string text) => Text = text;

        public string Text { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        private readonly string _tesseractLanguages;

        private OcrEngine(string tesseractLanguages) => _tesseractLanguages = tesseractLanguages;

        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language) => Create(language.LanguageTag);

        public static OcrEngine? TryCreateFromUserProfileLanguages() => Create(CultureInfo.CurrentUICulture.Name);

        // Only the language packs installed here (tesseract-ocr-chi-sim and -eng) are offered;
        // Chinese text mixes in Latin words, so its engine reads both, as Windows' zh-Hans one does.
        private static OcrEngine? Create(string tag) =>
            tag.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? new("chi_sim+eng")
            : tag.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? new("eng")
            : null;

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            // tesseract finds no text touching the image's edges, as in a tight selection, and may
            // find none in light content framed in dark, as in a window with a dark border, so the
            // image gets a margin of its own background colour: the one most of it shows, sampled
            // every fourth pixel.
            var source = bitmap.Bitmap;
            var background = (from x in Enumerable.Range(0, source.Width) where x % 4 == 0
                              from y in Enumerable.Range(0, source.Height) where y % 4 == 0
                              group x by source.GetPixel(x, y) into colour
                              orderby colour.Count() descending
                              select colour.Key).First();
            using var padded = new Bitmap(source.Width + 40, source.Height + 40);
            using (var graphics = System.Drawing.Graphics.FromImage(padded))
            {
                graphics.Clear(background);
                graphics.DrawImageUnscaled(bitmap.Bitmap, 20, 20);
            }

            padded.Save(path, ImageFormat.Png);
            try
            {
                using var process = Process.Start(new ProcessStartInfo("tesseract", $"\"{path}\" stdout -l {_tesseractLanguages}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                })!;
                // stderr is drained alongside stdout so neither pipe can fill up and stall tesseract.
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tesseract: " + errors.Result.Trim());
                }

                // tesseract separates blocks with blank lines and ends the page with a form feed.
                return new OcrResult(output.Split('\n')
                    .Select(line => line.Trim().Trim('\f'))
                    .Where(line => line.Length > 0)
                    .Select(line => new OcrLine(line))
                    .ToList());
            }
            finally
            {
                File.Delete(path);
            }
        });
    }
}
