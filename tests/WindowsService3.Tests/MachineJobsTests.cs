using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WindowsService3.Tests
{
    /// <summary>
    /// The machine commands, over a real WebSocket to the running service, with the stand-in GRBL
    /// machines at the other end of the serial ports.
    /// </summary>
    [Collection("Service")]
    public class MachineJobsTests
    {
        /// <summary>
        /// 21 lines: a feed line, then X1 Y1 through X20 Y20.
        /// </summary>
        static readonly string Job = "G1 F350\n" + string.Join("\n", Enumerable.Range(1, 20).Select(i => "X" + i + " Y" + i));

        readonly ServiceFixture service;

        public MachineJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        static int Slot(Client client, string name)
        {
            string list = client.Ask("GetMachineList}", "Response}GetMachineList}");
            // Slots are single digits, since the list holds at most ten.
            return Convert.ToInt32(Regex.Match(list, @"(\d)," + name + ",").Groups[1].Value);
        }

        static void WaitIdle(Client client, int slot)
        {
            // Up to 100 polls 100 ms apart; the } or ; before the slot ties the match to the start
            // of an entry.
            for (int i = 0; i < 100 && !Regex.IsMatch(client.Ask("GetMachineList}", "Response}GetMachineList}"), @"[};]" + slot + ",[^;]*,Idle;"); i++)
            {
                Thread.Sleep(100);
            }
        }

        static void Start(Client client, int slot, StandIn machine)
        {
            machine.Clear();
            client.Ask("LoadGRBLBuffer}" + slot + "}" + Job.Length + "}" + Job, "Response}LoadGRBLBuffer}Ok");
            client.Send("StartWork}" + slot);
            // Returns once four lines have arrived, so the job is known to be running.
            machine.WaitFor(lines => lines.Count >= 4);
        }

        [Fact]
        public void MachinesAreListedBySlotNameAndState()
        {
            using (Client client = new Client())
            {
                string list = client.Ask("GetMachineList}", "Response}GetMachineList}");
                // Both machines are listed once each, Idle, in slot,name,state; form.
                Assert.Matches(@"^Response\}GetMachineList\}(\d,(Laser|/dev/ttyACM1),Idle;){2}$", list);
                Assert.NotEqual(Slot(client, "Laser"), Slot(client, "/dev/ttyACM1"));
            }
        }

        [Fact]
        public void LoadedBufferIsStreamedLineByLineEvenPastAnError()
        {
            using (Client client = new Client())
            {
                int slot = Slot(client, "Laser");
                service.Laser.Clear();
                // A client that follows the machine without a route of its own gets no ETA; the job goes on.
                client.Ask("ReceiveMachineStatus}" + slot + "}true", "Response}ReceiveResponse}");
                client.Ask("LoadGRBLBuffer}" + slot + "}20}X1 Y1\nQQ\nX2 Y2\nX0 Y0", "Response}LoadGRBLBuffer}Ok");
                client.Send("StartWork}" + slot);
                Assert.Equal("MachineStatus}" + slot + "}Run}0}4", client.Expect("MachineStatus}"));
                Assert.Equal("MachineStatus}" + slot + "}Idle}4}4", client.Expect("MachineStatus}" + slot + "}Idle"));
                Assert.Equal(new[] { "X1 Y1", "QQ", "error:2", "X2 Y2", "X0 Y0" }, service.Laser.Lines);

                service.Laser.Clear();
                // The buffer arrives over two frames, joined by its declared length.
                client.Send("LoadGRBLBuffer}" + slot + "}" + Job.Length + "}" + Job.Substring(0, 40));
                client.Send(Job.Substring(40));
                client.Expect("Response}LoadGRBLBuffer}Ok");
                client.Send("StartWork}" + slot);
                service.Laser.WaitFor(lines => lines.Count == 21);
                Assert.Equal(Job.Split('\n'), service.Laser.Lines);
                Assert.DoesNotContain(client.Seen, m => m.StartsWith("Response}ETA}"));
            }
        }

        [Fact]
        public void StartFromPathStreamsTheRouteOfTheClient()
        {
            using (Client client = ClientJobsTests.Linked())
            {
                int slot = Slot(client, "/dev/ttyACM1");
                service.Other.Clear();
                Assert.Equal("Response}StartFromPath}Ok", client.Ask("StartFromPath}" + slot + "}350.5", "Response}StartFromPath}"));
                Assert.Equal("Error}StartFromPath}Busy", client.Ask("StartFromPath}" + slot + "}350", "Error}"));
                Assert.Equal("Error}StartFromPath}No machine in slot 7", client.Ask("StartFromPath}7}350", "Error}"));
                service.Other.WaitFor(lines => lines.Count > 9 && lines.Last() == "X0 Y0");
                Assert.Equal(new[] { "G17 G90 G21", "G94", "G92 X0 Y0 Z0", "G54", "T08", "G00 S0 M03", "Z.24", "G1 F350.5", "X-5 Y5" }, service.Other.Lines.Take(9));
                Assert.DoesNotContain(service.Other.Lines, l => l.StartsWith("error"));
                WaitIdle(client, slot);
            }
        }

        [Fact]
        public void PausedJobHoldsUntilStartedAgain()
        {
            using (Client client = new Client())
            {
                int slot = Slot(client, "Laser");
                Start(client, slot, service.Laser);
                Assert.Equal("Response}PauseWork}Ok", client.Ask("PauseWork}" + slot, "Response}PauseWork}"));
                service.Laser.WaitFor(lines => lines.Contains("<hold>"));
                Thread.Sleep(500);
                int count = service.Laser.Lines.Count;
                Assert.Contains(slot + ",Laser,Pause;", client.Ask("GetMachineList}", "Response}GetMachineList}"));
                Assert.Equal("Response}JogX}Busy", client.Ask("JogX}" + slot + "}1", "Response}JogX}"));
                Assert.Equal(count, service.Laser.Lines.Count);
                client.Send("StartWork}" + slot);
                // 23 lines: the 21 of the job plus <hold> and <resume>, with no line lost or
                // repeated.
                service.Laser.WaitFor(lines => lines.Count == 23);
                Assert.Equal(Job.Split('\n'), service.Laser.Lines.Where(l => l != "<hold>" && l != "<resume>"));
                WaitIdle(client, slot);
            }
        }

        [Fact]
        public void StoppedJobEndsAndTheMachineIsReadyAgain()
        {
            using (Client client = new Client())
            {
                int slot = Slot(client, "Laser");
                Start(client, slot, service.Laser);
                Assert.Equal("Response}StopWork}Ok", client.Ask("StopWork}" + slot, "Response}StopWork}"));
                // An empty slot and a slot that is not a number both give a bare error.
                Assert.Equal("Error}StopWork", client.Ask("StopWork}7", "Error}"));
                Assert.Equal("Error}StopWork", client.Ask("StopWork}x", "Error}"));
                // $X follows the reset banner, after which the machine is Idle and accepts jogs
                // again.
                service.Laser.WaitFor(lines => lines.Contains("$X"));
                Assert.Contains(slot + ",Laser,Idle;", client.Ask("GetMachineList}", "Response}GetMachineList}"));
                Assert.Equal("Response}JogX}Ok", client.Ask("JogX}" + slot + "}0.5", "Response}JogX}"));
                Assert.Equal("Response}JogY}Ok", client.Ask("JogY}" + slot + "}-2.5", "Response}JogY}"));
                service.Laser.WaitFor(lines => lines.Count(l => l.StartsWith("$J=")) == 2);
                // The jog carries the machine's feed, and the JogY command sends X0.
                Assert.Matches(@"^\$J=G91 X0.5 Y0 F\d+$", service.Laser.Lines.First(l => l.StartsWith("$J=G91 X0.5")));
                Assert.Contains("$J=G91 X0 Y-2.5 F", service.Laser.Lines.Last());
                Assert.DoesNotContain(service.Laser.Lines, l => l.StartsWith("error"));
                // The stop cut the job off before all 20 moves.
                Assert.True(service.Laser.Lines.Count(l => l.StartsWith("X")) < 20);
            }
        }

        [Fact]
        public void ChangedSpeedGoesOutAsTheNextFeedOfARunningJob()
        {
            using (Client client = new Client())
            {
                int slot = Slot(client, "/dev/ttyACM1");
                Start(client, slot, service.Other);
                Assert.Equal("Response}JogY}Busy", client.Ask("JogY}" + slot + "}1", "Response}JogY}"));
                client.Send("ChangeSpeed}" + slot + "}500.5");
                // 22 lines: the job plus one F500.5, placed after at least the four lines already
                // sent and before the end.
                service.Other.WaitFor(lines => lines.Count == 22);
                int feed = service.Other.Lines.IndexOf("F500.5");
                Assert.InRange(feed, 4, 20);
                Assert.Equal(Job.Split('\n'), service.Other.Lines.Where(l => l != "F500.5"));
                WaitIdle(client, slot);
            }
        }

        [Fact]
        public void MachineStatusAndEtaGoOnlyToTheClientsThatAsk()
        {
            int slot;
            using (Client gone = new Client())
            {
                // It follows the machine, then leaves with nothing queued for it.
                slot = Slot(gone, "/dev/ttyACM1");
                gone.Ask("ReceiveMachineStatus}" + slot + "}true", "Response}ReceiveResponse}");
                gone.Ask("ReceiveDebug}false", "Response}ReceiveDebug}");
                gone.Ask("ReceiveBroadcast}false", "Response}ReceiveBroadcast}");
            }
            Thread.Sleep(1000);
            using (Client follower = ClientJobsTests.Linked())
            using (Client other = new Client())
            {
                // The reply gives the message type, 10 plus the slot.
                Assert.Equal("Response}ReceiveResponse}" + (10 + slot) + "}True}Ok", follower.Ask("ReceiveMachineStatus}" + slot + "}true", "Response}ReceiveResponse}"));
                follower.Ask("StartFromPath}" + slot + "}350", "Response}StartFromPath}Ok");
                int run = follower.Seen.FindIndex(m => m.StartsWith("MachineStatus}" + slot + "}Run}0}"));
                Assert.NotEqual(-1, run);
                // The ETA comes right after the Run status, because Informar sends it just after
                // the status.
                Assert.Matches(@"^Response\}ETA\}\d\d:\d\d:\d\ds$", follower.Seen[run + 1]);
                follower.Expect("MachineStatus}" + slot + "}Idle}");
                // A client that does not follow the machine gets neither status nor ETA.
                Assert.Null(other.Next("MachineStatus}", 500));
                Assert.DoesNotContain(other.Seen, m => m.StartsWith("Response}ETA}"));
            }
        }

        [Fact]
        public void SilentPortsAreNoMachinesAndAFailedMachineGivesItsSlotBack()
        {
            // A pseudo-terminal linked as /dev/ttyACM2 that never writes: the reset probe gets no
            // Grbl line within two seconds, so it never becomes a machine.
            Process silent = Process.Start("python3", "-c \"import os, pty, time; m, s = pty.openpty(); os.symlink(os.ttyname(s), '/dev/ttyACM2'); time.sleep(600)\"");
            try
            {
                int slot;
                using (StandIn third = new StandIn("/dev/ttyACM3"))
                using (Client client = new Client())
                {
                    slot = WaitListed(client, "/dev/ttyACM3", true);
                    Assert.DoesNotContain("/dev/ttyACM2", client.Seen.Last());
                }
                using (Client client = new Client())
                {
                    WaitListed(client, "/dev/ttyACM3", false);
                }
                using (StandIn third = new StandIn("/dev/ttyACM3"))
                using (Client client = new Client())
                {
                    // The freed slot is handed out again to the returning machine.
                    Assert.Equal(slot, WaitListed(client, "/dev/ttyACM3", true));
                }
            }
            finally
            {
                silent.Kill();
                // Killing the process does not remove the symlink it made, so it is deleted here.
                System.IO.File.Delete("/dev/ttyACM2");
            }
        }

        /// <summary>
        /// Polls up to 10 s for the name to appear or vanish, then asserts on the last list seen
        /// and returns the slot, or -1 when the name is not listed.
        /// </summary>
        static int WaitListed(Client client, string name, bool listed)
        {
            for (int i = 0; i < 100 && client.Ask("GetMachineList}", "Response}GetMachineList}").Contains(name) != listed; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(listed, client.Seen.Last().Contains(name));
            return listed ? Slot(client, name) : -1;
        }
    }
}
