// Stand-in for VectSharp and VectSharp.Raster.ImageSharp: a page of raster images drawn at their positions, saved as an ImageSharp image.
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace VectSharp
{
    public class RasterImage
    {
        readonly byte[] _pixels;
        readonly int _width, _height;
        readonly bool _hasAlpha;

        public RasterImage(IntPtr pixelAddress, int width, int height, bool hasAlpha, bool interpolate)
        {
            (_width, _height, _hasAlpha) = (width, height, hasAlpha);
            _pixels = new byte[width * height * (hasAlpha ? 4 : 3)];
            Marshal.Copy(pixelAddress, _pixels, 0, _pixels.Length);
        }

        internal Image Load() => _hasAlpha ? Image.LoadPixelData<Rgba32>(_pixels, _width, _height) : Image.LoadPixelData<Rgb24>(_pixels, _width, _height);
    }

    public class Graphics
    {
        internal List<(double X, double Y, RasterImage Image)> Images { get; } = new();

        public void DrawRasterImage(double x, double y, RasterImage image) => Images.Add((x, y, image));
    }

    public class Page
    {
        public Page(double width, double height) => (Width, Height) = (width, height);

        public double Width { get; }
        public double Height { get; }
        public Graphics Graphics { get; } = new();
    }
}

namespace VectSharp.Raster.ImageSharp
{
    public static class ImageSharpContextInterpreter
    {
        /// <summary>
        /// The scale argument is ignored here and the image is the page size rounded to whole
        /// pixels, while VectSharp multiplies the output size by scale.
        /// </summary>
        public static Image<Rgba32> SaveAsImage(this Page page, double scale)
        {
            var image = new Image<Rgba32>((int)Math.Round(page.Width), (int)Math.Round(page.Height), Color.White);
            foreach (var (x, y, raster) in page.Graphics.Images)
            {
                using var tile = raster.Load();
                image.Mutate(c => c.DrawImage(tile, new Point((int)Math.Round(x), (int)Math.Round(y)), 1f));
            }
            return image;
        }
    }
}
