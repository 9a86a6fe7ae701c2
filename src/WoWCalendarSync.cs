/*
 * A Windows service that turns a calendar export written by a game add-on into an iCalendar feed
 * and uploads it to a server once a minute. OnStart loads or creates the persistent UUID that
 * identifies this feed. It then finds the game install path and the CalendarSync.lua export, and
 * records the results in WoWFound and DataFound. OnTimer only works when both flags are true. It
 * uploads only when the export's marker differs from LastUpdate. WoWPath, DataPath, UUID and
 * ServerUrl are static and shared by the instance and static methods.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Timers;

namespace WoWCalendarSync
{
    public class WoWCalendarSync : ServiceBase
    {
        public static string ConfigFile = AppDomain.CurrentDomain.BaseDirectory + "\\config.json";
        public static string WoWPath;
        public bool WoWFound;
        public static string DataPath;
        public bool DataFound;
        public int LastUpdate;
        public string AppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Maps the numeric invite status in each event to a label by position, so a status of 6
        /// becomes "SIGNEDUP" and 0 becomes "INVITED".
        /// </summary>
        public string[] INVITESTATUS = { "INVITED", "ACCEPTED", "DECLINED", "CONFIRMED", "OUT", "STANDBY", "SIGNEDUP", "NOT_SIGNEDUP", "TENTATIVE" };
        public string ics;
        public static string UUID;
        public static string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"];
        private System.ComponentModel.IContainer components = null;

        public WoWCalendarSync()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The config must be read before the null check below, otherwise every start would
            // mint a new UUID and a new feed link.
            ReadConfig();

            // Create a new GUID if the UUID is null (never created)
            if (UUID == null)
            {
                // Two GUIDs of 36 characters each make a 72-character identifier, which also
                // becomes the feed's file name on the server.
                UUID = Guid.NewGuid().ToString() + Guid.NewGuid().ToString();
                // The link file is written only when the UUID is first created, so later starts
                // leave it unchanged.
                File.WriteAllText(Path.Combine(AppPath, "YourCalendarLink.txt"), ServerUrl + "data/" + UUID + ".ics");
            }

            // The config is rewritten on every start, so a newly created UUID is persisted before
            // any upload uses it.
            WriteConfig();

            Log("WoWCalendarSync service started");

            WoWPath = GetWoWPath();
            // Any install path without "retail" in it counts as not found, and no data lookup is
            // attempted.
            if (WoWPath.Contains("retail"))
            {
                Log("WoW path found: " + WoWPath);
                WoWFound = true;

                DataPath = GetDataPath();
                // GetDataPath returns an empty string when nothing is found, which fails this
                // check.
                if (DataPath.Contains("CalendarSync.lua"))
                {
                    Log("Data file found: " + DataPath);
                    DataFound = true;
                }
                else
                {
                    Log("Data file not found");
                    DataFound = false;
                }
            }
            else
            {
                Log("WoW path not found");
                WoWFound = false;
            }

            // Set up a timer to trigger every minute.  
            Timer timer = new Timer
            {
                Interval = 60000 // 60 seconds  
            };
            // WoWFound and DataFound are set only in OnStart, so OnTimer stays idle for the whole
            // run unless both were true at startup. The first tick comes 60 seconds after start.
            timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
            timer.Start();
        }

        protected override void OnStop()
        {
            Log("WoWCalendarSync service stopped");
        }

        protected override void OnContinue()
        {
        }

        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            try
            {
                if (DataFound && WoWFound)
                {
                    // The account folder is searched again on every tick, and only the first match
                    // is read.
                    string[] Files = Directory.GetFiles(WoWPath + "\\WTF\\Account", "CalendarSync.lua", SearchOption.AllDirectories);

                    if (File.Exists(Files[0]))
                    {
                        // Backslashes are removed before splitting on '$'. Info[1] holds the
                        // change marker and Info[2] the JSON, so "a$42$[...]" gives the marker
                        // "42".
                        string[] Info = File.ReadAllText(Files[0]).Replace("\\", "").Split('$');
                        dynamic data = JsonConvert.DeserializeObject(Info[2]);

                        // The feed is rebuilt and uploaded only when the marker differs from the last
                        // uploaded one.
                        // LastUpdate starts at 0, so the first tick rebuilds unless the marker is
                        // 0. A non-numeric marker throws and ends up in the catch below.
                        if (LastUpdate != int.Parse(Info[1]))
                        {
                            Log("Calendarupdate available (" + LastUpdate + ")");

                            ics = "BEGIN:VCALENDAR" + Environment.NewLine;
                            ics = ics + "VERSION:2.0" + Environment.NewLine;
                            ics = ics + "PRODID:-//CalendarDev//NONSGML WoW Calendar Sync//EN" + Environment.NewLine;
                            ics = ics + "METHOD:PUBLISH" + Environment.NewLine;

                            // The JSON is nested three levels deep. Each innermost entry is an
                            // array read by position: 1 title, 2 creator, 3 start, 6 status index,
                            // 7 character.
                            foreach (var c in data)
                            {
                                foreach (var e in c)
                                {
                                    foreach (var i in e)
                                    {
                                        ics = ics + "BEGIN:VEVENT" + Environment.NewLine;

                                        // A fresh GUID is appended on each rebuild, so the same
                                        // event gets a different UID in every upload.
                                        ics = ics + "UID:" + i[0] + Guid.NewGuid() + Environment.NewLine;
                                        ics = ics + "SUMMARY:" + i[1] + Environment.NewLine;
                                        // The "\\n" sequences produce a literal backslash-n, which
                                        // is the iCalendar escape for a line break inside a text
                                        // value.
                                        ics = ics + "DESCRIPTION:Character: " + i[7]
                                                                   + "\\nTitle: " + i[1]
                                                                   + "\\nCreator: " + i[2]
                                                                   + "\\nInvite_Status: " + INVITESTATUS[i[6]]
                                                                   + Environment.NewLine;
                                        ics = ics + "CLASS:PUBLIC" + Environment.NewLine;
                                        // The start value is copied exactly as it appears in the
                                        // export, and no DTEND is written.
                                        ics = ics + "DTSTART:" + i[3] + Environment.NewLine;

                                        // Alarme
                                        ics = ics + "BEGIN:VALARM" + Environment.NewLine;
                                        // The alarm fires one hour before the start. With REPEAT 1
                                        // and DURATION PT15M it fires once more 15 minutes later,
                                        // 45 minutes before the start.
                                        ics = ics + "TRIGGER:-PT1H" + Environment.NewLine;
                                        ics = ics + "REPEAT:1" + Environment.NewLine;
                                        ics = ics + "DURATION:PT15M" + Environment.NewLine;
                                        ics = ics + "ACTION:DISPLAY" + Environment.NewLine;
                                        ics = ics + "DESCRIPTION:Reminder" + Environment.NewLine;
                                        ics = ics + "END:VALARM" + Environment.NewLine;

                                        ics = ics + "END:VEVENT" + Environment.NewLine;
                                    }
                                }
                            }

                            ics = ics + "END:VCALENDAR";

                            // The feed is encoded as UTF-8 and then Base64 so it can travel as a
                            // single query value.
                            byte[] bytes = Encoding.UTF8.GetBytes(ics);

                            // The marker is recorded only once the server has taken the feed, so a
                            // failed upload is tried again on the next tick.
                            if (UploadData("9999", Convert.ToBase64String(bytes)))
                            {
                                LastUpdate = int.Parse(Info[1]);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure on a tick is logged and the tick ends, and the timer keeps running.
                Log("ERROR: " + e.ToString());
            }
        }

        public void Log(string Message)
        {
            // The log file is opened and closed on every call, appending one timestamped line in
            // local time.
            using (StreamWriter writer = File.AppendText(AppPath + "\\log.log"))
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + " " + Message);
            }
        }

        public string GetWoWPath()
        {
            string key    = @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft";
            string name   = @"InstallPath";

            // Converts the registry value to a string, and the caller checks it for "retail".
            return RegistryHelpers.GetRegistryValue(key, name).ToString();
        }

        public string GetDataPath()
        {
            // An empty path stands for a data file that doesn't exist yet.
            if (!Directory.Exists(WoWPath + "\\WTF\\Account"))
            {
                return "";
            }
            return Directory.GetFiles(WoWPath + "\\WTF\\Account", "CalendarSync.lua", SearchOption.AllDirectories).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Sends the UUID and the Base64 feed to cal-api.php as a GET query. It returns true only
        /// when the JSON reply's status_message is exactly "OK".
        /// </summary>
        public static bool UploadData(string id, string data)
        {
            string url = ServerUrl + "cal-api.php?id=" + UUID + "&data=" + data;
            string json;
            using (WebClient wc = new WebClient())
            using (StreamReader sr = new StreamReader(wc.OpenRead(url)))
            {
                json = sr.ReadToEnd();
            }

            GC.Collect();

            dynamic response = JsonConvert.DeserializeObject(json);
            string answer = response.status;
            string msg = response.status_message;

            if (msg == "OK")
                return true;

            return false;
        }

        /// <summary>
        /// Writes an indented JSON object with the single property UUID, replacing the whole config
        /// file.
        /// </summary>
        public static void WriteConfig()
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.Indented;

                writer.WriteStartObject();
                writer.WritePropertyName("UUID");
                writer.WriteValue(UUID);
                writer.WriteEndObject();
            }

            File.WriteAllText(ConfigFile, sb.ToString());
        }

        /// <summary>
        /// When the config file is absent, UUID is left as it is, which is null on a first run, and
        /// OnStart then creates a new one.
        /// </summary>
        public static void ReadConfig()
        {
            if (File.Exists(ConfigFile))
            {
                Config config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigFile));

                UUID = config.UUID;
            }
        }

        /// <summary>
        /// Disposes the designer container when disposing, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service is registered and controlled under.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "WoWCalendarSync";
        }
    }
}
