namespace Bralador.Tests.Video
{
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    using Bralador.Video;

    using Xunit;

    public class IntegrationDetectionTests
    {
        /// <summary>
        /// A 40x24 video from a camera integrating 4 frames: the 16x16 square at the centre holds a
        /// gradient that is 10 brighter in every second block, the rest a flat 20.
        /// </summary>
        private class IntegratedFrames : IImageHostCallbacks, IFramePlayer, IFrameStream
        {
            public IFramePlayer FramePlayer => this;

            public IFrameStream Video => this;

            public int Width => 40;

            public int Height => 24;

            public int FirstFrame => 5;

            public Bitmap GetBitmap(int index)
            {
                int offset = (index - FirstFrame) / 4 % 2 * 10;
                Bitmap bitmap = new Bitmap(Width, Height);
                for (int x = 0; x < Width; x++)
                {
                    for (int y = 0; y < Height; y++)
                    {
                        bool inSquare = x >= 12 && x < 28 && y >= 4 && y < 20;
                        int value = inSquare ? 100 + x + 3 * y + offset : 20;
                        bitmap.SetPixel(x, y, Color.FromArgb(value, value, value));
                    }
                }
                return bitmap;
            }
        }

        [Fact]
        public void LastNSigmasAreZeroOnlyInsideAnIntegrationBlock()
        {
            using (frmIntegrationDetectionTest form = new frmIntegrationDetectionTest(new IntegratedFrames()))
            {
                form.Show();
                Button next = form.Controls.OfType<Button>().Single(b => b.Text == ">");
                Button previous = form.Controls.OfType<Button>().Single(b => b.Text == "<");

                // 12 frames: blocks offset 0, 10, 0; the last 2 and 4 lie in one block.
                for (int i = 0; i < 10; i++)
                    next.PerformClick();
                Assert.Equal(new[] { "12", "4.92", "0.00", "0.00", "5.35", "Last 4 Frames (13 - 16)" },
                    Texts(form, "lblFrames", "lblVarianceAll", "lblVariance2", "lblVariance4", "lblVariance8", "lblTitle4"));

                // 11 frames: the last 4 take frame 12 of the block before.
                previous.PerformClick();
                Assert.Equal(new[] { "11", "5.05", "0.00", "5.00" },
                    Texts(form, "lblFrames", "lblVarianceAll", "lblVariance2", "lblVariance4"));
            }
        }

        private static string[] Texts(Form form, params string[] names)
        {
            return names.Select(n => form.Controls[n].Text).ToArray();
        }
    }
}
