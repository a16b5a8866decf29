using System.Collections.Generic;
using JALNELIO.API;
using Xunit;
using static JALNELIO.API.Utility;

namespace JALNELIO.API.Tests
{
    [Collection("USB")]
    public class LinkTests
    {
        [Fact]
        public void AxisMovesThroughTheUsbAdapter()
        {
            using var instrument = new Instrument.Instrument(20001);
            var device = new SCDevice();
            Assert.True(device.OpenPort(1));
            Assert.Equal("", device.InitX(5));
            Assert.Equal("", device.WaitActionDone(5));
            Assert.Equal("", device.MoveX(5, 45f));
            Assert.Equal("", device.WaitActionDone(5));
            Assert.Equal(45f, device.GetXPos(5), 3);
            Assert.True(device.ClosePort());
        }
    }
}
