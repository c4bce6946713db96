/*
 * Checks that LogParser turns a raw tagged device log into CSV rows, building the input bytes with
 * LogRecords and reading the saved file back. Each test goes through ParseToCsv, which clears the
 * parser before every parse. That lets the second test reuse one parser and show that the entry
 * size and configuration set by one file's records are gone when the next file is parsed.
 */
using System;
using System.IO;
using System.Linq;
using RensaTo.Interface.ATS;
using RensaTo.Utils;
using Xunit;

namespace RensaTo.Tests
{
    public class LogParserTests
    {
        private static string[] ParseToCsv(LogParser parser, byte[] log)
        {
            // A GUID file name keeps test runs from colliding. The file is read and deleted
            // through the path that SaveToFile returns.
            string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            parser.Clear();
            parser.ParseLogBuffer(log.Length, ref log);
            string saved = parser.SaveToFile(csv, false);
            string[] lines = File.ReadAllLines(saved);
            File.Delete(saved);
            return lines;
        }

        [Fact]
        public void ParseLogFileWritesOneCsvRowPerRecord()
        {
            // Each entry carries 73 bytes: 4 for the time, 1 for the state, 20 for the quaternion
            // and altitude floats, then twelve 3.3f floats. That padding is why the supply voltage
            // reads 3.30.
            byte[] log = new LogRecords()
                .LogStart(1)
                .StartTime(new DateTime(2026, 3, 4, 10, 20, 30))
                .Entry(100, 12.5f)
                .Entry(200, 13.25f)
                .Tag("FM", 0)
                .Tag("LC", 0)
                .ToArray();

            string[] lines = ParseToCsv(new LogParser(), log);

            Assert.Equal("Log Start,Log #,1", lines[0]);
            Assert.StartsWith("Log #,1,Start Time,", lines[1]);
            string[] entries = lines.Where(l => l.Contains(",State,")).ToArray();
            Assert.Equal(2, entries.Length);
            // entries[1] is the 200 ms entry, so its time is written as 0.20 sec.
            Assert.Contains("0.20,sec.,State,Armed", entries[1]);
            Assert.Contains("Altitude,13.25,m", entries[1]);
            Assert.EndsWith("Supply Voltage,3.30,V", entries[1]);
            Assert.Contains("Log #,1,0.20,sec.,Enabled Motion Algorithm,None", lines);
            // Every row after the opening Log Start line is prefixed with the log number.
            Assert.All(lines.Skip(1), l => Assert.StartsWith("Log #,", l));
        }

        [Fact]
        public void EntrySizeAndConfigurationFromOneFileDoNotCarryIntoTheNext()
        {
            var parser = new LogParser();
            SystemConfiguration config = ATSUtils.GetDefaultSystemConfiguration();
            config.TriggerConfig[0].tumbleEnable = false;
            config.TriggerConfig[0].absoluteAngleEnable = true;
            config.TriggerConfig[0].altFallTime = 2.5f;
            // The LZ value of 77 gives each entry one float more than the default 73 bytes, which
            // appears as an Ext. Voltage column. The CC record carries the 2.5 s fall time into
            // the altitude-change header.
            byte[] wide = new LogRecords().LogStart(1).Tag("CC", ATSUtils.ConfigurationAsByteArray(config)).Tag("LZ", 77)
                .Entry(100, 1f, 77).Entry(200, 2f, 77).Tag("FM", 0).ToArray();
            byte[] standard = new LogRecords().LogStart(2).Entry(100, 1f).Entry(200, 2f).Entry(300, 3f).Tag("FM", 0).ToArray();

            string[] first = ParseToCsv(parser, wide);
            string[] second = ParseToCsv(parser, standard);

            Assert.Equal(2, first.Count(l => l.Contains("Ext. Voltage,3.30,V") && l.Contains("Altitude Change over 2.5sec")));
            Assert.Contains(first, l => l.EndsWith("Enabled Motion Algorithm,Absolute Angle Detection"));
            // Without CC or LZ records, all three rows show the 0.0sec header and the standard
            // layout.
            Assert.Equal(3, second.Count(l => l.Contains(",State,") && l.Contains("Altitude Change over 0.0sec")));
            Assert.DoesNotContain(second, l => l.Contains("Ext. Voltage"));
            Assert.Contains(second, l => l.EndsWith("Enabled Motion Algorithm,None"));
        }
    }
}
