using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RensaTo.Interface.ATS
{

    #region Commands

    /// <summary>
    /// List of defined serial commands understood by the device.
    /// </summary>
    public enum SerialCommand
    {
        /// <summary>
        /// Set Main Axis
        /// </summary>
        [Description("Primary Axis")]
        PrimaryAxis = 'a',
        /// <summary>
        /// Set Orientation
        /// </summary>
        [Description("Orientation")]
        Orientation = 'b',
        /// <summary>
        /// Send Device Updates
        /// </summary>
        [Description("Send Position Updates")]
        SendUpdates = 'c',
        /// <summary>
        /// Servo Hold Position (Deployment disabled)
        /// </summary>
        [Description("Servo Hold Position")]
        ServoSafe = 'd',
        /// <summary>
        /// Enable Deployment
        /// </summary>
        [Description("Servo Deploy Position")]
        ServoDeploy = 'e',
        /// <summary>
        /// Get Device Serial Number
        /// </summary>        
        [Description("Serial Number")]
        SerialNumber = 'f',
        /// <summary>
        /// Identify Device
        /// </summary>
        [Description("Who Am I")]
        WhoAmI = 'g',
        /// <summary>
        /// Get Device Configuration
        /// </summary>
        [Description("Config")]
        Config = 'h',
        /// <summary>
        /// Get System State
        /// </summary>
        [Description("State")]
        State = 'i',
        /// <summary>
        /// Get Servo Position
        /// </summary>
        [Description("Servo Position")]
        ServoPosition = 'j',
        /// <summary>
        /// 'k' is the placeholder for a message that matches no known command.
        /// </summary>
        [Description("Unknown")]
        None = 'k',
        /// <summary>
        /// Get Altitude
        /// </summary>
        [Description("Altitude")]
        Altitude = 'l',
        /// <summary>
        /// Log Entry (COMMAND RESERVED)
        /// </summary>
        [Description("Log Entry")]
        LogData = 'm',
        /// <summary>
        /// Log Dump Complete (COMMAND RESERVED)
        /// </summary>
        [Description("Log Dump Complete")]
        LogDumpComplete = 'n',
        /// <summary>
        /// Erase Flash Chip Complete (COMMAND RESERVED)
        /// </summary>
        [Description("Erase Complete")]
        EraseComplete = 'o',
        /// <summary>
        /// Erase Flash Chip
        /// </summary>
        [Description("Erase Log")]
        EraseLog = 'p',
        /// <summary>
        /// Log Dump Progress (COMMAND RESERVED)
        /// </summary>
        [Description("Log Dump Progress")]
        LogDumpProgress = 'q',
        /// <summary>
        /// Information (COMMAND RESERVED)
        /// </summary>
        [Description("General Information")]
        Information = 'r',
        /// <summary>
        /// Free Space on Log Flash Chip
        /// </summary>
        [Description("Remaining Log Space")]
        RemainingLogSpace = 's',
        /// <summary>
        /// Number of Log Events Recorded
        /// </summary>
        [Description("Number of Logs")]
        NumberOfLogs = 't',
        /// <summary>
        /// Vital Device Configuration
        /// </summary>
        [Description("Vital Configuration")]
        VitalConfig = 'u',
        /// <summary>
        /// Restart the Device
        /// </summary>
        [Description("Device Restart")]
        Restart = 'v',
        /// <summary>
        /// Erase the Device EEPROM
        /// </summary>
        [Description("EEPROM Erase")]
        EraseEEPROM = 'w',
        /// <summary>
        /// EEPROM Erase Complete (COMMAND RESERVED)
        /// </summary>
        [Description("EEPROM Erase Complete")]
        EraseEEPROMComplete = 'x',
        /// <summary>
        /// Get Servo Position
        /// </summary>
        [Description("Query Servo Position")]
        GetServoPosition = 'y',
        /// <summary>
        /// Get IMU Bias Calibration Values
        /// </summary>
        [Description("Calibration Levels")]
        CalibrationLevels = 0x80,
        /// <summary>
        /// Get Active Errors on Device
        /// </summary>
        [Description("Current Errors")]
        GetErrors = 0x81,
        /// <summary>
        /// Get Current System Time
        /// </summary>
        [Description("Current System Time")]
        CurrentTime = 0x82,
        /// <summary>
        /// Get Current System Hardware Version
        /// </summary>
        [Description("System Hardware Version")]
        HardwareVersion = 0x83,
        /// <summary>
        /// Get a Region of Device EEPROM
        /// </summary>
        [Description("Read EEPROM")]
        ReadEEPROM = 0x84,
        /// <summary>
        /// Get the Size of the Device Configuration in Bytes
        /// </summary>
        [Description("Get Config Size")]
        GetConfigSize = 0x85,
        /// <summary>
        /// Get Battery Voltages from Onboard and External Sources
        /// </summary>
        [Description("Battery Voltages")]
        BatteryVoltages = 0x86,
        /// <summary>
        /// Set Altitude Offset
        /// </summary>
        [Description("Altitude Offset")]
        AltitudeOffset = 0x87,
        /// <summary>
        /// Force Shutdown
        /// </summary>
        [Description("Shutdown")]
        Shutdown = 0x88,
        /// <summary>
        /// Dump the Contents of Flash (COMMAND RESERVED)
        /// </summary>
        [Description("Dump Flash")]
        DumpFlash = 0x8C,
        /// <summary>
        /// Start Log Flash Diagnostic
        /// </summary>
        [Description("Flash Diagnostic")]
        FlashDiagnostic = 0x8F,
        /// <summary>
        /// Enter Bootloader
        /// </summary>
        [Description("Enter Bootloader")]
        Bootloader = 0x90,
        /// <summary>
        /// Connect To System
        /// </summary>
        [Description("Initiate Connection")]
        InitiateConnection = 0x91,
        /// <summary>
        /// Sets the Zero Time in the UI
        /// </summary>
        [Description("Set Zero Time")]
        UISetZeroTime = 0x92,
        /// <summary>
        /// First byte of every command frame sent to the device (Constants.OutCommandChar)
        /// </summary>
        [Description("Route")]
        Route = Constants.OutCommandChar,
        /// <summary>
        /// Error reply from the device (Constants.ErrorChar): failed command, then error code
        /// </summary>
        [Description("Error")]
        Error = Constants.ErrorChar,
        /// <summary>
        /// Binary blob frame, never published to the broker
        /// </summary>
        [Description("Blob")]
        Blob = 'z',
    }

    /// <summary>
    /// Bytes that modify or end a command frame sent to the device.
    /// </summary>
    public enum CommandModifierByte
    {
        /// <summary>
        /// Marks the command as a query for the current value
        /// </summary>
        Query = Constants.QueryChar,
        /// <summary>
        /// First of the two frame terminators ("&gt;&gt;")
        /// </summary>
        TerminatorFirst = Constants.OutputEndCommandChar,
        /// <summary>
        /// Second frame terminator
        /// </summary>
        Terminator = Constants.OutputEndCommandChar
    }
    #endregion

    #region Errors
    /// <summary>
    /// A enumeration of error codes.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Unrecognized Device Serial Message
        /// </summary>
        [Description("Unknown Command")]
        UnknownCommand = 1,
        /// <summary>
        /// Device Not Ready For Command
        /// </summary>
        [Description("Device Not Initialized")]
        DeviceNotInitialized,
        /// <summary>
        /// Invalid Command Argument
        /// </summary>
        [Description("Invalid Argument")]
        InvalidArgument,
        /// <summary>
        /// Command Record Out of Range
        /// </summary>
        [Description("Argument Out of Range")]
        ArgumentOutOfRange,
        /// <summary>
        /// Bad Device Configuration
        /// </summary>
        [Description("Invalid Configuration Format")]
        BadConfigurationFormat,
        /// <summary>
        /// Illegal System State Change
        /// </summary>
        [Description("State Change not Permitted")]
        IllegalStateChange,
        /// <summary>
        /// Invalid State for Command
        /// </summary>
        [Description("Command not Permitted in Current State")]
        InvalidCommandInCurrentState,
        /// <summary>
        /// No Command Handler 
        /// </summary>
        [Description("No Command Handler Exists")]
        NoHandler,
        /// <summary>
        /// No PWM Pulse on Channel
        /// </summary>
        [Description("No PWM pulse detected on given Channel")]
        NoPulseDetected,
        /// <summary>
        /// RTC SetTime Failure
        /// </summary>
        [Description("Failed to set RTC Time")]
        SetSystemTimeFailure,
        /// <summary>
        /// RTC GetTime Failure
        /// </summary>
        [Description("Failed to get time update from RTC")]
        RTCUpdateFailure
    };

    #endregion

    #region Info
    /// <summary>
    /// A enumeration of info codes.
    /// </summary>
    public enum InfoCode
    {
        /// <summary>
        /// Device is about to Reset
        /// </summary>
        [Description("Device Restarting...")]
        Restarting
    }
    #endregion

    #region Flags

    /// <summary>
    /// Enumeration of available operational states.
    /// </summary>
    [Flags]
    public enum SystemState
    {
        /// <summary>
        /// Disarmed State
        /// </summary>
        [Description("Disarmed")]
        Disarmed = 0x01,
        /// <summary>
        /// Safety State
        /// </summary>
        [Description("Safety")]
        Safety = 0x02,
        /// <summary>
        /// Armed State
        /// </summary>
        [Description("Armed")]
        Armed = 0x04,
        /// <summary>
        /// Triggered State
        /// </summary>
        [Description("Triggered")]
        Triggered = 0x08,
        /// <summary>
        /// Indeterminate State
        /// </summary>
        [Description("Unknown")]
        Unknown = 0x10,
        /// <summary>
        /// Error State
        /// </summary>
        [Description("Error")]
        Error = 0x20,
        /// <summary>
        /// Config State
        /// </summary>
        [Description("Configuration")]
        Configuration = 0x40

    }

    /// <summary>
    /// A guidance flight-mode. If set to forward flight, guidance mode will use a multirotor for stabilization until forward-flight velocity is achieved (above the specified threshold).
    /// </summary>
    public enum FlightMode
    {
        /// <summary>
        /// A multirotor vehicle with no guidance systems.
        /// </summary>
        [Description("Multirotor")]
        Multirotor,
        /// <summary>
        /// A guided fixed-wing.
        /// </summary>
        [Description("Fixed Wing")]
        ForwardFlight
    }


    /// <summary>
    /// Device status error codes returned in status update messages.
    /// </summary>
    [Flags]
    public enum ErrorTypeFlags
    {
        /// <summary>
        /// No Errors
        /// </summary>
        [Description("No Errors")]
        None = 0,
        /// <summary>
        /// Device Configuration Checksum Error
        /// </summary>
        [Description("Configuration is Missing or Corrupt")]
        ConfigurationCorrupt = 0x0001,
        /// <summary>
        /// IMU Initialization Error
        /// </summary>
        [Description("IMU did not respond or failed to Initialize")]
        IMUInitFailed = 0x0002,
        /// <summary>
        /// IMU Calibration Error
        /// </summary>
        [Description("IMU Failed Self-Calibration")]
        IMUCalibFailed = 0x0004,
        /// <summary>
        /// Altimeter Initialization Error
        /// </summary>
        [Description("Altimeter did not respond or failed to Initialize")]
        AltimeterInitFailed = 0x0008,
        /// <summary>
        /// SPI Bluetooth Initialization Error
        /// </summary>
        [Description("Bluetooth Device did not respond or failed to Initialize")]
        BLEInitFailed = 0x0010,
        /// <summary>
        /// SPI Bluetooth Firmware Version Error
        /// </summary>
        [Description("Bluetooth Device firmware mismatch")]
        BLEInvalidVersion = 0x0020,
        /// <summary>
        /// SPI Bluetooth Firmware Restart Error
        /// </summary>
        [Description("Bluetooth Device reset failed")]
        BLEResetFailed = 0x0040,
        /// <summary>
        /// I2C RTC Timer Error
        /// </summary>
        [Description("RTC Device did not respond or failed to Initialize")]
        RTCInitFailed = 0x0080,
        /// <summary>
        /// Device Configuration Has Not Been Set
        /// </summary>
        [Description("Device is blank. Please run Factory Reset")]
        BlankDevice = 0x0100,
        /// <summary>
        /// Device Vital Configuration Has Not Been Set
        /// </summary>
        [Description("Vital Configuration is missing or Corrupt")]
        VitalConfigurationCorrupt = 0x0200
    }

    /// <summary>
    /// Device termination conditions indicated in log entries and reported in SerialCommand.Information as well as in the V2 ChuteConsole.
    /// </summary>
    public enum FailureCondition
    {
        /// <summary>
        /// No Failure
        /// </summary>
        [Description("No Failure")]
        NoFailure,
        /// <summary>
        /// FreeFall Condition Triggered
        /// </summary>
        [Description("Free Fall")]
        FreeFall,
        /// <summary>
        /// Yaw Condition Triggered
        /// </summary>
        [Description("Yaw Rotation")]
        Yaw,
        /// <summary>
        /// Tumble Condition Triggered
        /// </summary>
        [Description("Tumble Rotation")]
        Tumbling,
        /// <summary>
        /// Low Voltage Detected
        /// </summary>
        [Description("Voltage Drop")]
        VoltageDrop,
        /// <summary>
        /// External Trigger Detected
        /// </summary>
        [Description("External Trigger")]
        ExternalTrigger,
        /// <summary>
        /// Altimeter Condition Triggered
        /// </summary>
        [Description("Altimeter-Based Fall")]
        AltimeterFall,
        /// <summary>
        /// External Voltage Minimum Threshold Violation
        /// </summary>
        [Description("External Voltage Dropped Below Threshold")]
        ExternalVoltageFailure,
        /// <summary>
        /// Forward pitch exceeded specified threshold
        /// </summary>
        [Description("Forward (Down) Pitch Exceeded Threshold")]
        AbsAnglePitchForward,
        /// <summary>
        /// Backward pitch exceeded specified threshold
        /// </summary>
        [Description("Backward (Up) Pitch Exceeded Threshold")]
        AbsAnglePitchBackward,
        /// <summary>
        /// Left roll exceeded specified threshold
        /// </summary>
        [Description("Left Roll Exceeded Threshold")]
        AbsAngleRollLeft,
        /// <summary>
        /// Right roll exceeded specified threshold
        /// </summary>
        [Description("Right Roll Exceeded Threshold")]
        AbsAngleRollRight,
        /// <summary>
        /// Roll rate of change exceeded specified threshold
        /// </summary>
        [Description("Roll Rate of Change Exceeded Threshold")]
        AbsAngleRollRate,
        /// <summary>
        /// Forward pitch rate of change exceeded specified threshold
        /// </summary>
        [Description("Pitch Forward (Down) Rate of Change Exceeded Threshold")]
        AbsAnglePitchForwardRate,
        /// <summary>
        /// Backward pitch rate of change exceeded specified threshold
        /// </summary>
        [Description("Pitch Backward (Up) Rate of Change Exceeded Threshold")]
        AbsAnglePitchBackwardRate,
        /// <summary>
        /// Dropped below a certain altitude
        /// </summary>
        [Description("Dropped Below Minimum Altitude")]
        AbsAngleMinimumAltitude
    }

    /// <summary>
    /// Reasons reported by the device for a shutdown.
    /// </summary>
    public enum ShutdownReason
    {
        /// <summary>
        /// User Shutdown Command
        /// </summary>
        [Description("Manual Shutdown")]
        ManualPowerOff,
        /// <summary>
        /// Low Power Automatic Shutdown
        /// </summary>
        [Description("Automatic Low-Power Shutdown")]
        LowPowerShutdown,
        /// <summary>
        /// Restart Requested by Device
        /// </summary>
        [Description("Automatic Shutdown")]
        AutoRestart,
        /// <summary>
        /// External Power Condition
        /// </summary>
        [Description("Automatic External Power Shutdown")]
        ExternalPowerShutdown
    }


    /// <summary>
    /// Defines the event that caused the device to stop logging.
    /// </summary>
    public enum LogEndReason
    {
        /// <summary>
        /// Manually terminated by Returning to Disarmed
        /// </summary>
        [Description("Manually Returned to Disarmed State")]
        ReturnToDisarmed,
        /// <summary>
        /// Automatically terminated by Returning to Disarmed 30 Seconds after pulse
        /// </summary>
        [Description("Log Automatically Terminated 30 Seconds after Trigger")]
        AutomaticEnd
    }

    /// <summary>
    /// Indicates the Low battery state that the device is in.
    /// </summary>
    public enum LowPowerMode
    {
        /// <summary>
        /// All batteries are above the defined minimum threshold.
        /// </summary>
        [Description("Normal Power")]
        NormalPower,
        /// <summary>
        /// One or more batteries are below the minimum level as defined by the device configuration.
        /// </summary>
        [Description("Low-Power Warning")]
        LowPower
    }

    #endregion

    #region Configuration Types

    /// <summary>
    /// Defines a generic I/O Channel and its operational configuration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IoChannel
    {
        /// <summary>
        /// The user-defined name of the channel. Limited to 16 UTF-8 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public char[] FriendlyName;
        /// <summary>
        /// The type of input or output signal to read/write.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte TriggerType;
        /// <summary>
        /// The behavior of the input or output signal.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte ChannelType;
        /// <summary>
        /// The actual operational state of the signal.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte TriggerState;
        /// <summary>
        /// The operational mode of the signal.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte TriggerMode;
        /// <summary>
        /// PWM value to use as the deploy trigger condition.  Valid from 800-2200us
        /// </summary>
        public Int32 PWMHold;
        /// <summary>
        /// PWM value to use as the deploy trigger condition. Valid from 800-2200us
        /// </summary>
        public Int32 PWMTrigger;
        /// <summary>
        /// The amount of variance, in ms, allowed from the defined PWM focus to be considered valid. Acceptable values are from 0-250ms;
        /// </summary>
        public byte PWMTolerance;
        /// <summary>
        /// Ignore LED indicators and drive output HIGH or LOW at all times.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool AlwaysOn;
        /// <summary>
        /// For Inputs and Outputs, determines if the active state is HIGH or LOW
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool TriggerLevelHigh;
        
        /// <summary>
        /// Indicates the channel index of the given IoChannel configuration
        /// </summary>
        public byte Channel;

        /// <summary>
        /// Amount of delay from the input signal to execution of the action in ms. This is functionally defined as the minimum Hold time required on the input + delay time before asserting the state transition.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 TriggerDelay;
    }

    /// <summary>
    /// Byte-packed image of the device's general configuration record. Field order, sizes and
    /// Pack=1 must match the device layout exactly, or every later field is misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SystemConfiguration
    {
        /// <summary>
        /// Must stay in step with Constants.ConfigFriendlyNameLength (48).
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public char[] FriendlyName;
        /// <summary>
        /// Six channel records are stored inline, one after another.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.Struct)]
        public IoChannel[] IOChannels;
        /// <summary>
        /// Four floats, read here as a quaternion-style primary axis.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] PrimaryAxis;
        /// <summary>
        /// One byte, so the range is 0-255.
        /// </summary>
        public byte SafetyAltitude;
        [MarshalAs(UnmanagedType.I1)]
        public bool LatchAltitudeSafety;
        [MarshalAs(UnmanagedType.I1)]
        public bool ExternalPowerAutoShutdown;
        /// <summary>
        /// Two bytes, unsigned, so the range is 0-65535.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 ExternalPowerAutoShutdownTime;
        [MarshalAs(UnmanagedType.I1)]
        public bool PowerOnInSafety;
        public byte LogRateMs;
        [MarshalAs(UnmanagedType.I1)]
        public bool EventLoggingOnly;
        [MarshalAs(UnmanagedType.I1)]
        public bool AutoEraseLog;
        /// <summary>
        /// Two inline trigger sets. FlightMode has two values, Multirotor and ForwardFlight, which
        /// suggests one set each.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public TriggerConfiguration[] TriggerConfig;
    }

    /// <summary>
    /// Byte-packed trigger thresholds for a single set. Adding, removing or reordering fields
    /// shifts every field after the change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TriggerConfiguration
    {
        /// <summary>
        /// Sets the accelerometer threshold to reach before triggering a FreeFall condition.
        /// </summary>
        public float freeFallThreshold;
        /// <summary>
        /// Sets the minimum time, in seconds, of a free fall before triggering.
        /// </summary>
        public float freeFallTime;
        /// <summary>
        /// Number of Acceleration readings below FreeFallThreshold to reset the FreeFallTime
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte freeFallResetCount;
        /// <summary>
        /// Enables FreeFall condition detection.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool freeFallEnable;
        /// <summary>
        /// Sets the maximum rotation rate, in degrees per second, to execute a yaw condition.
        /// </summary>
        public float yawMaximumRate;
        /// <summary>
        /// Sets the maximum rotation rate, in degrees per second, to execute a tumble condition.
        /// </summary>
        public float tumbleMaximumRate;
        /// <summary>
        /// Number of turns around the yaw axis before triggering a failure. 
        /// </summary>
        public float yawMaxRotation;
        /// <summary>
        /// Number of rotations around the primary axis, in either direction, before triggering a failure. (Suggest 3.5 due to gimbal lock issue)
        /// </summary>
        public float tumbleMaxRotation;
        /// <summary>
        /// Sets the tolerance, in degrees per second, on the Primary Axis to prevent small rotations from adding up and tripping the Yaw condition. After rotation rate falls below this threshold, the Yaw angle is reset to 0.
        /// </summary>
        public float travelTolerance;

        /// <summary>
        /// Sets the tolerance on the yaw axis to trigger a tumble condition, based on the primary axis.
        /// </summary>
        public float yawAxisTolerance;

        /// <summary>
        /// Sets the minimum voltage to reach before triggering an External Power Condition.
        /// </summary>
        public float externalPowerThreshold;
        /// <summary>
        /// Sets the minimum time, in seconds, that the externalPowerThreshold must be breached before triggering.
        /// </summary>
        public float externalPowerTime;
        /// <summary>
        /// Enables External Power Condition detection.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool externalPowerEnable;



        /// <summary>
        /// Minimum Fall Velocity in m/s to trigger an Altimeter Fall.
        /// </summary>
        public float altFallRateThresholdM;
        /// <summary>
        /// Defines the minimum time, in seconds, that a fall rate must be maintained before triggering.
        /// </summary>
        public float altFallTime;
        /// <summary>
        /// Enables the Altimeter-Based Fall condition.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool altFallEnable;

        /// <summary>
        /// Max absolute pitch forward, in rad (OpenGL)
        /// </summary>
        public float maxAbsAnglePitchForward;
        /// <summary>
        /// Max absolute pitch backward, in rad (OpenGL)
        /// </summary>
        public float maxAbsAnglePitchBackward;
        /// <summary>
        /// Max elapsed time allowed for pitch to exceed allowed levels, in seconds
        /// </summary>
        public float maxAbsPitchDuration;
        /// <summary>
        /// Max absolute roll to the left, in rad (OpenGL)
        /// </summary>
        public float maxAbsAngleRollLeft;
        /// <summary>
        /// Max absolute roll to the right, in rad (OpenGL)
        /// </summary>
        public float maxAbsAngleRollRight;
        /// <summary>
        /// Max elapsed time allowed for the roll to exceed allowed levels, in seconds
        /// </summary>
        public float maxAbsRollDuration;
        /// <summary>
        /// Max roll rate of change allowed, in rad/s (OpenGL)
        /// </summary>
        public float maxAbsRollRate;
        /// <summary>
        /// Max pitch forward rate of change allowed, in rad/s (OpenGL)
        /// </summary>
        public float maxAbsPitchForwardRate;
        /// <summary>
        /// Max pitch backward rate of change allowed, in rad/s (OpenGL)
        /// </summary>
        public float maxAbsPitchBackwardRate;
        /// <summary>
        /// Minimum altitude to allow the system to trigger an altitude threshold, in 0.1m step.  So 10.7m would be a value of 107.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public ushort minimumAbsAngleAltitude;
        /// <summary>
        /// Enables the Tumble Condition.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool tumbleEnable;
        /// <summary>
        /// Enables the absolute-angle conditions, that is, the AbsAngle* failure conditions.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool absoluteAngleEnable;
    }

    #endregion

    #region Device Description Strings

    /// <summary>
    /// List of Device Mechanical Hardware Types
    /// </summary>
    public enum DeviceHardwareType
    {
        /// <summary>
        /// Generic device configuration
        /// </summary>
        [Description("SATS-Mini")]
        SATSMini,
        /// <summary>
        /// Configuration for v1.0
        /// </summary>
        [Description("SATS-Mini-1.0")]
        SATSMini10,
        /// <summary>
        /// Configuration for v2.0
        /// </summary>
        [Description("SATS-Mini-2.0")]
        SATSMini20,
        /// <summary>
        /// Configuration for v2.1
        /// </summary>
        [Description("SATS-Mini-2.1")]
        SATSMini21,
        /// <summary>
        /// Configuration for v2.2
        /// </summary>
        [Description("SATS-Mini-2.2")]
        SATSMini22,
        /// <summary>
        /// Configuration for v2.3
        /// </summary>
        [Description("SATS-Mini-2.3")]
        SATSMini23,
        /// <summary>
        /// Configuration for the M4 platform.
        /// </summary>
        [Description("SATS-M6-3.0")]
        SATSMini30,
    }

    /// <summary>
    /// Channel Trigger Types
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// PWM-Based Trigger (legacy only, do not use)
        /// </summary>
        [Description("PWM")]
        PWM,
        /// <summary>
        /// Active HIGH or LOW GPIO Level
        /// </summary>
        [Description("Level")]
        Level,
        /// <summary>
        /// Pulsed Signal, Active HIGH or LOW
        /// </summary>
        [Description("Pulse")]
        Pulse,
        /// <summary>
        /// Edge-Triggered Signal
        /// </summary>
        [Description("Edge")]
        Edge
    }

    /// <summary>
    /// Role assigned to an IoChannel. It is stored in IoChannel.ChannelType as a byte, so None (-1)
    /// is sent as 0xFF.
    /// </summary>
    public enum ChannelType
    {
        /// <summary>
        /// None
        /// </summary>
        [Description("Not Assigned")]
        None = -1,
        /// <summary>
        /// Input Trigger
        /// </summary>
        [Description("Input Trigger")]
        Input,
        /// <summary>
        /// Deployment Trigger
        /// </summary>
        [Description("Output Trigger")]
        Output,
        /// <summary>
        /// System Status Output
        /// </summary>
        [Description("Output System Status")]
        OutputStatus,
        /// <summary>
        /// External Safety Override
        /// </summary>
        [Description("Input Safety Override")]
        InputExtSafety,
        /// <summary>
        /// Input Flight Mode Select
        /// </summary>
        [Description("Input Flight Mode Select")]
        InputExtModeSelect
    }
    #endregion

    #region Device Constants

    /// <summary>
    /// Selects which EEPROM configuration record a command or read applies to.
    /// </summary>
    public enum ConfigurationType
    {
        /// <summary>
        /// Matches Constants.VitalConfigOffset.
        /// </summary>
        Vital = 0,
        /// <summary>
        /// Matches Constants.GeneralConfigOffset.
        /// </summary>
        General = 1
    }

    /// <summary>
    /// A list of defined device constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Two-letter tags that mark record types in device log output.
        /// </summary>
        public const string LOGCMD_LOGSTART      = "LS";
        public const string LOGCMD_CONFIGHASH    = "CH";
        public const string LOGCMD_CONFIG        = "CC";
        public const string LOGCMD_VITALCONFIG   = "CV";
        public const string LOGCMD_TIMESTAMP     = "TS";
        public const string LOGCMD_TRIGGER       = "TR";
        public const string LOGCMD_ROTX          = "RX";
        public const string LOGCMD_ROTY          = "RY";
        public const string LOGCMD_ROTZ          = "RZ";
        public const string LOGCMD_ROTMAG        = "RM";
        public const string LOGCMD_PULSEWIDTH    = "PW";
        public const string LOGCMD_TRIGCHANNEL   = "TC";
        public const string LOGCMD_TRIGLEVEL     = "TL";
        public const string LOGCMD_ACCX          = "AX";
        public const string LOGCMD_ACCY          = "AY";
        public const string LOGCMD_ACCZ          = "AZ";
        public const string LOGCMD_ACCMAG        = "AM";
        public const string LOGCMD_STDENTRY      = "LE";
        public const string LOGCMD_ALTITUDE      = "AT";
        public const string LOGCMD_SHUTDOWN      = "ST";
        public const string LOGCMD_LOWPOWER      = "LP";
        public const string LOGCMD_LOGEND        = "LC";
        public const string LOGCMD_STDENTRYSIZE  = "LZ";
        public const string LOGCMD_LOGTIMESTAMP  = "LT";
        public const string LOGCMD_FLIGHTMODE    = "FM";
        public const string LOGCMD_VITALHASH     = "VH";
        /// <summary>
        /// Marks the end of a text serial message.
        /// </summary>
        public const string SERIAL_COMMAND_TERMINATOR = "ENDL";

        /// <summary>
        /// Prefix and delimiter characters used to frame serial commands. '&lt;' and '&gt;' have
        /// opposite meanings depending on direction.
        /// </summary>
        public const char QueryChar        = '?';
        public const char InCommandChar    = '>';
        public const char OutCommandChar   = '<';
        public const char InputEndCommandChar = '<';
        public const char OutputEndCommandChar = '>';
        public const char ErrorChar        = 'E';
        /// <summary>
        /// This is a non-ASCII character. It must be encoded the same way the device sends it, or
        /// OK replies will not be recognised.
        /// </summary>
        public const char OKChar           = 'Ø';

        public const int ConfigFriendlyNameLength = 48;
        public const int ConfigSerialNumberLength = 10;

        /// <summary>
        /// 16777216 bytes is 16 MiB, the full log flash.
        /// </summary>
        public const int FlashTotalSize = 16777216;
        public const int Flash30MRemaining = 1350000;
        public const int Flash100KRemaining = 100000;

        /// <summary>
        /// Smallest config reply sizes, in bytes, accepted as a complete record.
        /// </summary>
        public const int MinimumVitalConfigSize = 40;
        public const int MinimumGeneralConfigSize = 276;

        /// <summary>
        /// General EEPROM Config Offsets
        /// </summary>
        /// 
        public const byte VitalConfigOffset = 0;
        /// <summary>
        /// Index values that pick the record type. These are not addresses.
        /// </summary>
        public const byte GeneralConfigOffset = 1;
        /// <summary>
        /// Old EEPROM addresses, kept so configs written by older firmware can still be read.
        /// </summary>
        public const int OriginalVitalConfigAddress      = 5;
        public const int OriginalGeneralConfigAddress    = 49;
        /// <summary>
        /// Current EEPROM start addresses for each record.
        /// </summary>
        public const uint VitalConfigAddress            = 7;
        public const uint GeneralConfigAddress          = 1008;

        /// <summary>
        /// Byte length of one standard log entry, used when the device does not report one (see
        /// LOGCMD_STDENTRYSIZE).
        /// </summary>
        public const int DefaultStandardLogEntrySize = 73;
    }

    #endregion    
    #region Device Configuration
    /// <summary>
    /// A structured definition of the IMU Calibration files.
    /// </summary>
    public struct Adafruit_BNO055_Offsets
    {
        /// <summary>
        /// Eleven signed 16-bit calibration values in sensor order: accel, gyro, mag, then two
        /// radii.
        /// </summary>
        [MarshalAs(UnmanagedType.I2)]
        public Int16 accel_offset_x;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 accel_offset_y;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 accel_offset_z;

        [MarshalAs(UnmanagedType.I2)]
        public Int16 gyro_offset_x;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 gyro_offset_y;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 gyro_offset_z;

        [MarshalAs(UnmanagedType.I2)]
        public Int16 mag_offset_x;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 mag_offset_y;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 mag_offset_z;

        /// <summary>
        /// The radii follow the offsets, and their order must match the sensor's register layout.
        /// </summary>
        [MarshalAs(UnmanagedType.I2)]
        public Int16 accel_radius;
        [MarshalAs(UnmanagedType.I2)]
        public Int16 mag_radius;

    }
    #endregion

}
