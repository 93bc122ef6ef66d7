/*
 * Exercises the library's live side. That means recording what is on air and the named events that
 * signal a live recording's start and end. It also covers the id and file of the recording in
 * progress, the recording about to start, and the flag raised when the channel list changes.
 * Several tests wait with WaitFor for the scheduler's clock, which moves events along about once a
 * second.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace MCEClassLibrary.Tests
{
    public class LiveRecordingTests : LibraryFixture
    {
        // NordeVel Live's named events, as the kernel32 stand-in opens them.
        [DllImport("libc")]
        static extern IntPtr sem_open(string name, int oflag, int mode, uint value);

        [DllImport("libc")]
        static extern int sem_trywait(IntPtr sem);

        [DllImport("libc")]
        static extern int sem_unlink(string name);

        #region RecordCurrentProgram
        [Fact]
        public void RecordCurrentProgramRecordsTheProgramOnAir()
        {
            DateTime[] quiz = Airings("The \"Big\" Quiz", 2)[0];
            SetValue("LiveStreaming", "0");
            // The argument is an index into the channel list just read. "0" is its first entry,
            // channel 2, and "2" is past its two entries, so it gives false.
            Library.GetMCEchannellist();

            Assert.False(Library.RecordCurrentProgram("2"));
            Assert.True(Library.RecordCurrentProgram("0"));
            Assert.Equal("1", Value("LiveStreaming"));
            Assert.Equal(new[] { "Nordic One|" + FileTime(quiz[0]) + "|" + FileTime(quiz[1]) + "|The \"\"\"Big\"\"\" Quiz" },
                Schedule().Select(row => row[0] + "|" + row[1] + "|" + row[2] + "|" + row[3]));
        }

        [Fact]
        public void RecordCurrentProgramRecordsUpToTheNextRecordingWhereTheProgramRunsIntoIt()
        {
            DateTime next = Now(600);
            Library.AddMCESchedule("5", Stamp(next), "5", "0");
            SetValue("LiveStreaming", "0");
            Library.GetMCEchannellist();

            Assert.True(Library.RecordCurrentProgram("0"));
            Assert.Equal("1", Value("LiveStreaming"));
            string[] live = Schedule().Single(row => row[0] == "Nordic One");
            // A blank title marks a manual recording. Its end lies at least two minutes after its
            // start, and no later than the next recording, ten minutes away.
            Assert.Equal(" ", live[3]);
            Assert.InRange(long.Parse(live[2]), long.Parse(live[1]) + TimeSpan.FromMinutes(2).Ticks, next.ToFileTimeUtc());
        }
        #endregion

        [Fact]
        public void LiveRecordingStartAndCompletionAreNotified()
        {
            // Unlinking first drops semaphores left by an earlier run. On Linux, 0x40 is O_CREAT
            // and 0x180 is mode 0600, and with a count of zero sem_trywait succeeds only after the
            // library posts the event.
            sem_unlink("/Global\\MCENextSchedule");
            sem_unlink("/Global\\MCENextScheduleGo");
            IntPtr next = sem_open("/Global\\MCENextSchedule", 0x40, 0x180, 0);
            IntPtr go = sem_open("/Global\\MCENextScheduleGo", 0x40, 0x180, 0);
            // The airing on air on service 101 now ends five seconds from now, so the live
            // recording completes within the test.
            Query("update scheduleentries set endtime = datetime('now', '+5 seconds') where service = 101 and starttime <= datetime('now') and endtime > datetime('now')");
            // Cleared so that the later check, that it ends in .wtv, shows the library wrote it.
            SetValue("currentRecordPath", "");
            CMCEClassLibrary library = new CMCEClassLibrary();
            library.GetMCEchannellist();

            Assert.True(library.RecordCurrentProgram("0"));
            // MCENextSchedule is posted as the recording starts, when currentRecordPath already
            // names its file. MCENextScheduleGo is posted after it completes, when LiveStreaming
            // and the path are reset.
            Assert.True(WaitFor(() => sem_trywait(next) == 0, 10));
            Assert.EndsWith(".wtv", Value("currentRecordPath"));
            Assert.True(WaitFor(() => sem_trywait(go) == 0, 15));
            Assert.Equal(new[] { "0", "" }, new[] { Value("LiveStreaming"), Value("currentRecordPath") });
        }

        [Fact]
        public void RecordingInProgressGivesItsIdAndFile()
        {
            // With nothing recording, the id is null rather than empty.
            Assert.Null(Library.GetRecordingScheduleId());
            // Channel 5, starting now, for five minutes.
            Library.AddMCESchedule("5", Stamp(Now(0)), "5", "0");
            string id = Schedule()[0][5];

            Assert.True(WaitFor(() => Library.GetRecordingScheduleId() == id, 10));
            string path = Library.GetScheduleRecordPath(id);
            Assert.NotEqual("", path);
            // Once the recording is on, the live TV path follows the scheduled recording's file.
            Assert.True(WaitFor(() => Library.GetLiveTvRecordPath() == path, 10));
        }

        [Fact]
        public void ApproachingScheduleGivesTheRecordingStartingSoonOrOnNow()
        {
            // Empty, not null, when no recording is near.
            Assert.Equal("", Library.GetApproachingSchedule());
            Library.AddMCESchedule("5", Stamp(Now(90)), "5", "0");
            // A recording 90 seconds away is listed with a last field of 1. Once a recording is
            // on, the last field is 2 and it names that recording.
            Assert.EndsWith("\",\"" + Schedule()[0][5] + "\",\"1\";", Library.GetApproachingSchedule());

            Library.AddMCESchedule("2", Stamp(Now(0)), "1", "0");
            string onNow = Schedule()[1][5];
            Assert.True(WaitFor(() => Library.GetRecordingScheduleId() == onNow, 10));
            Assert.EndsWith("\",\"" + onNow + "\",\"2\";", Library.GetApproachingSchedule());
        }

        [Fact]
        public void ChangedChannelListIsFlagged()
        {
            SetValue("MCEChannelListChanged", "0");
            // The channel is renamed straight in the guide file, with no call to the library. The
            // 25-second wait leaves the library time to notice the change on its own.
            Query("update services set servicename = 'Nordic One HD' where identifier = 101");

            Assert.True(WaitFor(() => Value("MCEChannelListChanged") == "1", 25));
        }
    }
}
