using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Alrinor.S2.TS.BusinessLogic {
  /// <summary>
  /// Defines a class that contains all settings of the camera
  /// </summary>
  public class CamSettings : INotifyPropertyChanged {
    /// <summary>
    /// A delegate to allow lower-level objects to notify higher-level
    /// objects about the changes in the settings.
    /// </summary>
    public delegate void CompositeSettingEventHandler(object sender, CompositeSettingEventArgs cse);

    /// <summary>
    /// An event that will be called when any setting of the camera is changed.
    /// </summary>
    public event CompositeSettingEventHandler CompositeSettingChanged;

    /// <summary>
    /// The delegate that you can set in case you want to be notified directly about
    /// each and every individual setting in the CamSettings class.
    /// </summary>
    private Camera.ChangeSettingsDelegate SendSettingChangedMessage;

    /// <summary>
    /// This delegate should be called whenever a property is changed in order to notify
    /// objects who are connected to the this settings object 
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Holds the raw byte array of the DigSettings structure in which the camera stores all
    /// of its settings in binary.
    /// </summary>
    private byte[] rawSettings;

    /// <summary>
    /// Holds a value indicating whether bulb self timer mode is currently set or not
    /// </summary>
    private bool bulbSelftimerMode;

    /// <summary>
    /// A camera value converter object which allows us to convert actual 
    /// aperture and shutter time values to the arbitrary values that 
    /// does not have any relation with the actual gap eperture, focal length
    /// or shutter time, that instead the camera uses.
    /// </summary>
    private CameraValueConverter cameraValueConverter;

    /// <summary>
    /// This field holds the last AutoPowerOff setting value
    /// This field needed to restore previous setting when we turn off bulb/selfimer mode
    /// </summary>
    private byte lastAutoPowerOffMode;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="rawSettings">The byte array to be used as raw settings</param>
    /// <param name="csd">The delegate to call whenever a setting is changed</param>
    public CamSettings(byte[] rawSettings, Camera.ChangeSettingsDelegate csd) {
      this.rawSettings = rawSettings;
      this.SendSettingChangedMessage = csd;
      this.cameraValueConverter = new CameraValueConverter();
    }

    /// <summary>
    /// Without a delegate, setters change only the bytes and never notify the camera link.
    /// </summary>
    public CamSettings(byte[] rawSettings) {
      this.rawSettings = rawSettings;
      this.cameraValueConverter = new CameraValueConverter();
    }

    public CamSettings() {
      // 100 bytes covers the highest offset used here, 0x62 (98).
      this.rawSettings = new byte[100];
      this.cameraValueConverter = new CameraValueConverter();
    }

    /// <summary>
    /// AEAFL mode: 
    ///    off, 
    ///    AE ON AF release,
    ///    AE hold AF release, 
    ///    AE ON AF ON, 
    ///    AE hold AF ON
    ///   byte AEAFL
    /// </summary>
    public byte AEAFLock {
      get {
        return this.rawSettings[0x3C];
      }
      set {
        if (this.rawSettings[0x3c] != value) {
          this.rawSettings[0x3c] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage();
          }
        }
      }
    }

    /// <summary>
    /// The aperture that the camera lens is currently set.
    /// </summary>
    public double Aperture {
      get {
        return BitConverter.ToInt16(this.rawSettings, 0x48);
      }
      set {
        // Zero is ignored and leaves the stored aperture as it is.
        if (value == 0) {
          return;
        }

        // The value is rounded to one decimal before lookup, so 5.63 looks up 5.6. The getter
        // returns the stored camera code at 0x48, not the value passed here.
        byte[] newAperture = BitConverter.GetBytes(this.cameraValueConverter.ApertureConverter[Math.Round(value, 1)]);
        if (BitConverter.ToInt16(this.rawSettings, 0x48) != this.cameraValueConverter.ApertureConverter[Math.Round(value, 1)]) {
          newAperture.CopyTo(this.rawSettings, 0x48);
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage();
          }

        }
      }
    }

    /// <summary>
    /// The AutoPowerOff time of the camera in seconds.
    /// 0 is for "OFF"
    /// byte AutoPowerOff
    /// </summary>
    public byte AutoPowerOff {
      get {
        return this.rawSettings[0x2f];
      }
      set {
        if (this.rawSettings[0x2f] != value) {
          this.rawSettings[0x2f] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Percentage of battery remaining on the main battery.
    /// 0...100 [% T.B.B.]
    /// int BatteryBodyStatus
    /// </summary>
    public int BatteryBodyStatus {
      get {
        return this.rawSettings[0x42];
      }
      set {
        if (this.rawSettings[0x42] != (byte)value) {
          this.rawSettings[0x42] = (byte)value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Number of battery packs in the camera.
    ///  0..2
    ///  byte BatteryCount
    /// </summary>
    public byte BatteryCount {
      get {
        return this.rawSettings[0x41];
      }
      set {
        if (this.rawSettings[0x41] != value) {
          this.rawSettings[0x41] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Battery level of the handgrip battery, mapped to a level index.
    /// byte BatteryHandGripStatus
    /// </summary>
    public byte BatteryHandGripStatus {
      get {
        int batteryHandGripStatusValue = this.rawSettings[0x43];
        // Raw 255 is mapped to level 8 before the percentage thresholds are checked.
        if (batteryHandGripStatusValue == 255) {
          return 8;
        }

        // Thresholds are strict, so each boundary value falls into the lower level: 90 gives 1, 60
        // gives 2, 3 and 0 give 7.
        if (batteryHandGripStatusValue > 90) {
          return 0;
        }

        if (batteryHandGripStatusValue > 75) {
          return 1;
        }

        if (batteryHandGripStatusValue > 50) {
          return 2;
        }

        if (batteryHandGripStatusValue > 25) {
          return 3;
        }

        if (batteryHandGripStatusValue > 10) {
          return 4;
        }

        if (batteryHandGripStatusValue > 5) {
          return 5;
        }

        if (batteryHandGripStatusValue > 3) {
          return 6;
        }

        return 7;
      }
      set {
        // The setter stores a raw percentage, not a level, so reading back after setting 60
        // returns 2.
        if (this.rawSettings[0x43] != value) {
          this.rawSettings[0x43] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Current battery source indicates what is the current source of power for the camera.
    /// battery in the body 0, battery in the handgrip 1.
    /// byte BatterySource
    /// </summary>
    public byte BatterySource {
      get {
        int batteryCountValue = this.rawSettings[0x41];
        // Derived from the battery count at 0x41: a count of 1 gives 0, and counts of 0 or 2 give
        // 1.
        return (batteryCountValue == 1) ? (byte)0 : (byte)1;
      }
      // Writes are ignored. The setter makes CanWrite true so UpdateSettings reports changes to
      // this value.
      set {
        // The battery source cannot be set.
      }
    }

    /// <summary>
    /// Specifies the range of 3 shot exposure bracketing.
    ///  Value range from 1 to 250.The option only valid in 3 shot mode not 3 frame per second.
    ///  byte BracketingDeltaEV 
    /// </summary>
    public byte BracketingDeltaEV {
      get {
        return (this.rawSettings[0x06]);
      }
      set {
        if (this.rawSettings[0x06] != value) {
          this.rawSettings[0x06] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Sets the shooting mode of the camera to continuous or one shot.
    /// byte BracketingImageNumbers
    /// </summary>
    public byte BracketingImageNumbers {
      get {
        return (this.rawSettings[0x5]);
      }
      set {
        if (this.rawSettings[0x5] != value) {
          // The count is written before DriveMode is reassigned. The nested DriveMode setter then
          // finds 0 at 0x5 and its call back into this setter does nothing, which ends the
          // recursion.
          this.rawSettings[0x5] = value;

          if (value == 0) {
            // Reassigning the current drive byte does not change it. This goes through the
            // DriveMode setter for its side effect of raising BracketingImageText.
            this.DriveMode = this.rawSettings[0x1];
            OnPropertyChanged(new PropertyChangedEventArgs("DriveMode"));
          }
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Getter for Bracketing Image Number corresponding to combobox values
    /// </summary>
    public byte BracketingImageText {
      get {
        // Combobox index is the raw count minus one, clamped at zero. Raw 3 gives 2, and raw 1 and
        // raw 0 both give 0.
        return (Convert.ToByte(Math.Max(this.rawSettings[0x5] - 1, 0)));
      }
      set {
        if (this.rawSettings[0x5] != value + 1) {
          // The raw count is index plus one: index 2 stores 3. Index 255 makes Convert.ToByte(256)
          // throw OverflowException. No DriveMode notification is raised here.
          this.rawSettings[0x5] = Convert.ToByte(value + 1);
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Getter for Bulb Selftimer Mode
    /// </summary>
    public bool BulbSelftimerMode {
      get {
        return this.bulbSelftimerMode;
      }
    }

    /// <summary>
    /// Color profile applied on displayed image in Display and Playback mode.
    /// eightbit sRGB 0, eightbit AdobeRGB 1.
    /// byte ColourManagement
    /// </summary>
    public byte ColourManagement {
      get {
        return this.rawSettings[0x14];
      }
      set {
        if (this.rawSettings[0x14] != value) {
          this.rawSettings[0x14] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The shooting mode of the camera (single,
    /// continuous low, continuous high, self timer, bracketing)
    /// byte DriveMode
    /// </summary>
    public byte DriveMode {
      get {
        // Every read of DriveMode recomputes the bulb self timer flag. It is true only when the
        // raw drive byte is 2 or 3 and bulb ("B") is selected, which the ShutterTime setter stores
        // as exposure mode 4.
        if (this.rawSettings[0x1] == 2 || this.rawSettings[0x1] == 3) {
          if (this.ExposureMode == 4) {
            this.bulbSelftimerMode = true;
          }
          else {
            this.bulbSelftimerMode = false;
          }
        }
        else {
          this.bulbSelftimerMode = false;
        }

        // Raised on every read, including reads made by UpdateSettings and by UI bindings, so
        // reading DriveMode always notifies BulbSelftimerMode listeners.
        OnPropertyChanged(new PropertyChangedEventArgs("BulbSelftimerMode"));

        // 4 is not stored at 0x1. It is reported whenever the bracketing count at 0x5 is nonzero,
        // whatever the raw drive byte holds.
        if (this.BracketingImageNumbers == 0) {
          return this.rawSettings[0x1];
        } else {
          return 4;
        }
      }
      set {
        // A real drive mode change writes the byte and clears the bracketing count directly,
        // bypassing the BracketingImageNumbers setter so that setter does not call back into
        // DriveMode.
        if (value != 4 && this.rawSettings[0x1] != value) {
          this.rawSettings[0x1] = value;
          this.rawSettings[0x5] = 0;

          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
          OnPropertyChanged(new PropertyChangedEventArgs("BracketingImageText"));
        }
        else if (value != 4) {
          this.BracketingImageNumbers = 0;
          OnPropertyChanged(new PropertyChangedEventArgs("BracketingImageText"));
        }
        else if (value == 4) {
          // Selecting 4 stores drive byte 0 without its own message. The message comes from
          // BracketingImageNumbers, and only if the count was not already 1.
          this.rawSettings[0x1] = 0;
          this.BracketingImageNumbers = 1;
          OnPropertyChanged(new PropertyChangedEventArgs("BracketingImageText"));
        }
      }
    }

    /// <summary>
    /// Exposure compensation value in 1/3, 1/2 and 0.01 EV steps
    /// byte ExposureCompensation
    /// </summary>
    public byte ExposureCompensation {
      get {
        return this.rawSettings[0x04];
      }
      set {
        if (this.rawSettings[0x04] != value) {
          this.rawSettings[0x04] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The current metering mode of the camera.
    /// byte ExposureMeteringMode
    /// </summary>
    public byte ExposureMeteringMode {
      get {
        return this.rawSettings[0x03];
      }
      set {
        if (this.rawSettings[0x03] != value) {
          this.rawSettings[0x03] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Setting of camera exposure program in PASM mode dial.
    /// byte ExposureMode
    /// </summary>
    public byte ExposureMode {
      get {
        return this.rawSettings[0x47];
      }
      set {
        if (this.rawSettings[0x47] != value) {
          this.rawSettings[0x47] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// byte FeatureFlags
    /// </summary>
    public byte FeatureFlags {
      get {
        return this.rawSettings[0x62];
      }
      set {
        if (this.rawSettings[0x62] != value) {
          this.rawSettings[0x62] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Image file type to save.
    /// byte FileFormat
    /// </summary>
    public byte FileFormat {
      get {
        return this.rawSettings[0x0F];
      }
      set {
        if (this.rawSettings[0x0F] != value) {
          this.rawSettings[0x0F] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// short FlashCompensation
    /// </summary>
    public short FlashCompensation {
      get {
        return (BitConverter.ToInt16(this.rawSettings, 0x52));
      }
      set {
        if (BitConverter.ToInt16(this.rawSettings, 0x52) != value) {
          byte[] newFlashCompensation = BitConverter.GetBytes(value);
          newFlashCompensation.CopyTo(this.rawSettings, 0x52);
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Focus confirmation rating. From -3 to +3. Makes sense only in 
    /// auto focus mode.
    /// int FocusConfirmation
    /// </summary>
    public int FocusConfirmation {
      get {
        // Stored as a signed byte: -3 is held as 253 and sign-extended back to -3 on read.
        return (sbyte)(this.rawSettings[0x50]);
      }
      set {
        // Out-of-range values are truncated to a signed byte, so 200 becomes -56.
        if (this.rawSettings[0x50] != (byte)(sbyte)value) {
          this.rawSettings[0x50] = (byte)(sbyte)value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The focus distance that the camera lens is currently set.
    /// uint FocusDistance
    /// </summary>
    public uint FocusDistance {
      get {
        // Occupies four bytes, 0x4C to 0x4F, between the shutter time at 0x4A and the focus
        // confirmation at 0x50.
        return (BitConverter.ToUInt32(this.rawSettings, 0x4C));
      }
      set {
        byte[] newFocusDistance = BitConverter.GetBytes(value);
        if (BitConverter.ToUInt32(this.rawSettings, 0x4C) != value) {
          newFocusDistance.CopyTo(this.rawSettings, 0x4C);
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Focus mode (Value range from 0 to 3. Focusmode are manual, Resolution-AF, Speed-AF).
    /// byte FocusMode
    /// </summary>
    public byte FocusMode {
      get {
        return this.rawSettings[0x2];
      }
      set {
        if (this.rawSettings[0x2] != value) {
          this.rawSettings[0x2] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Indicates whether the aperture can be edited manually in the current exposure mode.
    /// </summary>
    public bool IsApertureEditable {
      get {
        return (this.ExposureMode != 1 && this.ExposureMode != 3 && this.ExposureMode != 5);
      }
      // Empty setter, so UpdateSettings reports a change to this value. Exposure modes 1, 3 and 5
      // make the aperture read-only.
      set { }
    }

    /// <summary>
    /// True if auto power mode setting value is zero
    /// </summary>
    public bool IsAutoPowerModeOff {
      get {
        return this.AutoPowerOff == 0;
      }
      set { /* Do nothing */ }
    }

    /// <summary>
    /// This indicates whether or not the file system is
    /// currently operating off of an SD card attached
    /// to the camera.
    /// </summary>
    public bool IsCamAvailable {
      get {
        return this.StorageType == 2;
      }
      set { /* do nothing */ }
    }

    /// <summary>
    /// Indicates whether the shutter time can be edited manually in the current exposure mode.
    /// </summary>
    public bool IsShutterTimeEditable {
      get {
        return (this.ExposureMode != 2 && this.ExposureMode != 3 && this.ExposureMode != 5);
      }
      // Exposure modes 2, 3 and 5 make the shutter read-only. Mode 3 and mode 5 lock both this and
      // the aperture.
      set { }
    }

    /// <summary>
    /// byte IsoMode
    /// </summary>
    public byte IsoMode {
      get {
        return this.rawSettings[0xA];
      }
      set {
        if (this.rawSettings[0xA] != value) {
          this.rawSettings[0xA] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// short IsoSpeed
    /// </summary>
    public short IsoSpeed {
      get {
        // Two bytes, 0x45 and 0x46, ending just before the exposure mode byte at 0x47.
        return BitConverter.ToInt16(this.rawSettings, 0x45);
      }
      /* No setter -- This is a RO setting */
    }

    /// <summary>
    /// Language ID of the camera menu.
    /// byte Language
    /// </summary>
    public byte Language {
      get {
        return this.rawSettings[0x40];
      }
      set {
        if (this.rawSettings[0x40] != value) {
          this.rawSettings[0x40] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Getter and Setter for LastAutoPowerOffMode
    /// </summary>
    internal byte LastAutoPowerOffMode {
      get {
        return this.lastAutoPowerOffMode;
      }
      set {
        this.lastAutoPowerOffMode = value;
      }
    }

    /// <summary>
    ///  White balance correction in A-B, M-G steps.
    ///  int LightBalance
    /// </summary>
    public int LightBalance {
      get {
        return (sbyte)(this.rawSettings[0x51]);
      }
      set {
        if (this.rawSettings[0x51] != (byte)(sbyte)value) {
          this.rawSettings[0x51] = (byte)(sbyte)value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The mirror lockup setting of the camera
    /// 
    /// byte MirrorUpMode
    /// </summary>
    [XmlIgnore]
    public byte MirrorUpMode {
      get {
        return this.rawSettings[9];
      }
      set {
        if (this.rawSettings[9] != value) {
          this.rawSettings[9] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Setter for ProgramVersion
    /// </summary>
    public Version ProgramVersion {
      set {
        // +94 byte progVersMajor,
        // +95 byte progVersMinor,
        // +96 byte progVersPatch
        this.rawSettings[0x5E] = (byte)value.Major;
        // Components are truncated to a byte. A version built from two parts has Build -1, which
        // is stored as 255.
        this.rawSettings[0x5F] = (byte)value.Minor;
        this.rawSettings[0x60] = (byte)value.Build;
      }
    }

    /// <summary>
    /// Getter and Setter for RawSettings
    /// </summary>
    internal byte[] RawSettings {
      get {
        // Returns the live array, so writes through it bypass every setter and notification.
        return this.rawSettings;
      }

      set {
        this.rawSettings = value;
      }
    }

    /// <summary>
    /// Resolution of the DNG files captured
    /// byte ResolutionDNG
    /// </summary>
    public byte ResolutionDNG {
      get {
        return this.rawSettings[0x10];
      }
      set {
        if (this.rawSettings[0x10] != value) {
          this.rawSettings[0x10] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Resolution to the jpg files captured
    /// byte ResolutionJPG
    /// </summary>
    public byte ResolutionJPG {
      get {
        return this.rawSettings[0x11];
      }
      set {
        if (this.rawSettings[0x11] != value) {
          this.rawSettings[0x11] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// byte tw_shutterModeContinuous
    /// </summary>
    public byte ShutterMode {
      get {
        return this.rawSettings[0x7];
      }
      set {
        if (this.rawSettings[0x7] != value) {
          this.rawSettings[0x7] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// The shutter speed that the camera is currently set
    /// </summary>
    public short ShutterTime {
      get {
        return (BitConverter.ToInt16(this.rawSettings, 0x4A));
      }
      set {
        if (Convert.ToString(value) != "B") {
          // The converter is keyed by the decimal string of the value, so 125 looks up "125".
          byte[] newShutterTime = BitConverter.GetBytes(this.cameraValueConverter.ShutterTimeManualControlConverter[Convert.ToString(value)]);
          if (BitConverter.ToInt16(this.rawSettings, 0x4a) != this.cameraValueConverter.ShutterTimeManualControlConverter[Convert.ToString(value)]) {
            // In exposure mode 4 the new time is stored silently. Switching ExposureMode from 4 to
            // 0 sends the single change message through that setter.
            if (this.ExposureMode == 4) {
              newShutterTime.CopyTo(this.rawSettings, 0x4A);
              this.ExposureMode = 0; //// Means PROG mode.
            }
            else {
              newShutterTime.CopyTo(this.rawSettings, 0x4A);
              if (this.SendSettingChangedMessage != null) {
                this.SendSettingChangedMessage();
              }
            }
          }
        }
        else {
          // Camera is not in self timer mode
          if (this.DriveMode != 2 && this.DriveMode != 3) {
            // Drive modes 2 and 3 leave the exposure mode unchanged.
            this.ExposureMode = 4;
          }
        }       
      }
    }

    /// <summary>
    /// byte StorageType
    /// </summary>
    public byte StorageType {
      get {
        return this.rawSettings[0x1A];
      }
      set {
        if (this.rawSettings[0x1A] != value) {
          this.rawSettings[0x1A] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Data transfer speed of the USB.
    ///  byte USBSpeed
    /// </summary>
    public byte USBSpeed {
      get {
        return this.rawSettings[0x0b];
      }
      set {
        if (this.rawSettings[0x0b] != value) {
          this.rawSettings[0x0b] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Warning ID reported by the camera.
    ///  byte Warning
    /// </summary>
    public byte Warning {
      get {
        return this.rawSettings[0x44];
      }
      set {
        if (this.rawSettings[0x44] != value) {
          this.rawSettings[0x44] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// White balance setting.
    /// byte WhiteBalance
    /// </summary>
    public byte WhiteBalance {
      get {
        return this.rawSettings[0x12];
      }
      set {
        if (this.rawSettings[0x12] != value) {
          this.rawSettings[0x12] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// White balance colour temperature value.
    /// byte WhiteBalanceColourTemp
    /// </summary>
    public byte WhiteBalanceColourTemp {
      get {
        return this.rawSettings[0x13];
      }
      set {
        if (this.rawSettings[0x13] != value) {
          this.rawSettings[0x13] = value;
          if (this.SendSettingChangedMessage != null) {
            this.SendSettingChangedMessage.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Method for setting all the raw settings
    /// </summary>
    /// <param name="newSettings">A byte array representing the new settings</param>
    public void ChangeRawSettings(byte[] newSettings) {
      // Aperture and shutter are read from the old array before it is replaced, turned from camera
      // codes back into the values their setters take, then written into the new one through
      // those setters.
      double aperture = this.cameraValueConverter.ApertureConverter.FirstOrDefault(a => a.Value == this.Aperture).Key;
      string shutterLabel = this.cameraValueConverter.ShutterTimeManualControlConverter.FirstOrDefault(t => t.Value == this.ShutterTime).Key;
      this.rawSettings = newSettings;
      // Each setter compares against the new array and sends a change message only if it differs,
      // so one call can send several messages. An unknown aperture code gives zero, which the
      // setter ignores; an unknown shutter code, or one whose label is not a whole number such as
      // "1s", is not written. Either way the new array's value stays.
      this.Aperture = aperture;
      short shutterTime;
      if (short.TryParse(shutterLabel, out shutterTime)) {
        this.ShutterTime = shutterTime;
      }
      // Forces StorageType 2, which makes IsCamAvailable true, and AutoPowerOff 0, which makes
      // IsAutoPowerModeOff true, regardless of the incoming bytes.
      this.StorageType = 2;
      this.AutoPowerOff = 0;
      // Without a change delegate, only the bytes change.
      if (this.SendSettingChangedMessage != null) {
        this.SendSettingChangedMessage();
      }
    }

    /// <summary>
    /// Method for getting the raw settings
    /// </summary>
    /// <returns>The raw settings byte array</returns>
    public byte[] GetRawSettings() {
      return this.rawSettings;
    }

    /// <summary>
    /// Raises the CompositeSettingChanged event.
    /// </summary>
    /// <param name="e">A CmpositeEventArgs object indicating what setting could have been changed.</param>
    private void OnCompositeSettingChanged(CompositeSettingEventArgs e) {
      if (this.CompositeSettingChanged != null) {
        this.CompositeSettingChanged(this, e);
      }
    }

    /// <summary>
    /// This function is called whenever a property is changed and will
    /// call any interested callback classes to notify that the setting
    /// has been changed.
    /// </summary>
    /// <param name="e">The name of the property that's changed</param>  
    private void OnPropertyChanged(PropertyChangedEventArgs e) {
      if (this.PropertyChanged != null) {
        this.PropertyChanged(this, e);
      }
    }

    /// <summary>
    /// This function is called whenever the camera settings changes and
    /// it looks at each property in the objects to determine whether the 
    /// property has changed since the last time the object was filled.
    /// This will stop unecessary animation on the UI, if most of the settings
    /// remain the same.
    /// </summary>
    /// <param name="rawSettings">The settings object that will be used to update this object</param>
    internal void UpdateSettings(byte[] rawSettings) {
      // A throwaway instance is built over the incoming bytes without a change delegate, so
      // reading its properties for comparison never sends anything to the camera link.
      CamSettings newSettings = new CamSettings(rawSettings);

      // Only public instance properties are compared. ProgramVersion has no getter and is skipped
      // by CanRead. IsoSpeed and BulbSelftimerMode have no setter and are skipped by CanWrite, so
      // they never get a notification here.
      PropertyInfo[] prop = newSettings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
      List<string> modifiedFields = new List<string>();
      foreach (PropertyInfo pi in prop) {
        if (pi.CanRead) {
          // Both sides are boxed values of the same property type, so Equals compares values.
          // Derived properties compare their derived results: BatteryHandGripStatus compares level
          // indexes, and two raw readings of 60 and 70 both give level 2, so no change is
          // reported.
          if (!pi.GetValue(this, null).Equals(pi.GetValue(newSettings, null))) {
            //if readable then writeable for setting properties
            if (pi.CanWrite) {
              // Properties with empty setters (BatterySource, IsApertureEditable,
              // IsAutoPowerModeOff, IsCamAvailable, IsShutterTimeEditable) pass CanWrite and are
              // reported when their derived value changes.
              modifiedFields.Add(pi.Name);
            }
          }
        }
      }

      // The array is swapped before any event is raised, so handlers that read properties back see
      // the new values. This replaces the array rather than copying into it.
      this.rawSettings = rawSettings;
      foreach (string s in modifiedFields) {
        OnPropertyChanged(new PropertyChangedEventArgs(s));
      }
      // These two are raised every time, whether or not ExposureMode changed and even if they were
      // already raised in the loop above.
      this.OnPropertyChanged(new PropertyChangedEventArgs("IsApertureEditable"));
      this.OnPropertyChanged(new PropertyChangedEventArgs("IsShutterTimeEditable"));
    }
  }
}
