using System;
using System.Collections.Generic;
using System.Text;
using RensaTo.Utils;

namespace RensaTo.Tests
{
    /// <summary>
    /// Builds a raw device log as LogParser reads it: a two-letter tag, then the record's fields.
    /// </summary>
    public class LogRecords
    {
        private readonly List<byte> _bytes = new List<byte>();

        public LogRecords Tag(string tag, params byte[] payload)
        {
            _bytes.AddRange(Encoding.ASCII.GetBytes(tag));
            _bytes.AddRange(payload);
            return this;
        }

        public LogRecords LogStart(ushort number) => Tag("LS", BitConverter.GetBytes(number));

        public LogRecords StartTime(DateTime time) => Tag("LT", ATSUtils.GetDateTimeAsTimeBuffer(time));

        /// <summary>
        /// A standard entry of the given payload size: time, state, quaternion, then floats.
        /// </summary>
        public LogRecords Entry(uint timeMs, float altitude, int size = 73)
        {
            var payload = new List<byte>(BitConverter.GetBytes(timeMs)) { 0x04 };
            foreach (float f in new[] { 1f, 0f, 0f, 0f, altitude })
                payload.AddRange(BitConverter.GetBytes(f));
            while (payload.Count < size)
                payload.AddRange(BitConverter.GetBytes(3.3f));
            return Tag("LE", payload.GetRange(0, size).ToArray());
        }

        public byte[] ToArray() => _bytes.ToArray();
    }
}
