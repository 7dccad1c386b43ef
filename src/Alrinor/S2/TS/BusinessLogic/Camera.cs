/*
 * Wraps a CameraAccess: builds CamSettings from the camera's raw settings block and re-raises its
 * PropertyChanged as the Camera's own. When asked to register, it also turns the device's
 * SettingsChanged and PictureTaken events into NotifyHandler events. Each device event is posted
 * to the SynchronizationContext captured in the constructor, or runs at once on the raising thread
 * when there was none. A picture is written under the name FolderSettings gives for the next
 * PictureNumber. It is reported as ObjectWasAdded, ThumbnailWasDownloaded and
 * ObjectDownloadComplete, all carrying one capture id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using WPD;
using WpdApi;

namespace Alrinor.S2.TS.BusinessLogic
{
    /// <summary>
    /// One opened camera: its settings, and the pictures it takes, downloaded into the folders of
    /// its FolderSettings. Events from the device are handled on the thread that created the
    /// Camera when that thread has a synchronization context.
    /// </summary>
    public class Camera : INotifyPropertyChanged
    {
        public delegate void ChangeSettingsDelegate();

        public event PropertyChangedEventHandler PropertyChanged;

        public event NotifyHandlerDelegate NotifyHandler;

        private CameraAccess cameraAccess;
        private CamSettings camSettings;
        private FolderSettings folderSettings;
        private SynchronizationContext syncContext;
        /// <summary>
        /// Starts at 0 and is pre-incremented per picture, so the first picture gets capture id 1.
        /// </summary>
        private int captureId;

        /// <param name="registerForEvents">Whether the camera's settings changes and pictures are
        /// taken in.</param>
        public Camera(CameraAccess cameraAccess, bool registerForEvents)
        {
            this.cameraAccess = cameraAccess;
            camSettings = new CamSettings(cameraAccess.GetSettings());
            camSettings.PropertyChanged += OnSettingPropertyChanged;
            folderSettings = new FolderSettings();
            // Captured once: a Camera made on a UI thread runs its downloads there, while one made
            // where the context is null runs them on the worker thread that raised the device
            // event.
            syncContext = SynchronizationContext.Current;
            if (registerForEvents)
            {
                // Sender and arguments are ignored; the settings are read again when the posted
                // work runs, not when the event fired.
                cameraAccess.SettingsChanged += (sender, e) => RunOnOwnerThread(state => UpdateSettings());
                cameraAccess.PictureTaken += picture => RunOnOwnerThread(state => DownloadPicture(picture));
            }
        }

        public CamSettings CamSettings
        {
            get { return camSettings; }
        }

        public string CurrentPnpId { get; set; }

        /// <summary>
        /// Asks the camera to take a picture; its download follows through NotifyHandler.
        /// </summary>
        public bool ReleaseCam(int releaseMode)
        {
            return cameraAccess.Release(releaseMode);
        }

        private void RunOnOwnerThread(SendOrPostCallback work)
        {
            // Post returns at once, so the device's worker thread is not held up by a download;
            // without a context the work runs synchronously on the caller's thread.
            if (syncContext != null)
                syncContext.Post(work, null);
            else
                work(null);
        }

        private void UpdateSettings()
        {
            // eventData is null: listeners read the new values from CamSettings rather than from
            // the event.
            camSettings.UpdateSettings(cameraAccess.GetSettings());
            OnNotify(EventType.CameraSettingsChanged, null);
        }

        /// <summary>
        /// Names the picture by the next PictureNumber, writes its thumbnail, sidecar and file, and
        /// reports each step.
        /// </summary>
        private void DownloadPicture(CameraPicture picture)
        {
            folderSettings.PictureOrgFileName = picture.FileName;
            // Incremented before the name is built, so a PictureNumber of 0 names the first
            // picture with number 1; with prefix "IMG", number 42 gives base name "IMG00042".
            folderSettings.PictureNumber++;
            string baseName = folderSettings.PictureExampleFileName;
            // Keeps the camera's own extension: "ALR00001.DNG" gives ".DNG".
            string fileName = baseName + Path.GetExtension(picture.FileName);
            string filePath = Path.Combine(folderSettings.DNGPictureFolder, fileName);
            // Taken once, before any write, so all three events carry the same id.
            int id = ++captureId;

            Dictionary<string, object> added = new Dictionary<string, object>();
            added["file_name"] = fileName;
            added["file_path"] = filePath;
            added["capture_id"] = id;
            added["has_sidecar"] = picture.Sidecar != null;
            // Raised before any bytes are written, so the file at file_path does not exist yet.
            OnNotify(EventType.ObjectWasAdded, added);

            string thumbnailPath = Path.Combine(folderSettings.DNGPictureFolder, baseName + "_thumb.jpg");
            // Any exception from a write propagates and skips the remaining writes and their
            // events.
            File.WriteAllBytes(thumbnailPath, picture.Thumbnail);
            Dictionary<string, object> thumbnail = new Dictionary<string, object>();
            thumbnail["file_name"] = fileName;
            thumbnail["file_path"] = filePath;
            thumbnail["capture_id"] = id;
            thumbnail["thumbnail_path"] = thumbnailPath;
            thumbnail["image_orientation"] = picture.Orientation;
            OnNotify(EventType.ThumbnailWasDownloaded, thumbnail);

            if (picture.Sidecar != null)
                File.WriteAllBytes(Path.Combine(folderSettings.JPGPictureFolder, baseName + ".JPG"), picture.Sidecar);
            File.WriteAllBytes(filePath, picture.Data);
            Dictionary<string, object> complete = new Dictionary<string, object>();
            complete["file_path"] = filePath;
            complete["capture_id"] = id;
            OnNotify(EventType.ObjectDownloadComplete, complete);
        }

        private void OnNotify(EventType eventType, object eventData)
        {
            // With no subscribers the event is dropped.
            if (NotifyHandler != null)
                NotifyHandler(this, eventType, eventData);
        }

        private void OnSettingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
    }
}
