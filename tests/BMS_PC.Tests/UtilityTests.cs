/*
 * Checks the file format of Utility.Log: clear: true leaves just the message, and each later call
 * appends four lines: a dash rule, a timestamp, the message and a dash rule. The shared "log.txt"
 * collection runs this class serially with the service tests.
 */
using System;
using System.IO;
using BMS_PC.Common;
using Xunit;

namespace BMS_PC.Tests
{
    [Collection("log.txt")]
    public class UtilityTests
    {
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "log.txt");

        [Fact]
        public void Log_AppendsFramedTimestampedBlocks_AndClearLeavesOnlyTheMessage()
        {
            Utility.Log("start", clear: true);
            Assert.Equal(new[] { "start" }, File.ReadAllLines(LogPath));

            Utility.Log("first");
            Utility.Log("second");

            var lines = File.ReadAllLines(LogPath);
            // One cleared line plus two four-line blocks gives 9, so the blocks begin at indexes 1
            // and 5.
            Assert.Equal(9, lines.Length);
            for (var i = 1; i < 9; i += 4)
            {
                Assert.StartsWith("-----", lines[i]);
                Assert.Matches(@"^==== \d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ====$", lines[i + 1]);
                Assert.StartsWith("-----", lines[i + 3]);
            }
            Assert.Equal("first", lines[3]);
            Assert.Equal("second", lines[7]);
        }
    }
}
