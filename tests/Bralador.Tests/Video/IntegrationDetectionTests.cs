namespace Bralador.Tests.Video
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    using Bralador.Video;
    using BraladorHost;

    using Xunit;

    public class IntegrationDetectionTests
    {
        /// <summary>
        /// Frame index of a 40x24 video from a camera integrating 4 frames: the 16x16 square at the
        /// centre holds a gradient that is 10 brighter in every second block, the rest a flat 20.
        /// </summary>
        private static Bitmap IntegratedFrame(int index)
        {
            int offset = index / 4 % 2 * 10;
            Bitmap bitmap = new Bitmap(40, 24);
            for (int x = 0; x < bitmap.Width; x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    bool inSquare = x >= 12 && x < 28 && y >= 4 && y < 20;
                    int value = inSquare ? 100 + x + 3 * y + offset : 20;
                    bitmap.SetPixel(x, y, Color.FromArgb(value, value, value));
                }
            }
            return bitmap;
        }

        [Fact]
        public void LastNSigmasAreZeroOnlyInsideAnIntegrationBlock()
        {
            // The video as the host hands it on: a folder of 70 frames, opened from the host's menu.
            string folder = Path.Combine(Path.GetTempPath(), "bralador-frames-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                for (int i = 0; i < 70; i++)
                    using (Bitmap frame = IntegratedFrame(i))
                        frame.Save(Path.Combine(folder, string.Format("frame{0:00}.png", i)), ImageFormat.Png);
                FolderFrameHost.ShowIntegrationDetection(null, folder);

                using (frmIntegrationDetectionTest form = Application.OpenForms.OfType<frmIntegrationDetectionTest>().Single())
                {
                    Button next = form.Controls.OfType<Button>().Single(b => b.Text == ">");
                    Button previous = form.Controls.OfType<Button>().Single(b => b.Text == "<");

                    // 12 frames: blocks offset 0, 10, 0; the last 2 and 4 lie in one block.
                    for (int i = 0; i < 10; i++)
                        next.PerformClick();
                    Assert.Equal(new[] { "12", "4.92", "0.00", "0.00", "5.35", "Last 4 Frames (8 - 11)" },
                        Texts(form, "lblFrames", "lblVarianceAll", "lblVariance2", "lblVariance4", "lblVariance8", "lblTitle4"));

                    // 11 frames: the last 4 take frame 7 of the block before.
                    previous.PerformClick();
                    Assert.Equal(new[] { "11", "5.05", "0.00", "5.00" },
                        Texts(form, "lblFrames", "lblVarianceAll", "lblVariance2", "lblVariance4"));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static string[] Texts(Form form, params string[] names)
        {
            return names.Select(n => form.Controls[n].Text).ToArray();
        }
    }
}
