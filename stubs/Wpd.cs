// Stand-in for the camera device layer (Windows Portable Devices); no device is rebuilt here.
// The attached cameras are the files in the folder named by the environment variable WPD_DEVICES
// (none when it is unset): a file's name is the camera's PnP device id, its bytes the camera's
// raw settings block. A change of a file's bytes while the camera is open is the camera reporting
// changed settings. A release takes a blank placeholder picture made in code.
// Sidecar rule: a FileFormat byte (offset 0x0F) of 0 gives a DNG alone; any other value gives a
// DNG with a JPG sidecar.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace WPD
{
    public enum EventType
    {
        ObjectWasAdded,
        ThumbnailWasDownloaded,
        ObjectDownloadComplete,
        CameraSettingsChanged
    }

    public delegate void NotifyHandlerDelegate(object sender, EventType eventType, object eventData);
}

namespace WpdApi
{
    /// <summary>
    /// A picture as the camera holds it, under the camera's own file name.
    /// </summary>
    public class CameraPicture
    {
        public string FileName;
        public byte[] Data;
        public byte[] Thumbnail;
        public int Orientation;
        public byte[] Sidecar;
    }

    public class CameraAccess
    {
        private const int FileFormatOffset = 0x0F;
        private readonly string devicePath;
        private byte[] settings;
        private int pictureCount;
        private readonly Timer watchTimer;

        /// <summary>
        /// Raised on a worker thread when the camera's settings block has changed.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Raised on a worker thread for each picture the camera has taken.
        /// </summary>
        public event Action<CameraPicture> PictureTaken;

        public CameraAccess(string pnpId)
        {
            devicePath = Path.Combine(Environment.GetEnvironmentVariable("WPD_DEVICES") ?? "", pnpId);
            settings = File.ReadAllBytes(devicePath);
            watchTimer = new Timer(WatchSettings, null, 250, 250);
        }

        public static List<string> GetPnpDeviceIds()
        {
            string folder = Environment.GetEnvironmentVariable("WPD_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<string>();
            return Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
        }

        public byte[] GetSettings()
        {
            lock (this)
                return (byte[])settings.Clone();
        }

        private void WatchSettings(object state)
        {
            byte[] current;
            try
            {
                current = File.ReadAllBytes(devicePath);
            }
            catch (IOException)
            {
                return;
            }
            lock (this)
            {
                // A file caught while it is being rewritten is not a whole block yet.
                if (current.Length != settings.Length || current.SequenceEqual(settings))
                    return;
                settings = current;
            }
            if (SettingsChanged != null)
                SettingsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes one picture and reports it through PictureTaken; false when the camera is gone.
        /// </summary>
        public bool Release(int releaseMode)
        {
            if (!File.Exists(devicePath))
                return false;
            CameraPicture picture = new CameraPicture();
            picture.FileName = string.Format("ALR{0:D5}.DNG", Interlocked.Increment(ref pictureCount));
            picture.Data = BlankImage(320, 240, ImageFormat.Tiff);
            picture.Thumbnail = BlankImage(160, 120, ImageFormat.Jpeg);
            picture.Orientation = 1;
            if (GetSettings()[FileFormatOffset] != 0)
                picture.Sidecar = BlankImage(320, 240, ImageFormat.Jpeg);
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (PictureTaken != null)
                    PictureTaken(picture);
            });
            return true;
        }

        private static byte[] BlankImage(int width, int height, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.Gray);
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}
