/*
 * Tests the calendar sync service end to end by driving its start, stop and timer entry points
 * directly. One shared fixture sends Mono's registry to a temporary folder and runs a Python
 * calendar server, whose first output line becomes the static base URL. Each test gets its own
 * temporary folder as the program path and config location, plus a new id. Game then writes a
 * saved-variables file and registry entry the service can find. Tests check results through the
 * feed fetched back from the server by id and through log.log, and they share the service's static
 * fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Xunit;

namespace WoWCalendarSync
{
    /// <summary>
    /// Points Mono's registry at a folder of the tests' own and runs the calendar server stand-in
    /// from stubs/ on 127.0.0.1 for as long as the tests run.
    /// </summary>
    public class StandIns : IDisposable
    {
        public Process Server;

        /// <summary>
        /// Runs once for every test in ServiceTests, since the class uses it as its class fixture.
        /// </summary>
        public StandIns()
        {
            // This is set before any test touches Registry, so every registry write goes into a
            // fresh temporary folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", ServiceTests.NewFolder());
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                // BaseDirectory ends in a separator, which is trimmed so GetDirectoryName climbs a
                // level: "/r/bin/Debug/" gives "/r/bin/Debug" on the first pass and then "/r/bin".
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string script = Path.Combine(root, "stubs", "calendar_server.py");
            // Output is redirected, which needs UseShellExecute off, so the next line can read
            // what the script prints.
            Server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine waits for the script's first line, and Feed appends "data/" straight onto
            // it, so that line must end with a slash.
            WoWCalendarSync.ServerUrl = Server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            Server.Kill();
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so folder, service and id are fresh each time while
    /// the one server is shared.
    /// </summary>
    public class ServiceTests : IClassFixture<StandIns>
    {
        const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft";

        /// <summary>
        /// Exposes the protected OnStart and OnStop, passing no start arguments.
        /// </summary>
        class Service : WoWCalendarSync
        {
            public void StartService()
            {
                OnStart(null);
            }

            public void StopService()
            {
                OnStop();
            }
        }

        readonly string folder = NewFolder();
        readonly Service service;

        public ServiceTests()
        {
            // Like mono-service's base directory, the program's folder has no trailing separator.
            service = new Service { AppPath = folder };
            WoWCalendarSync.ConfigFile = folder + "\\config.json";
            // A new id gives each test its own feed path on the shared server, so one test's
            // upload can't satisfy another's check.
            WoWCalendarSync.UUID = Guid.NewGuid().ToString();
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        string Log()
        {
            // Throws if the service has not yet written log.log in the program folder.
            return File.ReadAllText(Path.Combine(folder, "log.log"));
        }

        // A game install whose CalendarSync.lua holds two events under the marker; the registry and the service point at it.
        string Game(string marker, string edition = "_retail_")
        {
            string install = Path.Combine(folder, "World of Warcraft", edition);
            string saved = Directory.CreateDirectory(Path.Combine(install, "WTF", "Account", "ACCOUNT1", "SavedVariables")).FullName;
            // Fields are id, title, creator, start time, two zeros, an invite code and character;
            // the codes 1 and 6 map to ACCEPTED and SIGNEDUP in TickUploadsFeedOfAllEvents.
            string events = "[[[[7,'Raid Night','Thrall','20261215T200000',0,0,1,'Jaina'],[8,'Dungeon','Rexxar','20261216T190000',0,0,6,'Jaina']]]]";
            // Single quotes become \" so the events sit inside one quoted string, giving
            // CalendarSyncData = "$marker$[[...]]$".
            File.WriteAllText(Path.Combine(saved, "CalendarSync.lua"), "CalendarSyncData = \"$" + marker + "$" + events.Replace("'", "\\\"") + "$\"\n");
            Registry.SetValue(Key, "InstallPath", install);
            WoWCalendarSync.WoWPath = install;
            // Setting both flags lets a tick upload in tests that never call StartService.
            service.WoWFound = service.DataFound = true;
            return install;
        }

        string Feed()
        {
            try
            {
                // The URL has the form ServerUrl + "data/<id>.ics", and a WebException such as a
                // 404 returns null, meaning nothing was uploaded for this id.
                return new WebClient().DownloadString(WoWCalendarSync.ServerUrl + "data/" + WoWCalendarSync.UUID + ".ics");
            }
            catch (WebException)
            {
                return null;
            }
        }

        [Fact]
        public void GetWoWPathReadsInstallPathFromRegistry()
        {
            Registry.SetValue(Key, "InstallPath", folder);
            Assert.Equal(folder, service.GetWoWPath());
        }

        [Fact]
        public void TickUploadsFeedOfAllEvents()
        {
            Game("1765700000");
            service.OnTimer(null, null);

            string feed = Feed();
            Assert.StartsWith("BEGIN:VCALENDAR\n", feed);
            Assert.Contains("SUMMARY:Raid Night\nDESCRIPTION:Character: Jaina\\nTitle: Raid Night\\nCreator: Thrall\\nInvite_Status: ACCEPTED\nCLASS:PUBLIC\nDTSTART:20261215T200000\n", feed);
            Assert.Contains("SUMMARY:Dungeon\nDESCRIPTION:Character: Jaina\\nTitle: Dungeon\\nCreator: Rexxar\\nInvite_Status: SIGNEDUP\nCLASS:PUBLIC\nDTSTART:20261216T190000\n", feed);
            string alarm = "BEGIN:VALARM\nTRIGGER:-PT1H\nREPEAT:1\nDURATION:PT15M\nACTION:DISPLAY\nDESCRIPTION:Reminder\nEND:VALARM\nEND:VEVENT\n";
            // The alarm block appears once per event, so two events split the feed into three
            // pieces.
            Assert.Equal(3, feed.Split(new[] { alarm }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void OnlyAChangedMarkerUploads()
        {
            Game("1765700000");
            service.OnTimer(null, null);
            // A new id before the second tick means any upload from it would be found, so the null
            // below shows that an unchanged marker sends nothing.
            WoWCalendarSync.UUID = Guid.NewGuid().ToString();
            service.OnTimer(null, null);
            Assert.Null(Feed());

            // Each change uploads again, however many uploads went before.
            for (int marker = 1765700001; marker < 1765700004; marker++)
            {
                WoWCalendarSync.UUID = Guid.NewGuid().ToString();
                Game(marker.ToString());
                service.OnTimer(null, null);
                Assert.NotNull(Feed());
            }

            // A failed upload is tried again on the next tick.
            WoWCalendarSync.UUID = Guid.NewGuid().ToString();
            Game("1765700004");
            string url = WoWCalendarSync.ServerUrl;
            // Uploads go under "down/" for one tick and no feed appears for the id there; the next
            // tick, back on the real URL, must still upload.
            WoWCalendarSync.ServerUrl = url + "down/";
            service.OnTimer(null, null);
            WoWCalendarSync.ServerUrl = url;
            service.OnTimer(null, null);
            Assert.NotNull(Feed());
        }

        [Fact]
        public void NonNumericMarkerIsLoggedAndLaterTicksGoOn()
        {
            // A non-numeric marker logs an ERROR line, and the next tick with a numeric marker
            // still uploads.
            Game("soon");
            service.OnTimer(null, null);
            Assert.Contains("ERROR:", Log());
            Assert.Null(Feed());

            Game("1765700000");
            service.OnTimer(null, null);
            Assert.NotNull(Feed());
        }

        [Fact]
        public void FirstStartMakesIdAndLinkThatLaterStartsKeep()
        {
            // With no id, StartService must make one, store it in config.json and write the link
            // file.
            WoWCalendarSync.UUID = null;
            string install = Game("1");
            service.StartService();

            string id = WoWCalendarSync.UUID;
            string link = Path.Combine(folder, "YourCalendarLink.txt");
            Assert.Equal(72, id.Length);
            Assert.Contains(id, File.ReadAllText(Path.Combine(folder, "config.json")));
            Assert.Equal(WoWCalendarSync.ServerUrl + "data/" + id + ".ics", File.ReadAllText(link));
            Assert.Contains("WoWCalendarSync service started", Log());
            Assert.Contains("WoW path found: " + install, Log());
            Assert.Contains("CalendarSync.lua", Log());

            File.Delete(link);
            WoWCalendarSync.UUID = null;
            // A later start takes the same id from config.json and does not write the link again.
            service.StartService();
            Assert.Equal(id, WoWCalendarSync.UUID);
            Assert.False(File.Exists(link));
        }

        [Fact]
        public void InstallWithoutRetailOrDataFileIsNotSynced()
        {
            // A "_classic_" install is reported as not found, and a tick then uploads nothing.
            Game("1", "_classic_");
            service.StartService();
            Assert.Contains("WoW path not found", Log());
            service.OnTimer(null, null);
            Assert.Null(Feed());

            // A retail install without an account folder, then with an empty one.
            string install = Path.Combine(folder, "new", "_retail_");
            Registry.SetValue(Key, "InstallPath", install);
            service.StartService();
            Directory.CreateDirectory(Path.Combine(install, "WTF", "Account"));
            service.StartService();
            // Three pieces mean two "Data file not found" lines, one for the start without an
            // Account folder and one for the start with an empty one.
            Assert.Equal(3, Log().Split(new[] { "Data file not found" }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void StopIsLogged()
        {
            service.StopService();
            Assert.Contains("WoWCalendarSync service stopped", Log());
        }
    }
}
