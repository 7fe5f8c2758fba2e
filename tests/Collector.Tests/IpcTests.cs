using System;
using System.Collections.Generic;
using ixtaNex.CmdServer;
using ixtaNex.Ipc;
using ixtaNex.Ipc.NamedPipeImpl;
using Xunit;

namespace Collector.Tests
{
    public class IpcTests
    {
        [Fact]
        public void CommandReachesServerAndRepliesStreamBackInOrder()
        {
            // A unique pipe name per run, so this server never meets another one.
            string name = "CollectorTests" + Guid.NewGuid().ToString("N");
            NamedPipeIpcServer server = new NamedPipeIpcServer(name, 4);
            // Replies the way CmdServer answers "status": progress segments, then the final state.
            server.Start(pipe =>
            {
                // The pipe is closed in finally, so a handler that throws still releases its
                // connection.
                try
                {
                    CmdPacket cmd = CmdPacket.receiveCmd(pipe);
                    foreach (string arg in cmd.args)
                        CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_SEG, "got " + arg));
                    CmdPacket.sendCmd(pipe, cmd.setState(CmdPacket.STATE_IDLE, "done"));
                }
                finally
                {
                    pipe.Close();
                }
            });
            try
            {
                Assert.True(server.Running);
                // Two rounds check that the server accepts a new connection after the first one
                // closes.
                for (int round = 0; round < 2; round++)
                {
                    List<string> progress = new List<string>();
                    CmdPacket packet = new CmdPacket(new[] { "powerOnVM", "VMGUEST:1" });
                    using (IpcClient client = new NamedPipeIpcClient(name))
                    {
                        IpcPipe pipe = client.Connect();
                        CmdPacket.sendCmd(pipe, packet);
                        // The loop of brateZo's CollectorUtil.
                        while (1 >= packet.state)
                        {
                            packet = CmdPacket.receiveCmd(pipe);
                            // State 1 is the server's STATE_SEG, a progress segment. Any state
                            // above 1 ends the loop.
                            if (1 == packet.state)
                                progress.Add(packet.message);
                        }
                        pipe.Close();
                    }
                    Assert.Equal(new[] { "got powerOnVM", "got VMGUEST:1" }, progress);
                    // The server's STATE_IDLE reply is read back as SUCCESS.
                    Assert.Equal(CmdPacket.SUCCESS, packet.state);
                    // ToString puts 'Command successful, ' before the message.
                    Assert.Equal("Command successful, done", packet.ToString());
                }
            }
            finally
            {
                server.Stop();
            }
            Assert.False(server.Running);
        }
    }
}
