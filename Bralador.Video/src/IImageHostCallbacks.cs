// What the main Bralador program hands to frmIntegrationDetectionTest: the loaded video's frames.
// The main program implements these; the form calls only the members below.
namespace Bralador.Video
{
    using System.Drawing;

    public interface IImageHostCallbacks
    {
        IFramePlayer FramePlayer { get; }
    }

    public interface IFramePlayer
    {
        IFrameStream Video { get; }
    }

    public interface IFrameStream
    {
        int Width { get; }

        int Height { get; }

        int FirstFrame { get; }

        /// <summary>
        /// A new bitmap of the frame on each call; the caller owns it.
        /// </summary>
        Bitmap GetBitmap(int index);
    }
}
