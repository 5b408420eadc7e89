using Config;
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
            // The whole 9-byte buffer is decoded, so each serial keeps its terminating null.
            Assert.Equal(new[] { "FT4X9K2A\0", "FT7C3M1Q\0" }, serials);
        }

        [Fact]
        public void Mid_SN_Get_TimesOutOnABoardThatIsNotThere()
        {
            string[] serials = new string[3];

            Assert.Equal(FT_STATUS.FT_TIME_OUT, new Mid_SERIAL_NUM().Mid_SN_Get(3, ref serials));
            Assert.Null(serials[2]);
        }
    }
}
