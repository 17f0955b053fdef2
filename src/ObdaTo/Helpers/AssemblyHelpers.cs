/*
 * Reads the link timestamp stored in an assembly's file on disk and converts it to a given time
 * zone, or to local time by default, and finds a loaded assembly by its simple name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ObdaTo.Helpers
{
    internal static class AssemblyHelpers
    {
        public static DateTime GetLinkerTime(this Assembly assembly, TimeZoneInfo target = null)
        {
            var filePath = assembly.Location;
            const int PeHeaderOffset = 60;
            const int LinkerTimestampOffset = 8;

            var buffer = new byte[2048];

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, buffer.Length);

            // Offset 60 holds the PE header position, and the timestamp sits 8 bytes past it as
            // seconds since 1970 UTC. Only the first 2048 bytes are read, so the header must lie
            // within them.
            var headerPos = BitConverter.ToInt32(buffer, PeHeaderOffset);
            var secondsSince1970 = BitConverter.ToInt32(buffer, headerPos + LinkerTimestampOffset);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var linkerTimeUtc = epoch.AddSeconds(secondsSince1970);
            var timeZoneInfo = target ?? TimeZoneInfo.Local;

            return TimeZoneInfo.ConvertTimeFromUtc(linkerTimeUtc, timeZoneInfo);
        }

        public static Assembly GetAssemblyByName(string name)
        {
            // Returns null when no loaded assembly has the name; SingleOrDefault throws when more
            // than one does.
            return AppDomain.CurrentDomain.GetAssemblies().
                   SingleOrDefault(assembly => assembly.GetName().Name == name);
        }
    }
}
