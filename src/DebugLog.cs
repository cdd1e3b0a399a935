/*
 * Logging helpers that prefix each message with the mod name and send it to the game log. Debug
 * prints only when the DebugOutput setting is on, while Verbose and List depend on verboseMode.
 */
using System.Collections.Generic;
using Verse;

namespace CraftableMountains
{
    static class DebugLog
    {
        /// <summary>
        /// Starts true, and nothing in this class changes it, so Verbose and List print.
        /// </summary>
        private static bool verboseMode = true;

        public static void Text(string line, int depth = 0)
        {
            Log.Message(line);
        }
        
        public static void Debug(string title)
        {
            // Reads the shared settings, so it needs SettingsHelper.LatestVersion to be assigned.
            if (SettingsHelper.LatestVersion.DebugOutput)
            {
                Text("CraftableMountains: " + title);
            }
        }

        public static void Verbose(string title)
        {
            if (verboseMode)
            {
                Text("CraftableMountains: " + title);
            }
        }

        public static void List<T>(string title, IEnumerable<T> list)
        {
            if (verboseMode)
            {
                Text("CraftableMountains: ===== LIST - " + title + " =====");
                // An exception during enumeration is reported as a single line and stops the rest
                // of the list.
                try
                {
                    foreach (var listItem in list)
                    {
                        Text("     " + listItem, 0);
                    }
                }
                catch (System.Exception e)
                {
                    Text("CraftableMountains: Error printing list: " + e.Message, 0);
                }
            }
        }
    }
}
