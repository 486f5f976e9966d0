using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Miqat.Tests
{
    // Mono on Linux finds zones as files under TZDIR: each Windows id the city data uses becomes a copy of its IANA file.
    // Every test starts from fresh default settings in a data folder of its own.
    public abstract class Fresh
    {
        /// <summary>
        /// Pairs of Windows id and IANA name, separated by ';'.
        /// </summary>
        const string Ids =
            "Arab Standard Time=Asia/Riyadh;Arabian Standard Time=Asia/Dubai;Egypt Standard Time=Africa/Cairo;" +
            "Jordan Standard Time=Asia/Amman;Arabic Standard Time=Asia/Baghdad;Syria Standard Time=Asia/Damascus;" +
            "Middle East Standard Time=Asia/Beirut;West Bank Standard Time=Asia/Hebron;" +
            "Sudan Standard Time=Africa/Khartoum;Libya Standard Time=Africa/Tripoli;" +
            "W. Central Africa Standard Time=Africa/Lagos;Morocco Standard Time=Africa/Casablanca;" +
            "Turkey Standard Time=Europe/Istanbul;Pakistan Standard Time=Asia/Karachi;" +
            "Singapore Standard Time=Asia/Singapore;SE Asia Standard Time=Asia/Bangkok;" +
            "Romance Standard Time=Europe/Paris;GMT Standard Time=Europe/London;" +
            "Eastern Standard Time=America/New_York";

        static Fresh()
        {
            // Runs only where '/' separates paths; Windows resolves these ids itself.
            if (Path.DirectorySeparatorChar != '/') return;
            string dir = Path.Combine(Path.GetTempPath(), "miqat-zones");
            Directory.CreateDirectory(dir);
            foreach (string id in Ids.Split(';'))
                File.Copy(Path.Combine("/usr/share/zoneinfo", id.Split('=')[1]), Path.Combine(dir, id.Split('=')[0]), true);
            // The static constructor runs before any test instance, so TZDIR is set before the
            // first zone lookup.
            Environment.SetEnvironmentVariable("TZDIR", dir);
        }

        protected Fresh()
        {
            // Each test gets a folder of its own, so files written by one test never reach
            // another.
            Store.DataDir = Path.Combine(Path.GetTempPath(), "miqat-test-" + Guid.NewGuid().ToString("N"));
            // Latin digits, so that times compare with "HH:mm" strings.
            Store.S = new Settings(); Store.S.Fix(); Store.S.ArabicDigits = false;
            Schedule.Reset();
        }

        protected static void Use(string city)
        {
            Cities.Apply(Cities.Find("السعودية").Cities.Find(c => c.Name == city));
            Schedule.Reset();
        }

        protected static string Day(DateTime d)
        {
            var t = Schedule.Times(d);
            var s = new string[6];
            for (int i = 0; i < 6; i++) s[i] = Schedule.Local(t[i]).ToString("HH:mm");
            return string.Join(" ", s);
        }
    }
}
