using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Extensions
{
    /// <summary>
    /// {extension:ImageResource Source=name.png}: the app's embedded image FTPRushMobile.Images.name.png
    /// </summary>
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // A null Source gives a null image. Any other name is appended as is, so
            // Source=queue_fail.png loads FTPRushMobile.Images.queue_fail.png, and the case must
            // match the embedded file.
            return Source == null ? null : ImageSource.FromResource("FTPRushMobile.Images." + Source, typeof(ImageResourceExtension).Assembly);
        }
    }

    /// <summary>
    /// The app's icons that code picks
    /// </summary>
    public static class ImageManager
    {
        /// <summary>
        /// Each read builds a new ImageSource, so callers never share one object.
        /// </summary>
        public static ImageSource Queue_Transfer => ImageSource.FromResource("FTPRushMobile.Images.queue_transfer.png");
        public static ImageSource Queue_Success => ImageSource.FromResource("FTPRushMobile.Images.queue_success.png");
        public static ImageSource Queue_Fail => ImageSource.FromResource("FTPRushMobile.Images.queue_fail.png");
        public static ImageSource Queue_Skip => ImageSource.FromResource("FTPRushMobile.Images.queue_skip.png");

        /// <summary>
        /// A file's icon by its kind
        /// </summary>
        public static ImageSource GetImage(FTPRushCore.Models.TransferFileInfo fileInfo)
        {
            string name = fileInfo.Name;
            // The checks run in this order, so a name that fits several kinds takes the first of
            // image, video, audio and doc. Anything else gets file.png.
            string image = FTPRushCore.Rush.IsImageFile(name) ? "image.png" : FTPRushCore.Rush.IsVideoFile(name) ? "video.png"
                : FTPRushCore.Rush.IsAudioFile(name) ? "audio.png" : FTPRushCore.Rush.IsDocFile(name) ? "doc.png" : "file.png";
            return ImageSource.FromResource("FTPRushMobile.Images." + image);
        }
    }
}
