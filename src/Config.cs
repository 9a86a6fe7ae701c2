/*
 * Holds one settable UUID string as the program's configuration data.
 */
namespace WoWCalendarSync
{
    public class Config
    {
      public string UUID { get; set; }
    }
}
