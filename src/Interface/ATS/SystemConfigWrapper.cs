/*
 * Keeps a system configuration in a class form that XmlSerializer can write to and read from a
 * file, and converts it to and from the SystemConfiguration type. The constructor fixes the array
 * sizes (six IO channels with 16-character names, four axis values, two trigger sets) that
 * ToStruct then indexes directly. Either MergeConfiguration overload fills the fields from a
 * SystemConfiguration or from another wrapper, such as one returned by Load, and then sets
 * HasInitialValues. Save stamps the application version into ConfigVersion before serializing.
 * Load reads a file back into a fresh instance and returns null on any failure.
 */
using System.Xml.Serialization;
using System;
using System.IO;
using System.Runtime.InteropServices;
using RensaTo.Utils;

namespace RensaTo.Interface.ATS
{
    /// <summary>
    /// Values are carried in public fields rather than properties. XmlSerializer writes every
    /// public field not marked XmlIgnore, so adding a public field here also adds it to saved
    /// files.
    /// </summary>
    public class SystemConfigWrapper
    {
        /// <summary>
        /// A const is static and so is never serialized anyway; ConfigVersion, not this value, is
        /// what a saved file carries.
        /// </summary>
        [XmlIgnore]
        public const int CONFIG_VERSION = 1;
        /// <summary>
        /// Save fills this from GuiUtils.GetApplicationVersion just before writing. Load keeps
        /// whatever string the file held and does not compare it against anything.
        /// </summary>
        public string ConfigVersion;
        
        /// <summary>
        /// The constructor does not allocate this array, so it stays null until a merge or Load
        /// supplies it. Both merges and ToStruct assign the array itself rather than copying its
        /// characters.
        /// </summary>
        public char[] FriendlyName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.LPStruct)]
        public IoChannel[] IOChannels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] PrimaryAxis;
        public byte SafetyAltitude;
        public bool LatchAltitudeSafety;
        public bool ExternalPowerAutoShutdown;
        public ushort ExternalPowerAutoShutdownTime;
        public bool PowerOnInSafety;
        public byte LogRateMs;
        public bool EventLoggingOnly;
        public bool AutoEraseLog;
        /// <summary>
        /// Holds two entries after construction, and ToStruct reads exactly indexes 0 and 1. The
        /// wrapper merge writes as many entries as the source wrapper has, so this array must be at
        /// least that long.
        /// </summary>
        public TriggerConfiguration[] TriggerConfig;

        /// <summary>
        /// Excluded from XML, so a wrapper returned by Load reports false until one of the merges
        /// runs.
        /// </summary>
        [XmlIgnore]
        public bool HasInitialValues;

        /// <summary>
        /// Also excluded from XML. It starts true and is cleared by either merge, alongside
        /// HasInitialValues.
        /// </summary>
        [XmlIgnore] private bool _isEmpty = true;

        /// <summary>
        /// XmlSerializer calls this parameterless constructor before filling fields during Load.
        /// The defaults set here are therefore what a loaded wrapper holds for any element the file
        /// lacks.
        /// </summary>
        public SystemConfigWrapper()
        {
            // ToStruct and the SystemConfiguration merge both rely on six channels. Changing this
            // count means changing the hand-written channel entries in ToStruct as well.
            IOChannels = new IoChannel[6];
            for (int i = 0; i < 6; i++)
            {
                // Each channel gets its own 16-character buffer because the merges copy names into
                // this existing buffer with Array.Copy, using the buffer's length as the count.
                IOChannels[i].FriendlyName = new char[16];
            }

            // Four values, matching the PrimaryAxis[0] to [3] reads in ToStruct and the merge
            // loops bounded by this length.
            PrimaryAxis = new float[4];
            // Two entries, matching the two hand-written entries in ToStruct.
            TriggerConfig = new TriggerConfiguration[2];
            
            // Set to true only by the two merges.
            HasInitialValues = false;
        }

        /// <summary>
        /// Builds a new SystemConfiguration field by field. Channel and trigger entries are written
        /// out one by one, so this needs at least six IOChannels, four PrimaryAxis values and two
        /// TriggerConfig entries; otherwise an index-out-of-range exception is thrown, and any
        /// extra entries are ignored. PrimaryAxis goes into a newly created array, but the name
        /// char arrays are assigned here, not cloned.
        /// </summary>
        public SystemConfiguration ToStruct()
        {
            SystemConfiguration ret = new SystemConfiguration
            {
                FriendlyName = FriendlyName,
                IOChannels = new[]
                {
                    new IoChannel
                    {
                        // Every IoChannel field is listed by hand. A field added to IoChannel must
                        // be added to each of the six entries here and to both merge loops, or it
                        // keeps its default value.
                        FriendlyName = IOChannels[0].FriendlyName,
                        AlwaysOn = IOChannels[0].AlwaysOn,
                        Channel = IOChannels[0].Channel,
                        ChannelType = IOChannels[0].ChannelType,
                        PWMHold = IOChannels[0].PWMHold,
                        PWMTolerance = IOChannels[0].PWMTolerance,
                        PWMTrigger = IOChannels[0].PWMTrigger,
                        TriggerDelay = IOChannels[0].TriggerDelay,
                        TriggerLevelHigh = IOChannels[0].TriggerLevelHigh,
                        TriggerType = IOChannels[0].TriggerType,
                        TriggerState = IOChannels[0].TriggerState,
			TriggerMode = IOChannels[0].TriggerMode
                    },
                    new IoChannel
                    {
                        FriendlyName = IOChannels[1].FriendlyName,
                        AlwaysOn = IOChannels[1].AlwaysOn,
                        Channel = IOChannels[1].Channel,
                        ChannelType = IOChannels[1].ChannelType,
                        PWMHold = IOChannels[1].PWMHold,
                        PWMTolerance = IOChannels[1].PWMTolerance,
                        PWMTrigger = IOChannels[1].PWMTrigger,
                        TriggerDelay = IOChannels[1].TriggerDelay,
                        TriggerLevelHigh = IOChannels[1].TriggerLevelHigh,
                        TriggerType = IOChannels[1].TriggerType,
                        TriggerState = IOChannels[1].TriggerState,
			TriggerMode = IOChannels[1].TriggerMode
                    },
                    new IoChannel
                    {
                        FriendlyName = IOChannels[2].FriendlyName,
                        AlwaysOn = IOChannels[2].AlwaysOn,
                        Channel = IOChannels[2].Channel,
                        ChannelType = IOChannels[2].ChannelType,
                        PWMHold = IOChannels[2].PWMHold,
                        PWMTolerance = IOChannels[2].PWMTolerance,
                        PWMTrigger = IOChannels[2].PWMTrigger,
                        TriggerDelay = IOChannels[2].TriggerDelay,
                        TriggerLevelHigh = IOChannels[2].TriggerLevelHigh,
                        TriggerType = IOChannels[2].TriggerType,
                        TriggerState = IOChannels[2].TriggerState,
			TriggerMode = IOChannels[2].TriggerMode
                    },
                    new IoChannel
                    {
                        FriendlyName = IOChannels[3].FriendlyName,
                        AlwaysOn = IOChannels[3].AlwaysOn,
                        Channel = IOChannels[3].Channel,
                        ChannelType = IOChannels[3].ChannelType,
                        PWMHold = IOChannels[3].PWMHold,
                        PWMTolerance = IOChannels[3].PWMTolerance,
                        PWMTrigger = IOChannels[3].PWMTrigger,
                        TriggerDelay = IOChannels[3].TriggerDelay,
                        TriggerLevelHigh = IOChannels[3].TriggerLevelHigh,
                        TriggerType = IOChannels[3].TriggerType,
                        TriggerState = IOChannels[3].TriggerState,
			TriggerMode = IOChannels[3].TriggerMode
                    },
                    new IoChannel
                    {
                        FriendlyName = IOChannels[4].FriendlyName,
                        AlwaysOn = IOChannels[4].AlwaysOn,
                        Channel = IOChannels[4].Channel,
                        ChannelType = IOChannels[4].ChannelType,
                        PWMHold = IOChannels[4].PWMHold,
                        PWMTolerance = IOChannels[4].PWMTolerance,
                        PWMTrigger = IOChannels[4].PWMTrigger,
                        TriggerDelay = IOChannels[4].TriggerDelay,
                        TriggerLevelHigh = IOChannels[4].TriggerLevelHigh,
                        TriggerType = IOChannels[4].TriggerType,
                        TriggerState = IOChannels[4].TriggerState,
			TriggerMode = IOChannels[4].TriggerMode
                    },
                    new IoChannel
                    {
                        FriendlyName = IOChannels[5].FriendlyName,
                        AlwaysOn = IOChannels[5].AlwaysOn,
                        Channel = IOChannels[5].Channel,
                        ChannelType = IOChannels[5].ChannelType,
                        PWMHold = IOChannels[5].PWMHold,
                        PWMTolerance = IOChannels[5].PWMTolerance,
                        PWMTrigger = IOChannels[5].PWMTrigger,
                        TriggerDelay = IOChannels[5].TriggerDelay,
                        TriggerLevelHigh = IOChannels[5].TriggerLevelHigh,
                        TriggerType = IOChannels[5].TriggerType,
                        TriggerState = IOChannels[5].TriggerState,
			TriggerMode = IOChannels[5].TriggerMode
                    }
                },
                PrimaryAxis = new[] {PrimaryAxis[0], PrimaryAxis[1], PrimaryAxis[2], PrimaryAxis[3]},
                SafetyAltitude = SafetyAltitude,
                LatchAltitudeSafety = LatchAltitudeSafety,
                ExternalPowerAutoShutdown = ExternalPowerAutoShutdown,
                ExternalPowerAutoShutdownTime = ExternalPowerAutoShutdownTime,
                PowerOnInSafety = PowerOnInSafety,
                LogRateMs = LogRateMs,
                EventLoggingOnly = EventLoggingOnly,
                AutoEraseLog = AutoEraseLog,
                TriggerConfig = new[]
                {
                    new TriggerConfiguration
                    {
                       // As with the channels, every TriggerConfiguration field is listed by hand
                       // in both entries here and in both merge loops. A field missing from any of
                       // these places is silently left at its default.
                       freeFallResetCount = TriggerConfig[0].freeFallResetCount,
                       freeFallThreshold = TriggerConfig[0].freeFallThreshold,
                       freeFallTime = TriggerConfig[0].freeFallTime,
                       freeFallEnable = TriggerConfig[0].freeFallEnable,
                       travelTolerance = TriggerConfig[0].travelTolerance,
                       tumbleMaximumRate = TriggerConfig[0].tumbleMaximumRate,
                       tumbleMaxRotation = TriggerConfig[0].tumbleMaxRotation,
                       yawMaximumRate = TriggerConfig[0].yawMaximumRate,
                       yawMaxRotation = TriggerConfig[0].yawMaxRotation,
                       yawAxisTolerance = TriggerConfig[0].yawAxisTolerance,
                       externalPowerEnable = TriggerConfig[0].externalPowerEnable,
                       externalPowerThreshold = TriggerConfig[0].externalPowerThreshold,
                       externalPowerTime = TriggerConfig[0].externalPowerTime,
                       altFallRateThresholdM = TriggerConfig[0].altFallRateThresholdM,
                       altFallTime = TriggerConfig[0].altFallTime,
                       altFallEnable = TriggerConfig[0].altFallEnable,
                       maxAbsAnglePitchForward = TriggerConfig[0].maxAbsAnglePitchForward,
                       maxAbsAnglePitchBackward = TriggerConfig[0].maxAbsAnglePitchBackward,
                       maxAbsPitchDuration = TriggerConfig[0].maxAbsPitchDuration,
                       maxAbsAngleRollLeft = TriggerConfig[0].maxAbsAngleRollLeft,
                       maxAbsAngleRollRight = TriggerConfig[0].maxAbsAngleRollRight,
                       maxAbsRollDuration = TriggerConfig[0].maxAbsRollDuration,
                       maxAbsRollRate = TriggerConfig[0].maxAbsRollRate,
                       maxAbsPitchForwardRate = TriggerConfig[0].maxAbsPitchForwardRate,
                       maxAbsPitchBackwardRate = TriggerConfig[0].maxAbsPitchBackwardRate,
                       minimumAbsAngleAltitude = TriggerConfig[0].minimumAbsAngleAltitude,
                       tumbleEnable = TriggerConfig[0].tumbleEnable,
                       absoluteAngleEnable =  TriggerConfig[0].absoluteAngleEnable
                    },
                    new TriggerConfiguration
                    {
                       freeFallResetCount = TriggerConfig[1].freeFallResetCount,
                       freeFallThreshold = TriggerConfig[1].freeFallThreshold,
                       freeFallTime = TriggerConfig[1].freeFallTime,
                       freeFallEnable = TriggerConfig[1].freeFallEnable,
                       travelTolerance = TriggerConfig[1].travelTolerance,
                       tumbleMaximumRate = TriggerConfig[1].tumbleMaximumRate,
                       tumbleMaxRotation = TriggerConfig[1].tumbleMaxRotation,
                       yawMaximumRate = TriggerConfig[1].yawMaximumRate,
                       yawMaxRotation = TriggerConfig[1].yawMaxRotation,
                       yawAxisTolerance = TriggerConfig[1].yawAxisTolerance,
                       externalPowerEnable = TriggerConfig[1].externalPowerEnable,
                       externalPowerThreshold = TriggerConfig[1].externalPowerThreshold,
                       externalPowerTime = TriggerConfig[1].externalPowerTime,
                       altFallRateThresholdM = TriggerConfig[1].altFallRateThresholdM,
                       altFallTime = TriggerConfig[1].altFallTime,
                       altFallEnable = TriggerConfig[1].altFallEnable,
                       maxAbsAnglePitchForward = TriggerConfig[1].maxAbsAnglePitchForward,
                       maxAbsAnglePitchBackward = TriggerConfig[1].maxAbsAnglePitchBackward,
                       maxAbsPitchDuration = TriggerConfig[1].maxAbsPitchDuration,
                       maxAbsAngleRollLeft = TriggerConfig[1].maxAbsAngleRollLeft,
                       maxAbsAngleRollRight = TriggerConfig[1].maxAbsAngleRollRight,
                       maxAbsRollDuration = TriggerConfig[1].maxAbsRollDuration,
                       maxAbsRollRate = TriggerConfig[1].maxAbsRollRate,
                       maxAbsPitchForwardRate = TriggerConfig[1].maxAbsPitchForwardRate,
                       maxAbsPitchBackwardRate = TriggerConfig[1].maxAbsPitchBackwardRate,
                       minimumAbsAngleAltitude = TriggerConfig[1].minimumAbsAngleAltitude,
                       tumbleEnable = TriggerConfig[1].tumbleEnable,
                       absoluteAngleEnable =  TriggerConfig[1].absoluteAngleEnable
                    }
                }
            };
            return ret;
            
        }

        /// <summary>
        /// Merge configuration values from the other configuration into this one and mark them as initial values.
        /// </summary>
        public void MergeConfiguration(SystemConfiguration other, bool ignoreMismatchingConfig = false)
        {

            // The array itself is assigned here, unlike the channel names below, which are copied
            // character by character into this wrapper's own buffers.
            FriendlyName = other.FriendlyName;

            // The loop is bounded by this wrapper's channel count, six after construction. The
            // other configuration must have at least as many channels, or indexing throws.
            for (int i = 0; i < IOChannels.Length; i++)
            {
                // Copies as many characters as this channel's buffer holds (16 after construction)
                // into that existing buffer. A longer source name is cut to the buffer length, and
                // a shorter one makes Array.Copy throw.
                Array.Copy(other.IOChannels[i].FriendlyName, IOChannels[i].FriendlyName, IOChannels[i].FriendlyName.Length);
                IOChannels[i].AlwaysOn = other.IOChannels[i].AlwaysOn;
                IOChannels[i].Channel = other.IOChannels[i].Channel;
                IOChannels[i].ChannelType = other.IOChannels[i].ChannelType;
                IOChannels[i].PWMHold = other.IOChannels[i].PWMHold;
                IOChannels[i].PWMTolerance = other.IOChannels[i].PWMTolerance;
                IOChannels[i].PWMTrigger = other.IOChannels[i].PWMTrigger;
                IOChannels[i].TriggerDelay = other.IOChannels[i].TriggerDelay;
                IOChannels[i].TriggerLevelHigh = other.IOChannels[i].TriggerLevelHigh;
                IOChannels[i].TriggerType = other.IOChannels[i].TriggerType;
                IOChannels[i].TriggerState = other.IOChannels[i].TriggerState;
                IOChannels[i].TriggerMode = other.IOChannels[i].TriggerMode;

            }

            // The other configuration's PrimaryAxis must have at least as many entries as this
            // one, which is four after construction.
            for (int i = 0; i < PrimaryAxis.Length; i++)
            {
                PrimaryAxis[i] = other.PrimaryAxis[i];
            }

            SafetyAltitude = other.SafetyAltitude;
            LatchAltitudeSafety = other.LatchAltitudeSafety;
            ExternalPowerAutoShutdown = other.ExternalPowerAutoShutdown;
            ExternalPowerAutoShutdownTime = other.ExternalPowerAutoShutdownTime;
            PowerOnInSafety = other.PowerOnInSafety;
            LogRateMs = other.LogRateMs;
            EventLoggingOnly = other.EventLoggingOnly;
            AutoEraseLog = other.AutoEraseLog;

            // This loop is bounded by this wrapper's TriggerConfig length, unlike the wrapper
            // overload, which loops over the source's length.
            for (int i = 0; i < TriggerConfig.Length; i++)
            {
                TriggerConfig[i].freeFallResetCount = other.TriggerConfig[i].freeFallResetCount;
                TriggerConfig[i].freeFallThreshold = other.TriggerConfig[i].freeFallThreshold;
                TriggerConfig[i].freeFallTime = other.TriggerConfig[i].freeFallTime;
                TriggerConfig[i].freeFallEnable = other.TriggerConfig[i].freeFallEnable;
                TriggerConfig[i].travelTolerance = other.TriggerConfig[i].travelTolerance;
                TriggerConfig[i].tumbleMaximumRate = other.TriggerConfig[i].tumbleMaximumRate;
                TriggerConfig[i].tumbleMaxRotation = other.TriggerConfig[i].tumbleMaxRotation;
                TriggerConfig[i].yawMaximumRate = other.TriggerConfig[i].yawMaximumRate;
                TriggerConfig[i].yawMaxRotation = other.TriggerConfig[i].yawMaxRotation;
                TriggerConfig[i].yawAxisTolerance = other.TriggerConfig[i].yawAxisTolerance;
                TriggerConfig[i].externalPowerEnable = other.TriggerConfig[i].externalPowerEnable;
                TriggerConfig[i].externalPowerThreshold = other.TriggerConfig[i].externalPowerThreshold;
                TriggerConfig[i].externalPowerTime = other.TriggerConfig[i].externalPowerTime;
                TriggerConfig[i].altFallRateThresholdM = other.TriggerConfig[i].altFallRateThresholdM;
                TriggerConfig[i].altFallTime = other.TriggerConfig[i].altFallTime;
                TriggerConfig[i].altFallEnable = other.TriggerConfig[i].altFallEnable;
                TriggerConfig[i].maxAbsAnglePitchForward = other.TriggerConfig[i].maxAbsAnglePitchForward;
                TriggerConfig[i].maxAbsAnglePitchBackward = other.TriggerConfig[i].maxAbsAnglePitchBackward;
                TriggerConfig[i].maxAbsPitchDuration = other.TriggerConfig[i].maxAbsPitchDuration;
                TriggerConfig[i].maxAbsAngleRollLeft = other.TriggerConfig[i].maxAbsAngleRollLeft;
                TriggerConfig[i].maxAbsAngleRollRight = other.TriggerConfig[i].maxAbsAngleRollRight;
                TriggerConfig[i].maxAbsRollDuration = other.TriggerConfig[i].maxAbsRollDuration;
                TriggerConfig[i].maxAbsRollRate = other.TriggerConfig[i].maxAbsRollRate;
                TriggerConfig[i].maxAbsPitchForwardRate = other.TriggerConfig[i].maxAbsPitchForwardRate;
                TriggerConfig[i].maxAbsPitchBackwardRate = other.TriggerConfig[i].maxAbsPitchBackwardRate;
                TriggerConfig[i].minimumAbsAngleAltitude = other.TriggerConfig[i].minimumAbsAngleAltitude;
                TriggerConfig[i].tumbleEnable = other.TriggerConfig[i].tumbleEnable;
                TriggerConfig[i].absoluteAngleEnable = other.TriggerConfig[i].absoluteAngleEnable;
            }

            // Both flags are set only after every copy above has succeeded. A throw part-way
            // leaves the flags unchanged, while the fields already copied keep their new values.
            HasInitialValues = true;
            _isEmpty = false;
        }
        
        /// <summary>
        /// Merges from another wrapper, such as one returned by Load, and accepts a source with a
        /// different channel count. With iterations = Math.Min, a 4-channel source merged into this
        /// 6-channel wrapper copies channels 0 to 3 and resets channels 4 and 5 to the unassigned
        /// defaults below. A source with more channels has its extra channels dropped.
        /// </summary>
        public void MergeConfiguration(SystemConfigWrapper other, bool ignoreMismatchingConfig = false)
        {

            // This takes the other wrapper's array reference, so both wrappers then share one name
            // array.
            FriendlyName = other.FriendlyName;

            int iterations = Math.Min(other.IOChannels.Length, IOChannels.Length);
            for (int i = 0; i < iterations; i++)
            {
                // The source name must hold at least as many characters as this channel's buffer;
                // a shorter name makes Array.Copy throw.
                Array.Copy(other.IOChannels[i].FriendlyName, IOChannels[i].FriendlyName,
                    IOChannels[i].FriendlyName.Length);
                IOChannels[i].AlwaysOn = other.IOChannels[i].AlwaysOn;
                IOChannels[i].Channel = other.IOChannels[i].Channel;
                IOChannels[i].ChannelType = other.IOChannels[i].ChannelType;
                IOChannels[i].PWMHold = other.IOChannels[i].PWMHold;
                IOChannels[i].PWMTolerance = other.IOChannels[i].PWMTolerance;
                IOChannels[i].PWMTrigger = other.IOChannels[i].PWMTrigger;
                IOChannels[i].TriggerDelay = other.IOChannels[i].TriggerDelay;
                IOChannels[i].TriggerLevelHigh = other.IOChannels[i].TriggerLevelHigh;
                IOChannels[i].TriggerType = other.IOChannels[i].TriggerType;
                IOChannels[i].TriggerState = other.IOChannels[i].TriggerState;
		IOChannels[i].TriggerMode = other.IOChannels[i].TriggerMode;
            }

            // This loop runs only when the source had fewer channels than this wrapper. Otherwise
            // iterations equals IOChannels.Length and the body never executes.
            for (int i = iterations ; i < IOChannels.Length; i++)
            {
                // Each leftover channel gets a fresh entry whose name is "Unassigned" padded with
                // six null characters to 16. This keeps the buffer length the constructor gives,
                // so a later Array.Copy merge still fits.
                IOChannels[i] = new IoChannel()
		{ 
		FriendlyName = "Unassigned".PadRight(16, '\0').ToCharArray(),
		TriggerType = 0,
		ChannelType = 0,
		TriggerState = 4,
		PWMHold = 1000,
		PWMTrigger = 2000,
		PWMTolerance = 20,
		AlwaysOn = true,
		TriggerLevelHigh = false,
		Channel = 0,
		TriggerDelay = 0,
		TriggerMode = 0
		};
            }
	    
            // The source's PrimaryAxis must have at least as many entries as this one; any extra
            // source values are dropped.
            for (int i = 0; i < PrimaryAxis.Length; i++)
            {
                PrimaryAxis[i] = other.PrimaryAxis[i];
            }

            SafetyAltitude = other.SafetyAltitude;
            LatchAltitudeSafety = other.LatchAltitudeSafety;
            ExternalPowerAutoShutdown = other.ExternalPowerAutoShutdown;
            ExternalPowerAutoShutdownTime = other.ExternalPowerAutoShutdownTime;
            PowerOnInSafety = other.PowerOnInSafety;
            LogRateMs = other.LogRateMs;
            EventLoggingOnly = other.EventLoggingOnly;
            AutoEraseLog = other.AutoEraseLog;

            // This loop is bounded by the source's length, so this wrapper must have at least as
            // many trigger entries as the source. Local entries beyond the source's count keep
            // their current values.
            for (int i = 0; i < other.TriggerConfig.Length; i++)
            {
                TriggerConfig[i].freeFallResetCount = other.TriggerConfig[i].freeFallResetCount;
                TriggerConfig[i].freeFallThreshold = other.TriggerConfig[i].freeFallThreshold;
                TriggerConfig[i].freeFallTime = other.TriggerConfig[i].freeFallTime;
                TriggerConfig[i].freeFallEnable = other.TriggerConfig[i].freeFallEnable;
                TriggerConfig[i].travelTolerance = other.TriggerConfig[i].travelTolerance;
                TriggerConfig[i].tumbleMaximumRate = other.TriggerConfig[i].tumbleMaximumRate;
                TriggerConfig[i].tumbleMaxRotation = other.TriggerConfig[i].tumbleMaxRotation;
                TriggerConfig[i].yawMaximumRate = other.TriggerConfig[i].yawMaximumRate;
                TriggerConfig[i].yawMaxRotation = other.TriggerConfig[i].yawMaxRotation;
                TriggerConfig[i].yawAxisTolerance = other.TriggerConfig[i].yawAxisTolerance;
                TriggerConfig[i].externalPowerEnable = other.TriggerConfig[i].externalPowerEnable;
                TriggerConfig[i].externalPowerThreshold = other.TriggerConfig[i].externalPowerThreshold;
                TriggerConfig[i].externalPowerTime = other.TriggerConfig[i].externalPowerTime;
                TriggerConfig[i].altFallRateThresholdM = other.TriggerConfig[i].altFallRateThresholdM;
                TriggerConfig[i].altFallTime = other.TriggerConfig[i].altFallTime;
                TriggerConfig[i].altFallEnable = other.TriggerConfig[i].altFallEnable;
                TriggerConfig[i].maxAbsAnglePitchForward = other.TriggerConfig[i].maxAbsAnglePitchForward;
                TriggerConfig[i].maxAbsAnglePitchBackward = other.TriggerConfig[i].maxAbsAnglePitchBackward;
                TriggerConfig[i].maxAbsPitchDuration = other.TriggerConfig[i].maxAbsPitchDuration;
                TriggerConfig[i].maxAbsAngleRollLeft = other.TriggerConfig[i].maxAbsAngleRollLeft;
                TriggerConfig[i].maxAbsAngleRollRight = other.TriggerConfig[i].maxAbsAngleRollRight;
                TriggerConfig[i].maxAbsRollDuration = other.TriggerConfig[i].maxAbsRollDuration;
                TriggerConfig[i].maxAbsRollRate = other.TriggerConfig[i].maxAbsRollRate;
                TriggerConfig[i].maxAbsPitchForwardRate = other.TriggerConfig[i].maxAbsPitchForwardRate;
                TriggerConfig[i].maxAbsPitchBackwardRate = other.TriggerConfig[i].maxAbsPitchBackwardRate;
                TriggerConfig[i].minimumAbsAngleAltitude = other.TriggerConfig[i].minimumAbsAngleAltitude;
                TriggerConfig[i].tumbleEnable = other.TriggerConfig[i].tumbleEnable;
                TriggerConfig[i].absoluteAngleEnable = other.TriggerConfig[i].absoluteAngleEnable;
            }
            
            // As in the other overload, both flags are set only after every copy has succeeded.
            HasInitialValues = true;
            _isEmpty = false;
        }

        /// <summary>
        /// Writes this wrapper as XML to the given path, overwriting any existing file. Returns
        /// false when the file could not be written.
        /// </summary>
        public bool Save(string path)
        {
            // Declared outside the try so that finally can close it whether serialization succeeds
            // or throws.
            StreamWriter writer = null;
            try
            {
                // Stamped before serializing so the file records the version of the application
                // that wrote it. This field changes even if the write then fails.
                ConfigVersion = GuiUtils.GetApplicationVersion();
                // GetType() serializes the runtime type of the instance. Load, by contrast, always
                // deserializes as SystemConfigWrapper.
                XmlSerializer s = new XmlSerializer(GetType());
                // Opening the writer creates or truncates the file at path before any XML is
                // produced.
                writer = new StreamWriter(path);
                s.Serialize(writer, this);
            }
            catch (Exception)
            {
                // Any exception, whether from the version lookup, the serializer or the file, is
                // reported only as false, and its detail is discarded.
                return false;
            }
            finally
            {
                // Runs on both the true and the false path and releases the file handle. The
                // writer is still null if opening the file failed.
                writer?.Close();
            }

            return true;
        }

        /// <summary>
        /// Reads a wrapper back from the XML file at path and returns null instead of throwing on
        /// any failure. Fields marked XmlIgnore are not restored, so the result keeps
        /// HasInitialValues false until a merge runs.
        /// </summary>
        public static SystemConfigWrapper Load(string path)
        {
            StreamReader reader = null;
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(SystemConfigWrapper));
                reader = new StreamReader(path);
                // Creates a new SystemConfigWrapper through the parameterless constructor, then
                // overwrites each field that appears in the file.
                object data = s.Deserialize(reader);
                // The is check alone already rejects null. A result of any other type falls
                // through to the final null return.
                if (data != null && data is SystemConfigWrapper)
                {
                    return data as SystemConfigWrapper;
                }
            }
            catch (Exception)
            {
                // A missing file, an unreadable file and malformed XML all end here, so callers
                // cannot tell which one happened.
                return null;
            }
            finally
            {
                // Closes the file on every path, including the early return of the loaded object.
                reader?.Close();
            }

            return null;
        }
    }
}
