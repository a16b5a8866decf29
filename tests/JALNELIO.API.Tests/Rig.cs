using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace JALNELIO.API.Tests
{
    /// <summary>
    /// Every test links through its own port to its own instrument stand-in: the native driver
    /// keeps one callback and one link per process, and RecvPackageCheck runs once per port.
    /// </summary>
    static class Rig
    {
        static int lastPort = 100;

        public static int NextPort() => Interlocked.Increment(ref lastPort);

        /// <summary>An instrument and a device opened on it through the USB adapter.</summary>
        public static (Instrument.Instrument, SCDevice) Usb(int[] soca = null, int[] tecan = null, SCDevice device = null)
        {
            int port = NextPort();
            var instrument = new Instrument.Instrument(20000 + port, soca, tecan);
            device ??= new SCDevice();
            Assert.True(device.OpenPort(port));
            return (instrument, device);
        }

        /// <summary>The commands the instrument ran for a node, newest last.</summary>
        public static string[] Sent(this Instrument.Instrument instrument, int nodeID)
        {
            lock (instrument.Commands)
            {
                return instrument.Commands.Where(c => c.StartsWith(nodeID + ":")).Select(c => c.Substring(c.IndexOf(':') + 1)).ToArray();
            }
        }

        /// <summary>Waits until the condition holds or a second has passed.</summary>
        public static bool Within(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(10);
            return condition();
        }
    }
}
