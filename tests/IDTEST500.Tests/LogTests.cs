/*
 * Checks that each Log.log call appends one line to log.log in the working directory, made of a
 * parseable date, then the message, then a semicolon.
 */
using System;
using System.IO;
using IDTEST500.Util;
using Xunit;

namespace IDTEST500.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogAppendsOneDatedLinePerCallToLogFileInWorkingDirectory()
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), "log.log");
            // Deleting first keeps the two-line count independent of earlier runs.
            File.Delete(path);

            Log.log("Opening port");
            Log.log(">> 50 00 00 04 54");

            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            AssertDatedLine(lines[0], "Opening port");
            AssertDatedLine(lines[1], ">> 50 00 00 04 54");
        }

        static void AssertDatedLine(string line, string message)
        {
            var suffix = ": " + message + ";";
            Assert.EndsWith(suffix, line);
            // Parse throws on a non-date prefix, which fails the test.
            DateTime.Parse(line.Substring(0, line.Length - suffix.Length));
        }
    }
}
