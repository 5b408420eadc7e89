/*
 * Checks the serial-number and PMT Vcont layers against the two-board bus. The tests cover
 * counting the boards, reading their serials, a timeout for a third slot, and PMT writes seen
 * through the SPI log file named by FTDI_STUB_SPI_LOG.
 */
using System;
using System.IO;
using Config;
using Middle_PMT_VOLTAGE;
using Middle_SERIAL_NUM;
using Xunit;

namespace Tests
{
    // These run on the stand-in in stubs/, with the boards FT4X9K2A and FT7C3M1Q that
    // stubs/stub.runsettings puts on its bus.
    public class SerialNumTests
    {
        [Fact]
        public void Mid_SN_Get_Connect_Num_CountsTheBoards()
        {
            uint numDevices = 0;

            Assert.Equal(FT_STATUS.FT_OK, new Mid_SERIAL_NUM().Mid_SN_Get_Connect_Num(ref numDevices));
            Assert.Equal(2u, numDevices);
        }

        [Fact]
        public void Mid_SN_Get_ReadsEachBoardsSerial()
        {
            string[] serials = new string[2];

            Assert.Equal(FT_STATUS.FT_OK, new Mid_SERIAL_NUM().Mid_SN_Get(2, ref serials));
            Assert.Equal(new[] { "FT4X9K2A", "FT7C3M1Q" }, serials);
        }

        [Fact]
        public void Mid_SN_Get_TimesOutOnABoardThatIsNotThere()
        {
            string[] serials = new string[3];

            Assert.Equal(FT_STATUS.FT_TIME_OUT, new Mid_SERIAL_NUM().Mid_SN_Get(3, ref serials));
            // The slot past the last board is left unset, not filled with an empty string.
            Assert.Null(serials[2]);
        }
    }

    public class PmtVoltageTests
    {
        // Calls Mid_Vcont_Write and gives the lines that the stand-in's SPI writes added to its log.
        private static FT_STATUS Vcont_Write(uint index, string serial, ushort voltage, out string[] spiWrites)
        {
            string log = Environment.GetEnvironmentVariable("FTDI_STUB_SPI_LOG");
            // The log keeps lines from earlier calls, so counting lines first lets the helper
            // return only this call's writes. A missing file counts as zero lines.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            FT_STATUS status = new Mid_PMT_VOLTAGE().Mid_Vcont_Write(index, ref serial, ref voltage);
            string[] lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            // The range keeps only lines added after the first read; for example, 3 lines before
            // and 4 now gives one entry.
            spiWrites = lines[before..];
            return status;
        }

        [Fact]
        public void Mid_Vcont_Write_SendsTheDacCodeToTheBoard()
        {
            Assert.Equal(FT_STATUS.FT_OK, Vcont_Write(0, "FT4X9K2A", 1000, out string[] spiWrites));
            // round(1000 * 4095 / 3300) = 1241 = 0x4D9, on SPI mode 2 with chip select on ADBUS3, active low (0x22).
            Assert.Equal(new[] { "FT4X9K2A 22 04 D9" }, spiWrites);
        }

        /// <summary>
        /// The right serial with 1801 must give FT_INVALID_PARAMETER, and board 1's serial at index
        /// 0 must give FT_SERIAL_ERROR. In neither case may anything reach SPI.
        /// </summary>
        [Theory]
        [InlineData(0u, "FT4X9K2A", (ushort)1801, FT_STATUS.FT_INVALID_PARAMETER)]
        [InlineData(0u, "FT7C3M1Q", (ushort)1000, FT_STATUS.FT_SERIAL_ERROR)]
        public void Mid_Vcont_Write_RefusesWithoutWriting(uint index, string serial, ushort voltage, FT_STATUS expected)
        {
            Assert.Equal(expected, Vcont_Write(index, serial, voltage, out string[] spiWrites));
            Assert.Empty(spiWrites);
        }
    }
}
