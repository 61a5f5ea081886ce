// Part of the stand-in for the main Bralador program: it hands frmIntegrationDetectionTest the frames
// of a "video" that is a folder of image files, taken in file-name order.
namespace BraladorHost
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    using Bralador.Video;

    public class FolderFrameHost : IImageHostCallbacks, IFramePlayer, IFrameStream
    {
        private static readonly string[] IMAGE_EXTENSIONS = { ".png", ".bmp", ".jpg", ".jpeg", ".gif", ".tif", ".tiff" };

        // The form reads up to this many frames from the first one.
        private const int FRAMES_READ = 70;

        private string[] m_Files;
        private int m_Width;
        private int m_Height;

        private FolderFrameHost(string[] files)
        {
            m_Files = files;

            using (Bitmap first = GetBitmap(FirstFrame))
            {
                m_Width = first.Width;
                m_Height = first.Height;
            }
        }

        public static void ShowIntegrationDetection(IWin32Window owner, string folder)
        {
            string[] files = Directory.GetFiles(folder)
                .Where(f => IMAGE_EXTENSIONS.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToArray();
            if (files.Length < FRAMES_READ)
                MessageBox.Show(owner, string.Format("{0} holds {1} frames. The Integration Detection Test reads up to {2} frames, so the folder needs at least {2} image files.",
                    folder, files.Length, FRAMES_READ), "Integration Detection Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                new frmIntegrationDetectionTest(new FolderFrameHost(files)).Show(owner);
        }

        public IFramePlayer FramePlayer
        {
            get { return this; }
        }

        public IFrameStream Video
        {
            get { return this; }
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        public int FirstFrame
        {
            get { return 0; }
        }

        public Bitmap GetBitmap(int index)
        {
            return new Bitmap(m_Files[index - FirstFrame]);
        }
    }
}
