using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace handkeyclientcmd.Tests
{
    /// <summary>
    /// Les travaux de -runMode exec : le client relié au lecteur stand-in, une connexion FA ouverte
    /// </summary>
    public class ExecJobsTests : BridgeTest
    {
        private const String sRecord = @"(\d+ ){8}\d+:0:100:";

        private TcpClient mFa;

        public ExecJobsTests()
        {
            // LongRunning gives run a thread of its own, since it loops until CLOSE or until its
            // last FA client leaves.
            mRun = Task.Factory.StartNew(mClient.run, TaskCreationOptions.LongRunning);
            mFa = connectFa();
            // les commandes FA arrivées avant la connexion au lecteur sont ignorées
            Thread.Sleep(1000);
        }

        [Fact]
        public void startRefusesWrongArgumentsAndASecondInstance()
        {
            // Only faIp and faPort are valid, so three faults are expected, in isValid's order,
            // before the usage text.
            Process wrong = start("handkeyclientcmd", "-hostIp x -faIp 127.0.0.1 -hostPort 0 -faPort 5000 -runMode foo");
            String output = wrong.StandardOutput.ReadToEnd();
            wrong.WaitForExit();
            Assert.Equal(255, wrong.ExitCode);
            Assert.Contains("hostIp invalide: 'x'\nhostPort manquant\nrunMode invalide: 'foo'\nUtilisation: handkeyclientcmd", output);

            Process first = start("handkeyclientcmd", String.Format("-hostIp 127.0.0.1 -hostPort {0} -faIp 127.0.0.1 -faPort {1}", freePort(), freePort()));
            readUntil(first, "Démarrage de la boucle");
            // With no arguments at all, the second start must still report the running instance.
            Process second = start("handkeyclientcmd", "");
            String secondOutput = second.StandardOutput.ReadToEnd();
            second.WaitForExit();
            first.Kill();
            Assert.Equal(255, second.ExitCode);
            Assert.Contains("est déjà lancé", secondOutput);
        }

        [Fact]
        public void readerAccessesAreRelayed()
        {
            atReader("enroll 1000");
            atReader("hand 1000");
            atReader("hand 4242");
            // 'a' marks the verified access of enrolled 1000 and 'i' the refused one of unknown
            // 4242, each with a 14-digit timestamp.
            Assert.Matches(@"^#a1000:\d{14}##i4242:\d{14}#$", receive(mFa, "#i4242:"));
        }

        [Fact]
        public void singleAndSeveralRightsAreWritten()
        {
            atReader("enroll 1000");
            atReader("enroll 1001");
            send(mFa, "1000-false#");
            Assert.Matches("^#1000:" + sRecord + "61##100%#$", receive(mFa, "#100%#"));
            atReader("hand 1000");
            atReader("hand 4242");
            Assert.StartsWith("#i4242:", receive(mFa, "#i4242:"));

            send(mFa, "1000-true#");
            Assert.Matches("^#1000:" + sRecord + "0##100%#$", receive(mFa, "#100%#"));
            atReader("hand 1000");
            Assert.StartsWith("#a1000:", receive(mFa, "#a1000:"));

            send(mFa, "1000-false#1001-false#");
            Assert.Matches("^#1000:" + sRecord + "61##50%##1001:" + sRecord + "61##100%#$", receive(mFa, "#100%#"));
            send(mFa, "BACKUP\n1000\n1001#");
            Assert.Matches("#1000:" + sRecord + "61##1001:" + sRecord + "61#", receive(mFa, "#FINISHED#"));
        }

        [Fact]
        public void backupAnswersRecordsAndMissingIds()
        {
            atReader("enroll 1000");
            // une commande coupée entre deux segments TCP
            send(mFa, "BACKUP\n10");
            // The pause makes the two parts likely to arrive separately, so the answer needs them
            // joined up to '#'.
            Thread.Sleep(300);
            send(mFa, "00\n4242#");
            // Two IDs give 50% then 100%; the unknown 4242 answers Introuvable.
            Assert.Matches("^#50%##100%##1000:" + sRecord + "0##Introuvable:4242##100%##FINISHED#$", receive(mFa, "#FINISHED#"));
        }

        [Fact]
        public void deleteRemovesTheUser()
        {
            atReader("enroll 1000");
            send(mFa, "DELETE\n1000#");
            Assert.Equal("#100%##FINISHED#", receive(mFa, "#FINISHED#"));
            send(mFa, "BACKUP\n1000#");
            Assert.Equal("#100%##Introuvable:1000##100%##FINISHED#", receive(mFa, "#FINISHED#"));
        }

        [Fact]
        public void restoreReplacesTheUsers()
        {
            atReader("enroll 1000");
            send(mFa, "RESTORE\n1001:1 2 3 4 5 6 7 8 9:3:80:61#");
            Assert.Equal("#100%##100%##FINISHED#", receive(mFa, "#FINISHED#"));
            send(mFa, "BACKUP\n1000\n1001#");
            // RESTORE left only the restored user, with exactly the fields sent.
            Assert.Equal("#50%##100%##Introuvable:1000##1001:1 2 3 4 5 6 7 8 9:3:80:61##100%##FINISHED#", receive(mFa, "#FINISHED#"));
        }

        [Fact]
        public void requestSendsTheEnrolledRecordThenClosesAndTheLastClientEndsTheProgram()
        {
            TcpClient other = connectFa();
            // 1003 is never enrolled, so this connection must close with no frame; receive returns
            // "" at end of stream.
            send(mFa, "REQUEST\n1003\n300#");
            Assert.Equal("", receive(mFa, "#"));

            send(other, "REQUEST\n1002\n60000#");
            atReader("enroll 1002");
            Assert.Matches("^#1002:" + sRecord + "0#$", receive(other, "#"));
            Assert.Equal("", receive(other, "#"));
            // other was the last FA client, so its closing must end run.
            Assert.True(mRun.Wait(5000));
        }

        [Fact]
        public void closeEndsTheProgram()
        {
            send(mFa, "CLOSE#");
            Assert.True(mRun.Wait(5000));
            Assert.Equal("", receive(mFa, "#"));
        }

        [Fact]
        public void readerRestartIsReconnected()
        {
            atReader("enroll 1000");
            send(mFa, "BACKUP\n1000#");
            // A finished BACKUP shows the link to the first reader before the kill.
            receive(mFa, "#FINISHED#");
            mReader.Kill();
            mReader.WaitForExit();
            // Same port, but no users: 1000 is enrolled again, and the relayed access proves the
            // reconnection.
            mReader = startReader();
            atReader("enroll 1000");
            atReader("hand 1000");
            Assert.StartsWith("#a1000:", receive(mFa, "#a1000:"));
        }
    }
}
