/*
 * Checks that the till's TCPClientDLL.Data and the server's CommsInterface.Data read each other's
 * packets field for field in both directions, and that the server's constructor throws
 * ArgumentException for a packet cut short by one byte and for 15 zero bytes.
 */
using System;
using System.Linq;
using TCPServerDLL;
using Xunit;

namespace Backend.Tests
{
    public class PacketTests
    {
        [Fact]
        public void BothDataClassesShareTheLayoutAndTheServerChecksLengths()
        {
            // The message holds ë, so the round trip also covers text outside ASCII.
            TCPClientDLL.Data till = new TCPClientDLL.Data { cmdCommand = TCPClientDLL.Command.Message, strName = "till1", strMessage = "spLogin|Zoë|pw" };
            CommsInterface.Data atServer = new CommsInterface.Data(till.ToByte());
            Assert.Equal(new object[] { CommsInterface.Command.Message, till.IP, "till1", "spLogin|Zoë|pw" },
                new object[] { atServer.cmdCommand, atServer.IP, atServer.strName, atServer.strMessage });

            CommsInterface.Data reply = new CommsInterface.Data { cmdCommand = CommsInterface.Command.Ping, strName = "SERVER" };
            TCPClientDLL.Data atTill = new TCPClientDLL.Data(reply.ToByte());
            // A reply built with no message text reaches the till as null, not as an empty string.
            Assert.Equal(new object[] { TCPClientDLL.Command.Ping, reply.IP, "SERVER", null },
                new object[] { atTill.cmdCommand, atTill.IP, atTill.strName, atTill.strMessage });

            byte[] packet = till.ToByte();
            Assert.Throws<ArgumentException>(() => new CommsInterface.Data(packet.Take(packet.Length - 1).ToArray()));
            Assert.Throws<ArgumentException>(() => new CommsInterface.Data(new byte[15]));
        }
    }
}
