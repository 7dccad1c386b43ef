namespace IxteLor
{
    /// <summary>
    /// Result codes of the tether server; SUCCESS and noErr are both 0. The other values reach the
    /// client as error_code.
    /// </summary>
    public enum AlrinorTetherError
    {
        SUCCESS = 0,
        noErr = 0,
        cameraIdNotFound = 1,
        usbSpeedTooLow = 2
    }
}
