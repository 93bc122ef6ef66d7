/*
 * Checks scheduling through the library. The tests cover manual recordings, once or on chosen
 * weekdays, and guide recordings of one airing or of a series. They also cover refusal of unknown
 * channels or airings, conflicts, restoring a deleted episode, the schedule listing and deletion.
 * Times are taken from the sample guide or from now, sent with Stamp, and compared as file times
 * in the rows Schedule parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MCEClassLibrary.Tests
{
    public class RecordingTests : LibraryFixture
    {
        #region AddMCESchedule
        [Fact]
        public void ManualRecordingIsScheduledOnceOrOnItsWeekdays()
        {
            DateTime[] football = Airings("Football Tonight", 5)[0];
            // Four hours ahead, so every weekly repeat lies in the future.
            DateTime repeatStart = Now(4 * 3600);

            // The arguments are channel, start, length in minutes, and a weekday mask, where "0"
            // records once.
            Assert.Equal("", Library.AddMCESchedule("5", Stamp(football[0]), "30", "0"));
            // The mask sets only the bit 1 << DayOfWeek of the repeat's own weekday (Sunday is bit
            // 0). Three weekly starts, 0, 7 and 14 days on, are expected.
            Assert.Equal("", Library.AddMCESchedule("2", Stamp(repeatStart), "15", (1 << (int)repeatStart.DayOfWeek).ToString()));

            List<string[]> rows = Schedule();
            // The manual row takes the title of the airing it covers, here Football Tonight. The
            // repeat's rows have a blank title.
            Assert.Contains(rows, row => row[0] == "Nordic Two" && row[1] == FileTime(football[0]) && row[2] == FileTime(football[0].AddMinutes(30)) && row[3] == "Football Tonight");
            Assert.Equal(new[] { FileTime(repeatStart), FileTime(repeatStart.AddDays(7)), FileTime(repeatStart.AddDays(14)) },
                rows.Where(row => row[0] == "Nordic One" && row[3] == " ").Select(row => row[1]));
        }

        [Fact]
        public void UnknownChannelOrAiringAnswersFalse()
        {
            DateTime football = Airings("Football Tonight", 5)[0][0];
            DateTime nature = Airings("Nature Hour", 2)[1][0];

            // A refused request leaves the request file free for the next one.
            Assert.Equal("false", Library.AddMCESchedule("42", Stamp(Now(3600)), "30", "0"));
            Assert.Equal("", Library.AddMCESchedule("5", Stamp(football), "30", "0"));
            // A guide request for a time when Nature Hour does not air is refused too. The listing
            // then holds just the two accepted starts.
            Assert.Equal("false", Library.AddMCEEpgSchedule("2", Stamp(Now(3600)), "Nature Hour", "0"));
            Assert.Equal("", Library.AddMCEEpgSchedule("2", Stamp(nature), "Nature Hour", "0"));
            Assert.Equal(new[] { FileTime(football), FileTime(nature) }, Schedule().Select(row => row[1]));
        }

        [Fact]
        public void OverlappingRecordingAnswersTheConflictAndIsCancelled()
        {
            DateTime[] nature = Airings("Nature Hour", 2)[0];
            Library.AddMCEEpgSchedule("2", Stamp(nature[0]), "Nature Hour", "0");
            string id = Schedule()[0][5];
            // The answer is the existing recording's row in the listing form, without the state
            // field.
            string conflict = "\"Nordic One\",\"" + FileTime(nature[0]) + "\",\"" + FileTime(nature[1]) + "\",\"Nature Hour\",\"Wildlife of the north.\",\"" + id + "\";";

            // A manual recording starting ten minutes into Nature Hour overlaps it. So does
            // Football Tonight's first airing, which the test expects to overlap that Nature Hour
            // airing.
            Assert.Equal(conflict, Library.AddMCESchedule("5", Stamp(nature[0].AddMinutes(10)), "30", "0"));
            Assert.Equal(conflict, Library.AddMCEEpgSchedule("5", Stamp(Airings("Football Tonight", 5)[0][0]), "Football Tonight", "0"));
            // Only the first recording remains, so a conflicting request is dropped, not kept in a
            // conflict state.
            Assert.Equal(new[] { id }, Schedule().Select(row => row[5]));
        }
        #endregion

        #region AddMCEEpgSchedule
        [Fact]
        public void GuideRecordingSchedulesTheAiringOrTheSeries()
        {
            List<DateTime[]> nature = Airings("Nature Hour", 2);
            List<DateTime[]> quiz = Airings("The \"Big\" Quiz", 2);

            // A last argument of "0" takes just the given airing. "1" takes the series from that
            // airing on, so the quiz's first airing, before the chosen one, is left out.
            Assert.Equal("", Library.AddMCEEpgSchedule("2", Stamp(nature[1][0]), "Nature Hour", "0"));
            Assert.Equal("", Library.AddMCEEpgSchedule("2", Stamp(quiz[1][0]), "The \"Big\" Quiz", "1"));

            List<string[]> rows = Schedule();
            Assert.Equal(new[] { FileTime(nature[1][0]) }, rows.Where(row => row[3] == "Nature Hour").Select(row => row[1]));
            // The quiz title comes back with each quote tripled.
            Assert.Equal(quiz.Skip(1).Select(airing => FileTime(airing[0])), rows.Where(row => row[3] == "The \"\"\"Big\"\"\" Quiz").Select(row => row[1]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GuideRecordingOfADeletedEpisodeRestoresIt(bool slotTaken)
        {
            List<DateTime[]> nature = Airings("Nature Hour", 2);
            // A series from the first Nature Hour airing. rows[1] and rows[2] are taken as its
            // second and third episodes.
            Library.AddMCEEpgSchedule("2", Stamp(nature[0][0]), "Nature Hour", "1");
            List<string[]> rows = Schedule();
            List<string> expected = nature.Select(airing => "Nature Hour@" + FileTime(airing[0])).ToList();
            if (slotTaken)
            {
                // The third episode's slot goes to Morning Talk; the restored series leaves it out.
                Library.DeleteMCESchedule(rows[2][5]);
                // Morning Talk on channel 5 can take the third episode's time only because the
                // delete freed that slot.
                Assert.Equal("", Library.AddMCEEpgSchedule("5", Stamp(nature[2][0]), "Morning Talk", "0"));
                expected[2] = "Morning Talk@" + FileTime(nature[2][0]);
            }
            Library.DeleteMCESchedule(rows[1][5]);

            // A one-off request for the deleted second episode brings it back. The comparison is
            // sorted, so row order does not matter.
            Assert.Equal("", Library.AddMCEEpgSchedule("2", Stamp(nature[1][0]), "Nature Hour", "0"));
            Assert.Equal(expected.OrderBy(row => row), Schedule().Select(row => row[3] + "@" + row[1]).OrderBy(row => row));
        }
        #endregion

        #region GetMCESchedule DeleteMCESchedule
        [Fact]
        public void ScheduleListsRecordingsOccurringOrToOccur()
        {
            // Starts three seconds from now, so the first listing sees it still waiting.
            Library.AddMCESchedule("5", Stamp(Now(3)), "5", "0");
            Library.AddMCEEpgSchedule("2", Stamp(Airings("Nature Hour", 2)[0][0]), "Nature Hour", "0");
            // A row read before its recording starts is not given again once it is on.
            Assert.Equal("WillOccur", Schedule()[0][6]);
            Assert.True(WaitFor(() => Library.GetRecordingScheduleId() != null, 10));

            // The occurring manual row comes first, and a manual row's title and description are
            // blank.
            Assert.Equal(new[] { "Nordic Two| | |IsOccurring", "Nordic One|Nature Hour|Wildlife of the north.|WillOccur" },
                Schedule().Select(row => row[0] + "|" + row[3] + "|" + row[4] + "|" + row[6]));
        }

        [Fact]
        public void DeleteCancelsAnEpisodeOrTheWholeRequest()
        {
            List<DateTime[]> nature = Airings("Nature Hour", 2);
            Library.AddMCEEpgSchedule("2", Stamp(nature[0][0]), "Nature Hour", "1");
            Library.AddMCEEpgSchedule("2", Stamp(Airings("Evening News", 2)[1][0]), "Evening News", "0");
            List<string[]> rows = Schedule();
            string episode = rows[1][5];
            // The last row is taken as the Evening News one-off, listed after the Nature Hour
            // series.
            string oneOff = rows[rows.Count - 1][5];

            Assert.True(Library.DeleteMCESchedule(episode));
            Assert.True(Library.DeleteMCESchedule(oneOff));
            // Deleting one episode and the one-off leaves the other Nature Hour episodes,
            // nature.Count - 1 rows.
            Assert.Equal(nature.Count - 1, Schedule().Count);
            // The canceled episode stays in its series; the one-off's request is gone.
            Assert.True(Library.DeleteMCESchedule(episode));
            Assert.False(Library.DeleteMCESchedule(oneOff));
        }
        #endregion
    }
}
