/*
 * Hidden form that connects camera devices to the tether socket server. The constructor builds the
 * device manager, a disabled settings timer and the tether server, then reads cameras that are
 * already attached and starts a heartbeat. Client requests arrive in HandleTetherMessage, which
 * dispatches on the message type and replies with "ok" or "error" under the client's own
 * messageId. Camera notifications and the two System.Timers timers push unsolicited messages under
 * id 0. _connectedCamera is shared between the UI thread and the settings timer's pool thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AlrinorTetherServer;
using WPD;
using Alrinor.S2.TS.BusinessLogic;

namespace IxteLor
{
    public partial class MainWindow : System.Windows.Forms.Form
    {
        private DeviceManager _deviceManager;
        private AlrinorTetherServer.CAlrinorTetherServer _tetherServer;
        /// <summary>
        /// Null while no camera is connected. ConnectCamera fills it through a ref argument,
        /// disconnectDevice clears it, and getCameraSettings reads it from a pool thread.
        /// </summary>
        private Camera _connectedCamera;

        public delegate int anotherDelegate(int someValue);

        /// <summary>
        /// Fires 200 ms after a settings change notification, stops itself and sends one
        /// cameraSettingsChanged message for the whole burst.
        /// </summary>
        System.Timers.Timer _cameraSettingsTimer;
        /// <summary>
        /// Sends a nil-data heartbeat every 2000 ms on a pool thread, whether or not a client is
        /// connected.
        /// </summary>
        System.Timers.Timer _heartbeatTimer;

        public MainWindow()
        {
            // Applies the designer settings first, so the form is disabled, minimized and fully
            // transparent before anything else runs.
            InitializeComponent();

            _connectedCamera = null;

            _deviceManager = new DeviceManager(this);

            // Created disabled and started only by a CameraSettingsChanged notification in
            // cameraNotifyCallback.
            _cameraSettingsTimer = new System.Timers.Timer(200);
            _cameraSettingsTimer.Enabled = false;
            _cameraSettingsTimer.Elapsed += OnCameraSettingsTimer;

            // The server polls with a Windows Forms timer, so HandleTetherMessage runs on this
            // form's UI thread once the message loop is running. If the socket server cannot be
            // created, the error is shown and this form is closed.
            _tetherServer = new AlrinorTetherServer.CAlrinorTetherServer(HandleTetherMessage, this);

            // Device-change messages only report later arrivals, so this reads the current device
            // list once at startup.
            _deviceManager.HandleDeviceConnectMessage();   // get info from any already-connected cameras so we don't miss them

            _heartbeatTimer = new System.Timers.Timer(2000);
            _heartbeatTimer.Elapsed += OnHeartbeatTimer;
            _heartbeatTimer.Start();
        }

        /// <summary>
        /// Watches for device arrival and removal so the device manager's list stays current
        /// between listDevices requests.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            switch (m.Msg)
            {
                case DeviceManager.WM_DEVICECHANGE:
                {
                    // WM_DEVICECHANGE message. collect info for current device-list contents
                    _deviceManager.HandleDeviceConnectMessage();
                    break;
                }
            }

            // Runs for every message, including WM_DEVICECHANGE, so default window processing is
            // never skipped.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Returning 0 makes the tether server stop its timer, close the socket and exit the
        /// process. Any other value keeps polling. Unknown or empty message types return 1 and send
        /// no reply.
        /// </summary>
        protected int HandleTetherMessage(int messageId, string messageType, AgCLRTE messageDataTE)
        {
            if (messageType == "listDevices")
            {
                AgCLRTE devices = _deviceManager.GetDeviceList();
                _tetherServer.SendMessageToClient(messageId, "ok", devices);
            }
            else if (messageType == "getDeviceInfo")
            {
                // do nothing since device obtained when connection was made
            }
            else if (messageType == "connectDevice")
            {
                // A connectDevice whose data is not a table, or has no device_id, gets no reply at
                // all.
                if( messageDataTE.getElementType() == AgCLRElementType.TABLE )
                {
                    // expect to find a device_id corresponding to the desired device
                    AgCLRTE found = messageDataTE.elementForKey("device_id");
                    if (found != null)
                    {
                        string deviceId = found.getAsString();
                        // On success this assigns the connected camera to _connectedCamera through
                        // the ref argument.
                        AlrinorTetherError result = _deviceManager.ConnectCamera(deviceId, ref _connectedCamera);
                        if (result == AlrinorTetherError.SUCCESS)
                        {
                            AgCLRTE nilValue = new AgCLRTE();
                            nilValue.setAsNil();
                            _tetherServer.SendMessageToClient(messageId, "ok", nilValue);

                            // Handlers are attached after the ok reply, so events from this camera
                            // reach the client only after it has seen the connect succeed.
                            _connectedCamera.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(cameraPropertyChanged);
                            _connectedCamera.NotifyHandler += new NotifyHandlerDelegate(cameraNotifyCallback);
                        }
                        else
                        {
                            this.SendErrorMessage(messageId, (int)result);
                        }
                    }
                }
            }
            else if (messageType == "disconnectDevice")
            {
                // No reply is sent. Once the field is cleared, settings timer ticks send nothing.
                _deviceManager.DisconnectCamera();
                _connectedCamera = null;
            }
            else if (messageType == "doCapture")
            {
                bool result = false;
                // With no camera, result stays false and the client gets error code -1.
                if (_connectedCamera != null)
                {
                    result = _connectedCamera.ReleaseCam(0);
                }
                if (result)
                {
                    AgCLRTE nilValue = new AgCLRTE();
                    nilValue.setAsNil();
                    _tetherServer.SendMessageToClient(messageId, "ok", nilValue);
                }
                else
                {
                    SendErrorMessage(messageId, -1);
                }

            }
            else if (messageType == "getCameraSettings")
            {
                // With no connected camera, the client gets error code -1, as for doCapture.
                AgCLRTE cameraSettings = getCameraSettings();
                if (cameraSettings != null)
                {
                    _tetherServer.SendMessageToClient(messageId, "ok", cameraSettings);
                }
                else
                {
                    SendErrorMessage(messageId, -1);
                }
            }
            else if (messageType == "downloadThumbnail")
            {

            }
            else if (messageType == "getCaptureInfo")
            {

            }
            else if (messageType == "startDownload")
            {

            }
            else if (messageType == "shutdown")
            {
                // returning 0 breaks out of message handling loop
                return 0;
            }
            else if (messageType == "doTheShutdown")
            {
                // Still returns 1, so the tether server does not call Environment.Exit itself; the
                // application message loop is ended instead.
                Application.Exit();
            }

            return 1;
        }

        /// <summary>
        /// Sends an error with a code only, so the error_message key is left out.
        /// </summary>
        public void SendErrorMessage(int messageId, int errorCode)
        {
            SendErrorMessage( messageId, errorCode, null );
        }

        /// <summary>
        /// Builds a table holding error_code as a double, plus error_message when one is given. For
        /// example, code 3 with message "busy" becomes error_code 3.0 and error_message "busy"
        /// under type "error".
        /// </summary>
        public void SendErrorMessage(int messageId, int errorCode, string errorMessage)
        {
            string errMsg = (errorMessage == null) ? "(undefined)" : errorMessage;
            string.Format("SendErrorMessage - error code: {0}, error message: {1}\n", errorCode, errMsg);

            AgCLRTE dataTable = new AgCLRTE();
            dataTable.setAsTable();
            dataTable.setValueForKey(new AgCLRTE("error_code"), new AgCLRTE((double)errorCode));
            if (errorMessage != null)
            {
                dataTable.setValueForKey(new AgCLRTE("error_message"), new AgCLRTE(errorMessage));
            }

            _tetherServer.SendMessageToClient(messageId, "error", dataTable);
        }

        private void cameraPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Boolean isEqual;
            isEqual = e.PropertyName.Equals("IsCamAvailable", StringComparison.OrdinalIgnoreCase);
        }

        public AlrinorTetherServer.CAlrinorTetherServer TetherServer
        {
            get { return _tetherServer; }
        }

        /// <summary>
        /// eventData must be a Dictionary&lt;string, object&gt; holding every key its event type
        /// reads below. A missing key throws KeyNotFoundException, and a value of the wrong type
        /// throws InvalidCastException. These pushes use message id 0 because they answer no
        /// request.
        /// </summary>
        private void cameraNotifyCallback(object sender, EventType eventType, object eventData)
        {
            if( eventType == EventType.ObjectWasAdded )
            {
                AgCLRTE dataTable = new AgCLRTE();
                dataTable.setAsTable();

                Dictionary<string, object> eventParams = (Dictionary<string, object>)eventData;
                string filePath = (string)eventParams["file_path"];
                string fileName = (string)eventParams["file_name"];
                int captureId = (int)eventParams["capture_id"];
                bool hasSidecar = (bool)eventParams["has_sidecar"];

                dataTable.setValueForKey("file_name", new AgCLRTE(fileName));
                dataTable.setValueForKey("file_path", new AgCLRTE(filePath));
                dataTable.setValueForKey("capture_id", new AgCLRTE((double)captureId));
                // The flag travels as a number like the other fields: true becomes 1.0 and false
                // becomes 0.0.
                dataTable.setValueForKey("has_sidecar", new AgCLRTE((double)(hasSidecar ? 1 : 0)));

                _tetherServer.SendMessageToClient(0, "objectWasAdded", dataTable);            
            }
            else if( eventType == EventType.ThumbnailWasDownloaded )
            {
                AgCLRTE dataTable = new AgCLRTE();
                dataTable.setAsTable();

                Dictionary<string, object> eventParams = (Dictionary<string, object>)eventData;
                string filePath = (string)eventParams["file_path"];
                string fileName = (string)eventParams["file_name"];
                int captureId = (int)eventParams["capture_id"];
                string thumbnailPath = (string)eventParams["thumbnail_path"];
                int imageOrientation = (int)eventParams["image_orientation"];

                dataTable.setValueForKey("file_name", new AgCLRTE(fileName));
                dataTable.setValueForKey("file_path", new AgCLRTE(filePath));
                dataTable.setValueForKey("capture_id", new AgCLRTE((double)captureId));
                dataTable.setValueForKey("thumbnail_path", new AgCLRTE(thumbnailPath));
                dataTable.setValueForKey("image_orientation", new AgCLRTE((double)imageOrientation));

                _tetherServer.SendMessageToClient( 0, "thumbnailWasDownloaded", dataTable);            

            }
            else if( eventType == EventType.ObjectDownloadComplete )
            {
                AgCLRTE dataTable = new AgCLRTE();
                dataTable.setAsTable();

                Dictionary<string, object> eventParams = (Dictionary<string, object>)eventData;
                string filePath = (string)eventParams["file_path"];
                int captureId = (int)eventParams["capture_id"];

                dataTable.setValueForKey("file_path", new AgCLRTE(filePath));
                dataTable.setValueForKey("capture_id", new AgCLRTE((double)captureId));

                _tetherServer.SendMessageToClient(0, "fileDownloadComplete", dataTable);            

            }
            else if ( eventType == EventType.CameraSettingsChanged )
            {
                // Start on a timer that is already running does not push its deadline back. For
                // example, changes at 0, 50 and 150 ms all fold into a single send at about 200
                // ms.
                _cameraSettingsTimer.Start();
            }
        }

        /// <summary>
        /// Returns null when no camera is connected. Numeric settings are sent as doubles, while
        /// aperture is passed as it is.
        /// </summary>
        private AgCLRTE getCameraSettings()
        {
            // The table is allocated before the null check, so it is simply discarded when no
            // camera is connected.
            AgCLRTE returnValue = new AgCLRTE();
            returnValue.setAsTable();

            // Read once: the settings timer calls this on a pool thread while a disconnect may
            // clear the field.
            Camera camera = _connectedCamera;
            if (camera == null)
            {
                return null;
            }
            CamSettings settings = camera.CamSettings;

            // Each value is cast to double because the message tree carries numbers as doubles,
            // the same way messageId is sent.
            returnValue.setValueForKey("batteryLevel", new AgCLRTE((double)settings.BatteryBodyStatus));
            returnValue.setValueForKey("exposureMode", new AgCLRTE((double)settings.ExposureMode));
            returnValue.setValueForKey("aperture", new AgCLRTE(settings.Aperture));
            returnValue.setValueForKey("exposureCompensation", new AgCLRTE((double)settings.ExposureCompensation));
            returnValue.setValueForKey("isoSpeed", new AgCLRTE((double)settings.IsoSpeed));
            returnValue.setValueForKey("flashCompensation", new AgCLRTE((double)settings.FlashCompensation));
            returnValue.setValueForKey("bracketingImageNumbers", new AgCLRTE((double)settings.BracketingImageNumbers));
            returnValue.setValueForKey("bracketingDeltaEV", new AgCLRTE((double)settings.BracketingDeltaEV));
            returnValue.setValueForKey("whiteBalance", new AgCLRTE((double)settings.WhiteBalance));
            returnValue.setValueForKey("whiteBalanceColorTemp", new AgCLRTE((double)settings.WhiteBalanceColourTemp));
            returnValue.setValueForKey("fileFormat", new AgCLRTE((double)settings.FileFormat));
            returnValue.setValueForKey("resolutionDNG", new AgCLRTE((double)settings.ResolutionDNG));
            returnValue.setValueForKey("resolutionJPG", new AgCLRTE((double)settings.ResolutionJPG));
            returnValue.setValueForKey("shutter", new AgCLRTE((double)settings.ShutterTime));

            return returnValue;
        }

        /// <summary>
        /// Runs on a pool thread. Stopping the timer before the settings are read makes one message
        /// per burst of changes, and a change arriving during the read or send starts it again.
        /// Nothing is sent once the camera has been disconnected.
        /// </summary>
        private void OnCameraSettingsTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Stopping here lets a notification that arrives during the read or send start a fresh
            // 200 ms window, so that change is not lost.
            _cameraSettingsTimer.Stop();
            AgCLRTE messageDataTE = getCameraSettings();
            if (messageDataTE != null)
            {
                _tetherServer.SendMessageToClient(0, "cameraSettingsChanged", messageDataTE);
            }
        }

        /// <summary>
        /// Sent with id 0 and nil data. SendMessageToClient drops it when no client is connected or
        /// the socket has failed.
        /// </summary>
        private void OnHeartbeatTimer(Object source, System.Timers.ElapsedEventArgs e)
        {
            AgCLRTE messageDataTE = new AgCLRTE();
            messageDataTE.setAsNil();
            _tetherServer.SendMessageToClient(0, "heartbeat", messageDataTE);
        }

    }
}
