/*
 * Unit tests for the logger's level mask and console echo, for LanlalixException.StatusDesc, and
 * for MemBlock's hex parsing, printing, comparison and trimming of leading bytes.
 */
using System;
using System.IO;
using BRABENIA;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    public class BrabeniaTests
    {
        [Fact]
        public void LoggerWritesTheLevelsOfItsMaskAndEchoesThemWithTheConsoleFlag()
        {
            // The "log" subfolder does not exist yet, so the file can only be read later if the
            // logger creates the missing folder itself.
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log", "test.log");
            TextWriter console = Console.Out;
            StringWriter echo = new StringWriter();
            // Redirecting Console.Out lets the test capture what the console flag echoes; the
            // finally block restores it even when a call throws.
            Console.SetOut(echo);
            try
            {
                // The mask is ERROR | DEBUG, so of the six calls below only Error and Debug may
                // reach the file, in that order.
                BrabeniaLogger logger = new BrabeniaLogger(file, true, BrabeniaLogger.LEVEL_ERROR | BrabeniaLogger.LEVEL_DEBUG);
                logger.Start();
                logger.Fatal("f");
                logger.Error("e");
                logger.Success("s");
                logger.Warning("w");
                logger.Info("i");
                logger.Debug("d");
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[ERROR] e", lines[0]);
            Assert.EndsWith("[DEBUG] d", lines[1]);
            // The echo has to match the file line for line; empty entries are dropped because the
            // last echoed line ends with a NewLine.
            Assert.Equal(lines, echo.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

            // 65535 sets all sixteen low bits, so every level passes. The second logger writes to
            // the same file, and its line is expected third, so Start must keep the lines already
            // there.
            BrabeniaLogger quiet = new BrabeniaLogger(file, false, 65535);
            quiet.Start();
            quiet.Info("no echo");
            Assert.EndsWith("[INFO] no echo", File.ReadAllLines(file)[2]);
            Assert.DoesNotContain("no echo", echo.ToString());
        }

        [Fact]
        public void StatusDescDescribesTheIsoBandByStatusWordAndOtherCodesByName()
        {
            // Per these asserts, codes in the ISO band are described starting with their status
            // word, IsoExceptionStop gets the unknown-status text, named codes give their name,
            // and -600 comes back as a plain number.
            Assert.StartsWith("62 82", LanlalixException.StatusDesc((LanlalixException.EReason)(-503)));
            Assert.StartsWith("90 00", LanlalixException.StatusDesc(LanlalixException.EReason.IsoExceptionStart));
            Assert.Contains("Unknown ISO 7816 status", LanlalixException.StatusDesc(LanlalixException.EReason.IsoExceptionStop));
            Assert.Equal("InvalidSid", LanlalixException.StatusDesc(LanlalixException.EReason.InvalidSid));
            Assert.Equal("-600", LanlalixException.StatusDesc((LanlalixException.EReason)(-600)));
        }

        [Fact]
        public void MemBlockParsesAndPrintsHex()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1B }, new MemBlock("0a 1B").Data);
            Assert.Equal("0A FF ", new MemBlock(new byte[] { 0x0A, 0xFF }).GetAsString());
            Assert.Equal("0AFF", new MemBlock(new byte[] { 0x0A, 0xFF }).StringNoSeperators);
            // An odd count of hex digits gives null instead of a block.
            Assert.Null(MemBlock.ToByteField("ABC"));
        }

        [Fact]
        public void MemBlockComparesContents()
        {
            Assert.True(new MemBlock("12 34") == new MemBlock("1234"));
            Assert.True(new MemBlock("12 34") != new MemBlock("12 35"));
            // Blocks of different lengths are unequal even when the extra byte is zero.
            Assert.False(new MemBlock("12").Compare(new MemBlock("12 00")));
            // The operators accept null on either side: a block never equals null, and two nulls
            // are equal.
            Assert.False(new MemBlock("12") == null);
            Assert.True((MemBlock)null == null);
        }

        [Fact]
        public void RemoveLeadingBytesKeepsTheRestAndReturnsItsLength()
        {
            MemBlock block = new MemBlock("00 00 12 34");
            // Here 2 bytes are removed and 2 remain, so this case cannot tell which of the two
            // counts is returned.
            Assert.Equal(2, block.RemoveLeadingZeroBytes());
            Assert.Equal("12 34 ", block.GetAsString());

            MemBlock same = new MemBlock("FF FF");
            // A block made only of the byte to remove is left as it was, and the call yields 0.
            Assert.Equal(0, same.RemoveLeadingBytes(0xFF));
            Assert.Equal("FF FF ", same.GetAsString());
        }
    }
}
