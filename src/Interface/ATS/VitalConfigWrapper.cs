/*
 * Holds a device configuration in mutable fields: config, software and hardware version bytes, a
 * device type, a fixed-length serial number and IMU sensor offsets. It also carries wrapper state
 * that is not part of that configuration. MergeConfiguration loads every field from a
 * VitalConfiguration and sets HasInitialValues, which otherwise stays false. ToStruct goes the
 * other way and builds a new VitalConfiguration from the current fields. IsCalibrated is worked
 * out again on every read from the accelerometer offsets.
 */
using System.Runtime.InteropServices;

namespace RensaTo.Interface.ATS
{
    public class VitalConfigWrapper
    {
        public byte ConfigVersion;
        public byte SwVersionMajor;
        public byte SwVersionMinor;
        public byte SwVersionBuildNumber;

        [MarshalAs(UnmanagedType.U1)] public byte DeviceType;

        /// <summary>
        /// SizeConst fixes the serial number at 10 chars inline only when marshaled; the managed
        /// array itself may have any length or be null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public char[] SerialNumber;

        public byte HwVersionMajor;
        public byte HwVersionMinor;

        public Adafruit_BNO055_Offsets IMUConfig;

        //
        // Wrapper members:
        //
        public bool HasInitialValues = false;
        /// <summary>
        /// True only when all three accelerometer offsets are nonzero, so offsets (5, 0, 3) read as
        /// uncalibrated; the radius, gyro and magnetometer values are not consulted.
        /// </summary>
        public bool IsCalibrated => IMUConfig.accel_offset_x != 0 && IMUConfig.accel_offset_y != 0 && IMUConfig.accel_offset_z != 0;

        public VitalConfigWrapper()
        {
            HasInitialValues = false;
        }

        /// <summary>
        /// Returns the officially stored definition of this object
        /// with clone values
        /// </summary>
        public VitalConfiguration ToStruct()
        {
            // Copies the offsets field by field and SerialNumber into a new array.
            return new VitalConfiguration
            {
                ConfigVersion = this.ConfigVersion,
                SwVersionMajor = this.SwVersionMajor,
                SwVersionMinor = this.SwVersionMinor,
                SwVersionBuildNumber = this.SwVersionBuildNumber,
                DeviceType = this.DeviceType,
                SerialNumber = (char[])this.SerialNumber?.Clone(),
                HwVersionMajor = this.HwVersionMajor,
                HwVersionMinor = this.HwVersionMinor,
                IMUConfig = new Adafruit_BNO055_Offsets
                {
                    accel_offset_x = this.IMUConfig.accel_offset_x,
                    accel_offset_y = this.IMUConfig.accel_offset_y,
                    accel_offset_z = this.IMUConfig.accel_offset_z,
                    accel_radius = this.IMUConfig.accel_radius,

                    gyro_offset_x = this.IMUConfig.gyro_offset_x,
                    gyro_offset_y = this.IMUConfig.gyro_offset_y,
                    gyro_offset_z = this.IMUConfig.gyro_offset_z,

                    mag_offset_x = this.IMUConfig.mag_offset_x,
                    mag_offset_y = this.IMUConfig.mag_offset_y,
                    mag_offset_z = this.IMUConfig.mag_offset_z,
                    mag_radius = this.IMUConfig.mag_radius,
                },
            };
        }

        /// <summary>
        /// Despite the name, this overwrites every field rather than combining values, and
        /// SerialNumber becomes the same array reference held by other, not a clone as in ToStruct.
        /// </summary>
        public void MergeConfiguration(VitalConfiguration other)
        {
            ConfigVersion = other.ConfigVersion;
            SwVersionMajor = other.SwVersionMajor;
            SwVersionMinor = other.SwVersionMinor;
            SwVersionBuildNumber = other.SwVersionBuildNumber;
            DeviceType = other.DeviceType;
            SerialNumber = other.SerialNumber;
            HwVersionMajor = other.HwVersionMajor;
            HwVersionMinor = other.HwVersionMinor;
            IMUConfig = other.IMUConfig;

            // This is the only place the flag becomes true, marking that a configuration has been
            // loaded into the wrapper.
            HasInitialValues = true;
        }
    }
}
