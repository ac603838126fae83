// Stand-in for the mod loader's logging (BepInEx.Logging.ManualLogSource): every call prints one
// line to the console (stdout) as "[Level  :Source] message". Written from the plug-in's calls.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
        }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data) =>
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
