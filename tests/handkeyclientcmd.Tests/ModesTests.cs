/*
 * Covers the other two modes: stim, where the client answers BACKUP and pushes fixed simulated
 * frames, and test, where runTests reads the reader once, prints to the console and returns, or
 * gives up when no reader listens.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using HandkeyClient;
using Xunit;

namespace handkeyclientcmd.Tests
{
    public class StimModeTests : BridgeTest
    {
        [Fact]
        public void stimAnswersBackupAndSendsSimulatedAccesses()
        {
            mClient.activateStim();
            mRun = Task.Factory.StartNew(mClient.run, TaskCreationOptions.LongRunning);
            TcpClient fa = connectFa();
            // le premier accès simulé arrive après la connexion du lecteur simulé : BACKUP n'est plus ignoré
            Assert.Equal("#d1000:20151011203212#", receive(fa, "#d1000:"));
            send(fa, "BACKUP\n1000#");
            Assert.Equal("#100%##1000:1 10 100 2 20 3 30 4 40:0:1:61##100%##FINISHED#", receive(fa, "#FINISHED#"));
            // Frames keep coming without any request: a simulated access, then a record for 1234.
            Assert.Equal("#a1000:20150101164535##1234:1 11 111 2 22 0 0 0 0:0:1:61#", receive(fa, "#1234:"));
        }
    }

    public class TestModeTests : BridgeTest
    {
        [Fact]
        public void testModeReadsTheReaderThenEndsAndGivesUpWithoutReader()
        {
            atReader("enroll 6868");
            atReader("hand 6868");
            HandkeyClientParams noReader = new HandkeyClientParams();
            noReader.hostIp = "127.0.0.1";
            noReader.hostPort = freePort();
            noReader.faIp = "127.0.0.1";
            noReader.faPort = freePort();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Captures the console output of both runTests calls for the assertions.
            Console.SetOut(output);
            bool ended = Task.Factory.StartNew(mClient.runTests, TaskCreationOptions.LongRunning).Wait(120000);
            // Nothing listens on the released port, so this call, on the test thread, must give
            // up.
            new HandkeyClient(noReader).runTests();
            Console.SetOut(console);

            Assert.True(ended);
            Assert.Matches(@"UserDatas #6868:(\d+ ){8}\d+:0:100:0#", output.ToString());
            Assert.Contains("Identity verified 6868", output.ToString());
            Assert.Contains("RunTime GetBank", output.ToString());
            Assert.Contains("RunTime GetLogs", output.ToString());
            Assert.Contains("Impossible de se connecter au reader, abandon", output.ToString());
        }
    }
}
