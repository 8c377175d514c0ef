using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Garlavex
{
    /// <summary>
    /// How slowly large screen batches are taken: 0 is fast, 3 is the slowest. A batch taken in
    /// under 250 ms lowers the level by one, one over 700 ms raises it by one.
    /// </summary>
    internal sealed class ImagePressure
    {
        internal int Level { get; private set; }

        /// <summary>
        /// The start is a Stopwatch timestamp; 0 means nothing to measure.
        /// </summary>
        internal void ObserveSince(long started)
        {
            if (started == 0) return;
            long milliseconds = (Stopwatch.GetTimestamp() - started) * 1000 / Stopwatch.Frequency;
            if (milliseconds > 700) Level = Math.Min(3, Level + 1);
            else if (milliseconds < 250) Level = Math.Max(0, Level - 1);
        }
    }

    /// <summary>
    /// Takes the host's primary screen, scaled to fit 1920 by 1080, as JPEG tiles of the cells that
    /// differ from what the viewer already has (the base). Cells are 256 px, so a whole frame is at
    /// most 8 by 5 = 40 tiles. The pressure level and each retry lower the JPEG quality; each retry
    /// also halves the tiles in one batch, and each delivered batch takes one retry back.
    /// </summary>
    internal sealed class TileCapture
    {
        internal const int Cell = 256, MaxTiles = 40, MaxWidth = 1920, MaxHeight = 1080;
        static readonly long[] Quality = { 80, 65, 50, 35 };
        static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        readonly object gate = new object();
        // The base as pixels of a basisWidth-wide frame; -1 marks a cell not yet delivered, since
        // a captured pixel never has its top byte set.
        int[] basis;
        int basisWidth, basisHeight, retry;

        internal Task<FrameBatch> Capture(int level) { return Task.Run(() => Take(level)); }

        internal static Size FrameSize(Rectangle screen)
        {
            double scale = Math.Min(1.0, Math.Min((double)MaxWidth / screen.Width, (double)MaxHeight / screen.Height));
            return new Size(Math.Max(1, (int)(screen.Width * scale)), Math.Max(1, (int)(screen.Height * scale)));
        }

        FrameBatch Take(int level)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Size size = FrameSize(screen);
            using (Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(frame))
                {
                    if (size == screen.Size) g.CopyFromScreen(screen.Location, Point.Empty, size);
                    else using (Bitmap full = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppRgb))
                    {
                        using (Graphics raw = Graphics.FromImage(full)) raw.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                        g.DrawImage(full, new Rectangle(Point.Empty, size));
                    }
                }
                int tries, limit;
                lock (gate) { tries = retry; limit = Math.Max(1, MaxTiles >> tries); }
                int[] pixels = Pixels(frame);
                List<Rectangle> changed = ChangedCells(pixels, size);
                var tiles = new List<ScreenTile>();
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Quality[Math.Min(3, level + tries)]);
                    foreach (Rectangle cell in changed.Take(limit))
                        using (Bitmap part = frame.Clone(cell, PixelFormat.Format24bppRgb))
                        using (var buffer = new MemoryStream())
                        {
                            part.Save(buffer, Jpeg, parameters);
                            tiles.Add(new ScreenTile { X = cell.X, Y = cell.Y, Data = Convert.ToBase64String(buffer.ToArray()) });
                        }
                }
                return new FrameBatch { Width = size.Width, Height = size.Height, Tiles = tiles.ToArray(), Pixels = pixels };
            }
        }

        List<Rectangle> ChangedCells(int[] now, Size size)
        {
            var cells = new List<Rectangle>();
            lock (gate)
            {
                bool known = basis != null && basisWidth == size.Width && basisHeight == size.Height;
                for (int top = 0; top < size.Height; top += Cell)
                    for (int left = 0; left < size.Width; left += Cell)
                    {
                        var cell = new Rectangle(left, top, Math.Min(Cell, size.Width - left), Math.Min(Cell, size.Height - top));
                        if (!known || !SameCell(now, basis, size.Width, cell)) cells.Add(cell);
                    }
            }
            return cells;
        }

        static bool SameCell(int[] a, int[] b, int stride, Rectangle cell)
        {
            for (int y = cell.Top; y < cell.Bottom; y++)
                for (int x = cell.Left, i = y * stride + x; x < cell.Right; x++, i++)
                    if (a[i] != b[i]) return false;
            return true;
        }

        static int[] Pixels(Bitmap image)
        {
            var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                var pixels = new int[image.Width * image.Height];
                for (int y = 0; y < image.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width, image.Width);
                // The unused alpha byte of 32bppRgb is not compared.
                for (int i = 0; i < pixels.Length; i++) pixels[i] &= 0xFFFFFF;
                return pixels;
            }
            finally { image.UnlockBits(data); }
        }

        /// <summary>
        /// The viewer now has the batch's tiles: they become the base. A frame of a new size starts
        /// a new base, in which the cells not yet sent count as changed.
        /// </summary>
        internal void Delivered(FrameBatch batch)
        {
            if (batch == null || batch.Pixels == null) return;
            lock (gate)
            {
                if (basis == null || basisWidth != batch.Width || basisHeight != batch.Height)
                {
                    basis = Enumerable.Repeat(-1, batch.Width * batch.Height).ToArray();
                    basisWidth = batch.Width; basisHeight = batch.Height;
                }
                foreach (ScreenTile tile in batch.Tiles)
                    for (int y = tile.Y; y < Math.Min(tile.Y + Cell, batch.Height); y++)
                        Array.Copy(batch.Pixels, y * batch.Width + tile.X, basis, y * batch.Width + tile.X, Math.Min(Cell, batch.Width - tile.X));
                retry = Math.Max(0, retry - 1);
            }
        }

        /// <summary>
        /// The batch did not arrive: the base stays, so its cells are taken again, fewer and
        /// smaller.
        /// </summary>
        internal void RetrySmaller(FrameBatch batch) { lock (gate) retry = Math.Min(3, retry + 1); }
    }

    /// <summary>
    /// The viewer's picture of the host's screen. ImageArea is where the image is drawn: the
    /// centred, scaled rectangle in Zoom mode, or the image at its own size (1:1) otherwise.
    /// </summary>
    internal sealed class RemoteScreen : PictureBox
    {
        internal Rectangle ImageArea
        {
            get
            {
                if (Image == null) return Rectangle.Empty;
                if (SizeMode != PictureBoxSizeMode.Zoom) return new Rectangle(Point.Empty, Image.Size);
                Rectangle client = ClientRectangle;
                double scale = Math.Min((double)client.Width / Image.Width, (double)client.Height / Image.Height);
                int width = (int)(Image.Width * scale), height = (int)(Image.Height * scale);
                return new Rectangle((client.Width - width) / 2, (client.Height - height) / 2, width, height);
            }
        }
    }
}
