// Stand-in for MuPDFCore: PDF pages rasterised by PDFium (package Docnet.Core) into the RGB tile buffers and PNG images MuPDF would give.
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace MuPDFCore
{
    public enum InputFileTypes { PDF }

    public enum PixelFormats { RGB }

    public enum RasterOutputFileTypes { PNG }

    public readonly record struct Rectangle(float X0, float Y0, float X1, float Y1)
    {
        public RoundedRectangle Round(double zoom) =>
            new((int)Math.Floor(X0 * zoom), (int)Math.Floor(Y0 * zoom), (int)Math.Ceiling(X1 * zoom), (int)Math.Ceiling(Y1 * zoom));
    }

    public readonly record struct RoundedRectangle(int X0, int Y0, int X1, int Y1)
    {
        public int Width => X1 - X0;
        public int Height => Y1 - Y0;
    }

    public record RoundedSize(int Width, int Height)
    {
        public RoundedRectangle[] Split(int divisions) =>
            Enumerable.Range(0, divisions).Select(i => new RoundedRectangle(0, Height * i / divisions, Width, Height * (i + 1) / divisions)).ToArray();
    }

    public record MuPDFPage(Rectangle Bounds);

    public sealed class MuPDFContext : IDisposable
    {
        /// <summary>
        /// storeSize is ignored and nothing is allocated, whereas MuPDFCore's context sets up
        /// MuPDF's resource store of that size.
        /// </summary>
        public MuPDFContext(uint storeSize) { }

        public void Dispose() { }
    }

    public sealed class MuPDFDocument : IDisposable
    {
        // PDFium is not thread-safe: pages rendered in parallel take it one at a time.
        static readonly object PdfiumLock = new();
        readonly byte[] _data;

        public MuPDFDocument(MuPDFContext context, byte[] data, InputFileTypes fileType)
        {
            _data = data;
            lock (PdfiumLock)
            {
            using var reader = DocLib.Instance.GetDocReader(data, new PageDimensions(1.0));
            Pages = Enumerable.Range(0, reader.GetPageCount()).Select(i =>
            {
                using var page = reader.GetPageReader(i);
                return new MuPDFPage(new Rectangle(0, 0, page.GetPageWidth(), page.GetPageHeight()));
            }).ToList();
            }
        }

        public IReadOnlyList<MuPDFPage> Pages { get; }

        public MuPDFMultiThreadedPageRenderer GetMultiThreadedRenderer(int pageNumber, int threadCount, bool includeAnnotations = true) =>
            new(this, pageNumber, threadCount, includeAnnotations);

        public void WriteImage(int pageNumber, double zoom, PixelFormats pixelFormat, Stream outputStream, RasterOutputFileTypes fileType, bool includeAnnotations = true)
        {
            using var image = Render(pageNumber, zoom, includeAnnotations);
            image.SaveAsPng(outputStream);
        }

        internal Image<Rgb24> Render(int pageNumber, double zoom, bool includeAnnotations)
        {
            byte[] pixels;
            int width, height;
            lock (PdfiumLock)
            {
                using var reader = DocLib.Instance.GetDocReader(_data, new PageDimensions(zoom));
                using var page = reader.GetPageReader(pageNumber);
                (pixels, width, height) = (page.GetImage(includeAnnotations ? RenderFlags.RenderAnnotations : 0), page.GetPageWidth(), page.GetPageHeight());
            }
            using var bgra = Image.LoadPixelData<Bgra32>(pixels, width, height);
            bgra.Mutate(x => x.BackgroundColor(Color.White));
            return bgra.CloneAs<Rgb24>();
        }

        public void Dispose() { }
    }

    public sealed class MuPDFMultiThreadedPageRenderer : IDisposable
    {
        readonly MuPDFDocument _document;
        readonly int _pageNumber;
        readonly bool _includeAnnotations;

        internal MuPDFMultiThreadedPageRenderer(MuPDFDocument document, int pageNumber, int threadCount, bool includeAnnotations)
        {
            (_document, _pageNumber, ThreadCount, _includeAnnotations) = (document, pageNumber, threadCount, includeAnnotations);
        }

        public int ThreadCount { get; }

        /// <summary>
        /// Unlike MuPDFCore, which renders each tile on its own thread, this stub renders the whole
        /// page once on the calling thread and copies bands of rows out. ThreadCount only sets the
        /// number of bands: a height of 100 split 3 ways gives rows 0–33, 33–66 and 66–100.
        /// </summary>
        public void Render(RoundedSize targetSize, Rectangle region, IntPtr[] destinations, PixelFormats pixelFormat)
        {
            double zoom = targetSize.Width / (region.X1 - region.X0);
            using var image = _document.Render(_pageNumber, zoom, _includeAnnotations);
            var crop = SixLabors.ImageSharp.Rectangle.Intersect(image.Bounds(), new((int)(region.X0 * zoom), (int)(region.Y0 * zoom), targetSize.Width, targetSize.Height));
            image.Mutate(x => x.Crop(crop).Resize(targetSize.Width, targetSize.Height));
            var pixels = new byte[targetSize.Width * targetSize.Height * 3];
            image.CopyPixelDataTo(pixels);
            var tiles = targetSize.Split(ThreadCount);
            for (int t = 0; t < tiles.Length; t++)
                for (int y = 0; y < tiles[t].Height; y++)
                    Marshal.Copy(pixels, ((tiles[t].Y0 + y) * targetSize.Width + tiles[t].X0) * 3, destinations[t] + y * tiles[t].Width * 3, tiles[t].Width * 3);
        }

        public void Dispose() { }
    }
}
