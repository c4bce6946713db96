using System;

namespace RensaTo.Utils {

    #region Enums

    /// <summary>
    /// Specify the insertion/removal event type in 
    /// the system monitor event system
    /// </summary>
    public enum EventType {

        /// <summary>
        /// Device attachment event
        /// </summary>
        Insertion,

        /// <summary>
        /// Device removal event
        /// </summary>
        Removal

    }

    /// <summary>
    /// Tells the UI what type of system event occured
    /// </summary>
    public enum SystemEventType {

        /// <summary>
        /// Default value - this should not be seen in practice
        /// </summary>
        Unknown,

        /// <summary>
        /// An in-band event based on telemetry received
        /// </summary>
        InBand_Framed,

        /// <summary>
        /// An in-band event that had an improperly framed message for telemetry
        /// </summary>
        InBand_ParseMessage,

        /// <summary>
        /// An in-band event - this can be as a response to a command issued from the software,
        /// or automatically sent by the unit (header packets, for example)
        /// </summary>
        InBand_Unsolicited,

        /// <summary>
        /// A message sent out-of-band over the same serial interface (responses from shell commands)
        /// </summary>
        OutOfBand_Text,

        /// <summary>
        /// Doing diagnostics in firmware area of the SPI data flash
        /// </summary>
        FlashDiagnostic,

        /// <summary>
        /// Line of ASCII hex output from the 'df -x' command
        /// </summary>
        DumpFlashLine,

        /// <summary>
        /// 'End of ASCII hex output' message from 'df -x' command
        /// </summary>
        DumpFlashSummary,

        /// <summary>
        /// File transfer progress update
        /// </summary>
        Progress,

        /// <summary>
        /// A non-event
        /// </summary>
        ConnectionEvent,

        /// <summary>
        /// Unexpected error of some nature
        /// </summary>
        Error

    };

    /// <summary>
    /// Tells the user what level of alert occurred
    /// </summary>
    public enum LogSeverity {

        /// <summary>
        /// Everything completed successfully
        /// </summary>
        Normal,

        /// <summary>
        /// Something went wrong, but everything still completed properly
        /// </summary>
        Warning,

        /// <summary>
        /// Something non-trivial went wrong
        /// </summary>
        Error

    }

    #endregion

}
