using System.Runtime.InteropServices;


namespace RensaTo.Interface.ATS {
    #region Structures

    /// <summary>
    /// Configuration options for the unit, retrieved on bootup
    /// </summary>

    [StructLayout(LayoutKind.Sequential)]
    public struct VitalConfiguration {

        /// <summary>
        /// What version of the configurator was used on this unit
        /// </summary>
        public byte ConfigVersion;

        /// <summary>
        /// General firmware release version - difference between this and the version in the application
        /// must be accounted for via firmware update (0 if no release has happened yet)
        /// </summary>
        public byte SwVersionMajor;

        /// <summary>
        /// General firmware release version - difference between this and the version in the application
        /// must be accounted for via firmware update (0 if no release has happened yet)
        /// </summary>
        public byte SwVersionMinor;

        /// <summary>
        /// General firmware release version - difference between this and the version in the application
        /// must be accounted for via firmware update (0 if no release has happened yet)
        /// </summary>
        public byte SwVersionBuildNumber;

        /// <summary>
        /// Which type of device this unit is running
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte DeviceType;

        /// <summary>
        /// UTF8 serial number that should be unique for all devices - not <b>guaranteed</b> to be
        /// zero-terminated, however - avoid possible buffer overrun
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public char[] SerialNumber;

        /// <summary>
        /// General hardware version - difference between this and the version in the application
        /// must be accounted for via hardware update (0 for legacy configurator) - in practice,
        /// this one may not necessarily be set, but is important for selecting firmware images for updates
        /// </summary>
        public byte HwVersionMajor;

        /// <summary>
        /// General hardware version - difference between this and the version in the application
        /// must be accounted for via hardware update (0 for legacy configurator) -  in practice,
        /// this one may not necessarily be set, but is important for selecting firmware images for updates
        /// </summary>
        public byte HwVersionMinor;

        /// <summary>
        /// Boot stage calibration data, to be optionally re-loaded at boot
        /// </summary>
        public Adafruit_BNO055_Offsets IMUConfig;

    }

    #endregion

}
