namespace Astro.Images
{
    using System.Drawing;

    public static class BitmapFilter
    {
        /// <summary>
        /// The brightness (mean of red, green and blue) of each pixel of the area, indexed [x, y]
        /// from the area's top-left corner.
        /// </summary>
        public static int[,] GetPixelArray(Bitmap bitmap, Rectangle area)
        {
            int[,] pixels = new int[area.Width, area.Height];

            for (int x = 0; x < area.Width; x++)
            {
                for (int y = 0; y < area.Height; y++)
                {
                    Color c = bitmap.GetPixel(area.X + x, area.Y + y);
                    pixels[x, y] = (c.R + c.G + c.B) / 3;
                }
            }

            return pixels;
        }
    }
}
