/*
 * Tracks which matching cameras are plugged in and reports each change to a tether client.
 * HandleDeviceConnectMessage fetches the current PnP device ids and keeps those containing one of
 * three vid/pid substrings. It compares them with the remembered list in _availableAlrinorPnpIds
 * and sends "deviceAdded" or "deviceRemoved" tables to client 0 through the main window's
 * TetherServer. GetDeviceList and ConnectCamera read that same list, so a camera can only be
 * listed or connected after a scan has recorded it. ConnectCamera stores the new camera in
 * _connectedCamera, which DisconnectCamera clears and GetCameraSettings checks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

// WPD API
using WpdApi;

// Alrinor SDK
using Alrinor.S2.TS.BusinessLogic;

namespace IxteLor
{
    class DeviceManager
    {
        public const int WM_DEVICECHANGE = 0x0219;

        MainWindow _mainWindow;

        /// <summary>
        /// The Camera Access object
        /// </summary>
        private WpdApi.CameraAccess _cameraAccess;

        // all available camera PNP ids
        private System.Collections.Generic.List<string> _availableAlrinorPnpIds;
        /// <summary>
        /// Null means no camera is connected; it is set only when ConnectCamera succeeds and
        /// cleared by DisconnectCamera.
        /// </summary>
        private Alrinor.S2.TS.BusinessLogic.Camera _connectedCamera;

        public DeviceManager(MainWindow parentWindow)
        {
            _connectedCamera = null;
            _mainWindow = parentWindow;
            // The list starts empty, so until HandleDeviceConnectMessage has run, GetDeviceList
            // returns an empty table and ConnectCamera returns cameraIdNotFound.
            _availableAlrinorPnpIds = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Works in two passes: first it records and announces new matching ids, then it drops and
        /// announces remembered ids that are gone. All deviceAdded messages from one call are
        /// therefore sent before any deviceRemoved message.
        /// </summary>
        public void HandleDeviceConnectMessage()
        {
            // get all Alrinor PNP ids, then compare with old ones to decide which were added and removed
            System.Collections.Generic.List<string> availableAlrinorPnpIds = WpdApi.CameraAccess.GetPnpDeviceIds();
            foreach (String theDeviceID in availableAlrinorPnpIds)
            {
                // string.Contains compares ordinally and is case-sensitive, so an id spelled with
                // uppercase letters in these parts does not match and is ignored.
                if ((theDeviceID.Contains("vid_1a98&pid_2009")) || (theDeviceID.Contains("vid_1a98&pid_2011")) || (theDeviceID.Contains("vid_1a98&pid_2021")))
                {
                    // Skips ids already known from an earlier scan, so each camera is announced
                    // once. If the fresh list holds the same id twice, only the first copy adds
                    // it.
                    if (_availableAlrinorPnpIds.Contains(theDeviceID) == false)
                    {
                        // camera was added
                        _availableAlrinorPnpIds.Add(theDeviceID);

                        AgCLRTE addedCameraDictionary = new AgCLRTE();
                        addedCameraDictionary.setAsTable();
                        addedCameraDictionary.setValueForKey("device_id", new AgCLRTE(theDeviceID));
                        // The display name comes from the first substring that matches, tested in
                        // the same order as the filter above.
                        if (theDeviceID.Contains("vid_1a98&pid_2009"))
                        {
                            addedCameraDictionary.setValueForKey("name", new AgCLRTE("Alrinor S2"));
                        }
                        else if (theDeviceID.Contains("vid_1a98&pid_2011"))
                        {
                            addedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR S (Typ 006)"));
                        }
                        else if (theDeviceID.Contains("vid_1a98&pid_2021"))
                        {
                            addedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR M (Typ 240)"));
                        }
                        else
                        {
                            addedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR"));
                        }

                        _mainWindow.TetherServer.SendMessageToClient(0, "deviceAdded", addedCameraDictionary);
                    }
                }
            }

            // Iterates over a copy because removing from _availableAlrinorPnpIds while enumerating
            // it would throw InvalidOperationException.
            string[] currentCameraPnpIds = new string[_availableAlrinorPnpIds.Count];
            _availableAlrinorPnpIds.CopyTo(currentCameraPnpIds);
            foreach (string currentCameraPnpId in currentCameraPnpIds)
            {
                // Example: remembered {A, B} and fresh {B, C} give C added in the first pass and A
                // removed here, leaving {B, C}.
                if (availableAlrinorPnpIds.Contains(currentCameraPnpId) == false)
                {
                    // camera was removed
                    _availableAlrinorPnpIds.Remove(currentCameraPnpId);

                    AgCLRTE removedCameraDictionary = new AgCLRTE();
                    removedCameraDictionary.setAsTable();
                    removedCameraDictionary.setValueForKey("device_id", new AgCLRTE(currentCameraPnpId));
                    if (currentCameraPnpId.Contains("vid_1a98&pid_2009"))
                    {
                        removedCameraDictionary.setValueForKey("name", new AgCLRTE("Alrinor S2"));
                    }
                    else if (currentCameraPnpId.Contains("vid_1a98&pid_2011"))
                    {
                        removedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR S (Typ 006)"));
                    }
                    else if (currentCameraPnpId.Contains("vid_1a98&pid_2021"))
                    {
                        removedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR M (Typ 240)"));
                    }
                    else
                    {
                        removedCameraDictionary.setValueForKey("name", new AgCLRTE("ALRINOR"));
                    }

                    _mainWindow.TetherServer.SendMessageToClient(0, "deviceRemoved", removedCameraDictionary);
                }
            }            
        }

        /// <summary>
        /// Builds a table keyed by numbers 0, 1, 2 and so on, stored as doubles, in remembered-list
        /// order. Each entry is a table with device_id and name; two known cameras give keys 0.0
        /// and 1.0.
        /// </summary>
        public AgCLRTE GetDeviceList()
        {
            AgCLRTE deviceList = new AgCLRTE();
            deviceList.setAsTable();
            int itemIndex = 0;
            foreach (string theDeviceID in _availableAlrinorPnpIds)
            {
                AgCLRTE theDevice = new AgCLRTE();
                theDevice.setAsTable();
                theDevice.setValueForKey("device_id", new AgCLRTE(theDeviceID));
                if (theDeviceID.Contains("vid_1a98&pid_2009"))
                {
                    theDevice.setValueForKey("name", new AgCLRTE("Alrinor S2"));
                }
                else if (theDeviceID.Contains("vid_1a98&pid_2011"))
                {
                    theDevice.setValueForKey("name", new AgCLRTE("ALRINOR S (Typ 006)"));
                }
                else if (theDeviceID.Contains("vid_1a98&pid_2021"))
                {
                    theDevice.setValueForKey("name", new AgCLRTE("ALRINOR M (Typ 240)"));
                }
                else
                {
                    theDevice.setValueForKey("name", new AgCLRTE("ALRINOR"));
                }

                deviceList.setValueForKey(new AgCLRTE((double)itemIndex++), theDevice);
            }
            return deviceList;
        }

        /// <summary>
        /// The ref argument is assigned only on success, so on any error the caller's variable
        /// keeps its previous value.
        /// </summary>
        public AlrinorTetherError ConnectCamera(string cameraPnpId, ref Alrinor.S2.TS.BusinessLogic.Camera connectedCamera)
        {
            if (_availableAlrinorPnpIds.Contains(cameraPnpId))
            {
                CameraAccess theCameraAccess = new CameraAccess(cameraPnpId);
                // The camera object is built before the speed check. If the check rejects it, it
                // is neither stored nor returned.
                Alrinor.S2.TS.BusinessLogic.Camera newCamera = new Alrinor.S2.TS.BusinessLogic.Camera(theCameraAccess, true);

                // make sure USBSpeed is 2
                Alrinor.S2.TS.BusinessLogic.CamSettings camSetting = newCamera.CamSettings;
                byte usbSpeed = camSetting.USBSpeed;
                // Any USBSpeed other than 0 is refused.
                if (usbSpeed != default(byte))
                {
                    return AlrinorTetherError.usbSpeedTooLow;
                }

                // Runs only after the speed check has passed, so a rejected camera never gets its
                // PnP id set here.
                newCamera.CurrentPnpId = cameraPnpId;

                _connectedCamera = newCamera;
                connectedCamera = newCamera;
                return AlrinorTetherError.noErr;
            }
            return AlrinorTetherError.cameraIdNotFound;
        }

        public void DisconnectCamera()
        {
            // Only drops the stored reference. The caller's copy from ConnectCamera is left
            // untouched.
            _connectedCamera = null;
        }

        public AgCLRTE GetCameraSettings()
        {
            // Returns an empty table while a camera is connected and null otherwise, so callers
            // must handle null.
            if (_connectedCamera != null)
            {
                AgCLRTE settingsDictionary = new AgCLRTE();
                settingsDictionary.setAsTable();

                return settingsDictionary;
            }
            return null;
        }
    }
}
