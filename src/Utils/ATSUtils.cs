using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using RensaTo.Interface;
using RensaTo.Interface.ATS;

namespace RensaTo.Utils
{
    /// <summary>
    /// Conversions between the device's binary records and the application's values: checksums,
    /// configuration structures, time stamps, orientation angles and readable command replies.
    /// </summary>
    public static class ATSUtils
    {
        /// <summary>
        /// Set at start-up from the licence check; it unlocks the factory functions.
        /// </summary>
        public static bool LicenseExists { get; set; }

        private static readonly uint[] s_crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// Standard CRC-32 (reflected, polynomial 0x04C11DB7) over the first length bytes.
        /// </summary>
        public static uint CRC32(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < length; i++)
                crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// Turns a reply frame (command byte first) into the readable value shown after
        /// "name : ". Long or binary payloads are shown as hex only in debug mode.
        /// </summary>
        public static string ParseCommandResponse(SerialCommand command, ref byte[] buffer, bool debugMode)
        {
            int payload = buffer.Length - 1;
            switch (command)
            {
                case SerialCommand.Error:
                    return Enum<SerialCommand>.GetEnumDescription((SerialCommand)buffer[1]) + " - " + Enum<ErrorCode>.GetEnumDescription((ErrorCode)buffer[2]);
                case SerialCommand.State:
                    return "Changed to " + string.Join(" or ", ConvertSystemState((SystemState)buffer[1]).Select(Enum<SystemState>.GetEnumDescription));
                case SerialCommand.PrimaryAxis:
                case SerialCommand.Orientation:
                    return string.Format("W {0:F4}, X {1:F4}, Y {2:F4}, Z {3:F4}", BitConverter.ToSingle(buffer, 1), BitConverter.ToSingle(buffer, 5), BitConverter.ToSingle(buffer, 9), BitConverter.ToSingle(buffer, 13));
                case SerialCommand.RemainingLogSpace:
                    return BitConverter.ToUInt32(buffer, 1) + " bytes";
                case SerialCommand.NumberOfLogs:
                    return BitConverter.ToUInt16(buffer, 1).ToString();
                case SerialCommand.CurrentTime:
                    byte[] time = new byte[8];
                    Buffer.BlockCopy(buffer, 1, time, 0, 8);
                    return GetTimeBufferAsDateTime(time).ToString("yyyy-MM-dd HH:mm:ss");
                case SerialCommand.HardwareVersion:
                    return buffer[1] + "." + buffer[2];
                case SerialCommand.GetErrors:
                    return BuildErrorString((ErrorTypeFlags)BitConverter.ToInt32(buffer, 1));
                case SerialCommand.AltitudeOffset:
                case SerialCommand.Altitude:
                    return BitConverter.ToSingle(buffer, 1).ToString("F2") + " m";
                case SerialCommand.GetServoPosition:
                    return BitConverter.ToUInt32(buffer, 2).ToString();
                case SerialCommand.LogDumpProgress:
                    return buffer[1] + "%";
                case SerialCommand.InitiateConnection:
                    return buffer[1] == 1 ? "OK" : "Refused";
                case SerialCommand.FlashDiagnostic:
                case SerialCommand.DumpFlash:
                case SerialCommand.Information:
                    return Encoding.ASCII.GetString(buffer, 1, payload).TrimEnd('\0', '\r', '\n');
                default:
                    if (payload <= 0)
                        return string.Empty;
                    return debugMode ? BitConverter.ToString(buffer, 1, payload) : payload + " bytes";
            }
        }

        /// <summary>
        /// Euler angles, in radians, of a unit quaternion: roll about X, pitch about Y, yaw about Z.
        /// </summary>
        public static void ToEulerAngle(Quaternion q, ref float roll, ref float pitch, ref float yaw)
        {
            double sinrCosp = 2.0 * (q.W * q.X + q.Y * q.Z);
            double cosrCosp = 1.0 - 2.0 * (q.X * q.X + q.Y * q.Y);
            roll = (float)Math.Atan2(sinrCosp, cosrCosp);

            double sinp = 2.0 * (q.W * q.Y - q.Z * q.X);
            pitch = Math.Abs(sinp) >= 1 ? (float)(Math.Sign(sinp) * Math.PI / 2) : (float)Math.Asin(sinp);

            double sinyCosp = 2.0 * (q.W * q.Z + q.X * q.Y);
            double cosyCosp = 1.0 - 2.0 * (q.Y * q.Y + q.Z * q.Z);
            yaw = (float)Math.Atan2(sinyCosp, cosyCosp);
        }

        public static float ToDegree(float radians)
        {
            return radians * 180.0f / (float)Math.PI;
        }

        /// <summary>
        /// The configuration a blank device gets: every channel unassigned, the identity primary
        /// axis and the same trigger thresholds for both flight modes.
        /// </summary>
        public static SystemConfiguration GetDefaultSystemConfiguration()
        {
            var config = new SystemConfiguration
            {
                FriendlyName = "Default Configuration".PadRight(Constants.ConfigFriendlyNameLength, '\0').ToCharArray(),
                IOChannels = new IoChannel[6],
                PrimaryAxis = new float[] { 1f, 0f, 0f, 0f },
                SafetyAltitude = 0,
                LatchAltitudeSafety = false,
                ExternalPowerAutoShutdown = false,
                ExternalPowerAutoShutdownTime = 0,
                PowerOnInSafety = true,
                LogRateMs = 100,
                EventLoggingOnly = false,
                AutoEraseLog = false,
                TriggerConfig = new TriggerConfiguration[2]
            };
            for (int i = 0; i < config.IOChannels.Length; i++)
            {
                config.IOChannels[i] = new IoChannel
                {
                    FriendlyName = ("Channel " + (i + 1)).PadRight(16, '\0').ToCharArray(),
                    ChannelType = unchecked((byte)ChannelType.None),
                    TriggerType = (byte)TriggerType.Level,
                    TriggerState = (byte)SystemState.Armed,
                    PWMHold = 1000,
                    PWMTrigger = 2000,
                    PWMTolerance = 20
                };
            }
            for (int i = 0; i < config.TriggerConfig.Length; i++)
            {
                config.TriggerConfig[i] = new TriggerConfiguration
                {
                    freeFallThreshold = 0.15f,
                    freeFallTime = 0.5f,
                    freeFallResetCount = 1,
                    freeFallEnable = true,
                    tumbleMaximumRate = 2.0f,
                    tumbleMaxRotation = 360.0f,
                    yawMaximumRate = 1.5f,
                    yawMaxRotation = 540.0f,
                    travelTolerance = 0.20f,
                    yawAxisTolerance = 30.0f,
                    tumbleEnable = true
                };
            }
            return config;
        }

        /// <summary>
        /// The vital configuration of an uncalibrated device with no serial number.
        /// </summary>
        public static VitalConfiguration GetDefaultVitalConfiguration()
        {
            return new VitalConfiguration
            {
                ConfigVersion = 1,
                SerialNumber = new char[Constants.ConfigSerialNumberLength],
                IMUConfig = new Adafruit_BNO055_Offsets()
            };
        }

        /// <summary>
        /// Typical BNO055 calibration offsets, used where a unit has not been calibrated yet.
        /// </summary>
        public static Adafruit_BNO055_Offsets GetReasonableIMUOffsets()
        {
            return new Adafruit_BNO055_Offsets
            {
                accel_offset_x = -21,
                accel_offset_y = 35,
                accel_offset_z = -28,
                gyro_offset_x = -1,
                gyro_offset_y = 2,
                gyro_offset_z = 1,
                mag_offset_x = -150,
                mag_offset_y = 210,
                mag_offset_z = -310,
                accel_radius = 1000,
                mag_radius = 720
            };
        }

        public static SystemConfiguration ByteArrayAsConfiguration(byte[] buffer)
        {
            return FromBytes<SystemConfiguration>(buffer);
        }

        public static VitalConfiguration ByteArrayAsVitalConfiguration(byte[] buffer)
        {
            return FromBytes<VitalConfiguration>(buffer);
        }

        public static byte[] ConfigurationAsByteArray(SystemConfiguration config)
        {
            return ToBytes(config);
        }

        public static byte[] VitalConfigurationAsByteArray(VitalConfiguration config)
        {
            return ToBytes(config);
        }

        private static T FromBytes<T>(byte[] buffer) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        private static byte[] ToBytes<T>(T value) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return buffer;
        }

        /// <summary>
        /// The device's 8-byte clock: year (uint16, little-endian), month, day, hour, minute,
        /// second and hundredths of a second. isUtc sets the Kind of the result.
        /// </summary>
        public static DateTime GetTimeBufferAsDateTime(byte[] buffer, bool isUtc = true)
        {
            return new DateTime(BitConverter.ToUInt16(buffer, 0), buffer[2], buffer[3], buffer[4], buffer[5], buffer[6],
                buffer[7] * 10, isUtc ? DateTimeKind.Utc : DateTimeKind.Local);
        }

        /// <summary>
        /// The inverse of GetTimeBufferAsDateTime: the 8-byte clock value the device is set with.
        /// </summary>
        public static byte[] GetDateTimeAsTimeBuffer(DateTime time)
        {
            byte[] year = BitConverter.GetBytes((ushort)time.Year);
            return new[] { year[0], year[1], (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second, (byte)(time.Millisecond / 10) };
        }

        /// <summary>
        /// Splits a state mask into its single states, in flag order.
        /// </summary>
        public static List<SystemState> ConvertSystemState(SystemState state)
        {
            return Enum.GetValues(typeof(SystemState)).Cast<SystemState>().Where(s => (state & s) != 0).ToList();
        }

        /// <summary>
        /// Remaining logging time for the free log space at the given number of entries per
        /// second, as hours, minutes and seconds.
        /// </summary>
        public static string ConvertLogSpaceToTime(uint remainingBytes, uint entriesPerSecond)
        {
            // Each entry is the "LE" tag plus the standard entry.
            uint bytesPerSecond = (uint)(Constants.DefaultStandardLogEntrySize + 2) * Math.Max(1u, entriesPerSecond);
            TimeSpan remaining = TimeSpan.FromSeconds(remainingBytes / bytesPerSecond);
            return string.Format("{0}h {1:D2}m {2:D2}s", (int)remaining.TotalHours, remaining.Minutes, remaining.Seconds);
        }

        /// <summary>
        /// The descriptions of every error flag set, one per line; "No Errors" when none is.
        /// </summary>
        public static string BuildErrorString(ErrorTypeFlags errors)
        {
            var set = Enum.GetValues(typeof(ErrorTypeFlags)).Cast<ErrorTypeFlags>().Where(f => f != 0 && (errors & f) == f).ToList();
            if (set.Count == 0)
                return Enum<ErrorTypeFlags>.GetEnumDescription(ErrorTypeFlags.None);
            return string.Join(Environment.NewLine, set.Select(Enum<ErrorTypeFlags>.GetEnumDescription));
        }
    }
}
