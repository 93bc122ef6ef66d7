/*
 * Checks the library's guide read-outs against the sample guide: the channel list, a listing
 * window, the program on air, and look-ups of services, titles and descriptions. Expected times
 * come from the fixture's own query of the guide file, so the tests hold whatever airing times the
 * set-up gives.
 */
using System;
using Xunit;

namespace MCEClassLibrary.Tests
{
    public class GuideTests : LibraryFixture
    {
        [Fact]
        public void ChannelListLeavesOutUnavailableChannelsAndChannelZero()
        {
            Assert.Equal("Cable,101,2;Cable,102,5;", Library.GetMCEchannellist());
        }

        [Fact]
        public void GuideListingGivesTheAiringsThatOverlapTheWindow()
        {
            DateTime[] quiz = Airings("The \"Big\" Quiz", 2)[0];
            DateTime[] nature = Airings("Nature Hour", 2)[0];
            // The window opens ten minutes into the first quiz airing and closes an hour later, in
            // whole seconds since 1970 UTC. The quiz is still listed although it began before the
            // window, because any airing that overlaps the window counts.
            long from = (long)(quiz[0].AddMinutes(10) - new DateTime(1970, 1, 1)).TotalSeconds;

            string listing = Library.GetMCEEPG("101", from.ToString(), (from + 3600).ToString());

            // Each field is quoted and each embedded quote comes out as three quotes. Times are
            // Windows file times. Fields are separated by commas and each airing ends with a
            // semicolon.
            Assert.Equal("\"The \"\"\"Big\"\"\" Quiz\",\"" + FileTime(quiz[0]) + "\",\"" + FileTime(quiz[1]) +
                "\",\"Four teams answer questions.\",\"Round one\",\"Entertainment\";\"Nature Hour\",\"" +
                FileTime(nature[0]) + "\",\"" + FileTime(nature[1]) + "\",\"Wildlife of the north.\",\"Fjords\",\"Documentary\";", listing);
        }

        [Fact]
        public void ProgramOnAirGivesChannelTitleAndStart()
        {
            string channel, title, start;

            Assert.True(Library.GetCurrentProgramData("101", out channel, out title, out start));
            Assert.Equal(new[] { "2", "The \"Big\" Quiz", Stamp(Airings("The \"Big\" Quiz", 2)[0][0]) }, new[] { channel, title, start });

            // A channel that is not in the guide gives false.
            Assert.False(Library.GetCurrentProgramData("999", out channel, out title, out start));
        }

        [Fact]
        public void GuideLookUpsReadTheGuide()
        {
            DateTime natureStart = Airings("Nature Hour", 2)[0][0];

            Assert.Equal("Nordic Two", Library.SqlCommand("select servicename from services where id=5002").Tables[0].Rows[0][0]);
            Assert.Equal("Nature Hour", Library.GetTitle("5001", natureStart));
            Assert.Equal("Wildlife of the north.", Library.GetDescription("5001", natureStart));
            // A start one minute away from the airing gives an empty title, so look-ups match the
            // start exactly and do not take the airing that covers it.
            Assert.Equal("", Library.GetTitle("5001", natureStart.AddMinutes(1)));
        }
    }
}
