/*
 * Tests the desktop assembly's Data and Edition inside a Fixture profile. Turning off the skipping
 * of empty graphs must leave a graphs-show-empty file in the profile folder. The event name must
 * stay the same when the same data folder is given in upper case or relative to the current
 * directory, and change for another folder. PCMON_PORT above 65535 or not numeric must fall back
 * to 18764. Data's readers must parse values whatever the current culture and whatever the stored
 * value's type.
 */
extern alias desktop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;
using Data = desktop::VMMonitor.Data;
using Edition = desktop::VMMonitor.Edition;

namespace VMMonitor.Tests
{
    public class DesktopTests
    {
        [Fact]
        public void EmptyIntervalSettingIsKeptInTheProfile()
        {
            using (var fixture = new Fixture())
            {
                // Turning the skipping off is what must create the marker file that the next
                // assertion looks for.
                Data.SetSkipEmptyGraphs(false);
                Assert.False(Data.SkipEmptyGraphs);
                Assert.True(File.Exists(Path.Combine(fixture.Folder, "graphs-show-empty")));
                Data.SetSkipEmptyGraphs(true);
                Assert.True(Data.SkipEmptyGraphs);
            }
        }

        [Fact]
        public void FixtureEventNamesFollowTheFolderAndThePortFallsBack()
        {
            string directory = Environment.CurrentDirectory;
            using (var fixture = new Fixture())
            {
                try
                {
                    string name = Edition.EventName("Desktop");
                    fixture.Set("VMMON_DESKTOP_DATA", fixture.Folder.ToUpperInvariant());
                    Assert.Equal(name, Edition.EventName("Desktop"));
                    // With the parent folder as the current directory, the bare folder name set
                    // next resolves to the same folder, so the event name must not change.
                    Environment.CurrentDirectory = Path.GetDirectoryName(fixture.Folder);
                    fixture.Set("VMMON_DESKTOP_DATA", Path.GetFileName(fixture.Folder));
                    Assert.Equal(name, Edition.EventName("Desktop"));
                    fixture.Set("VMMON_DESKTOP_DATA", fixture.Folder + "-other");
                    Assert.NotEqual(name, Edition.EventName("Desktop"));
                }
                finally { Environment.CurrentDirectory = directory; }

                fixture.Set("PCMON_PORT", "20000");
                Assert.Equal(20000, Edition.ActiveOwnerPort);
                fixture.Set("PCMON_PORT", "70000");
                Assert.Equal(18764, Edition.ActiveOwnerPort);
                fixture.Set("PCMON_PORT", "port");
                Assert.Equal(18764, Edition.ActiveOwnerPort);
            }
        }

        [Fact]
        public void ReadersIgnoreTheCultureAndTheValueKind()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // German formatting uses a comma as its decimal separator, so "1.5" comes out as
                // 1.5 only if N parses independently of the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var row = new Dictionary<string, object> { { "load", "1.5" }, { "rows", "text" }, { "online", "True" } };
                Assert.Equal(1.5, Data.N(row, "load"));
                // A string stored where rows are expected must give an empty result, not an
                // exception.
                Assert.Empty(Data.Rows(row, "rows"));
                Assert.True(Data.B(row, "online"));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}
