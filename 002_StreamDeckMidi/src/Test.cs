using BarRaider.SdTools;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Logs, once, how each sample path looks after folder variables are expanded and known paths
    /// are replaced.
    /// </summary>
    internal class Test
    {
        private static bool          done  = false;
        /// <summary>
        /// Sample inputs that mix Windows, macOS and %variable% forms, with and without a separator
        /// after the variable.
        /// </summary>
        private static List<string> paths = new () { @"C\:Users\SomeUser\Documents\Somefile.xml", @"C\:Users\SomeUser\Documents\Trevliga Spel\Somefile.xml", @"C:\NotTranslatedPath\Somefile.xml", @"~/Documents/Somefile.xml", @"~/Documents/Trevliga Spel/Somefile.xml", @"/Users/SomeUser/Documents/Somefile.xml", @"/Users/SomeUser/Documents/Trevliga Spel/Somefile.xml", @"/NotTranslatedPath/Somefile.xml", @"%documents%\Somefile.xml", @"%documents%Somefile.xml", @"%torrenia%\Somefile.xml", @"%torrenia%Somefile.xml", @"%plugin%\Somefile.xml", @"%plugin%Somefile.xml", @"%appdata%\Elgato\StreamDeck\Plugins\se.torrenia.midi.sdPlugin\Extras\Icons\Generic.png" };

        public Test()
        {
        }

        public static void TestReplacePaths()
        {
            // Runs only when level-2 logging is on, and only on the first call per process because
            // done is static.
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2 &&
                !done)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                                $"Test:TestReplacePaths [Testing file path replacements]");
                foreach (string s in paths)
                {
                    // An exception on one path is logged and the loop continues with the remaining
                    // paths.
                    try
                    {
                        string value1 = s;
                        string value2 = Tools.ExpandFolderVariables(value1);
                        string value3 = Tools.ReplaceKnownPaths(value2, false);

                        // Compares the original input with the final result, so a path is logged
                        // as unchanged only when both steps together leave it the same.
                        if (value1 != value3)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                                            $"Test:TestReplacePaths ['{s}' => '{value3}']");
                        else
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                                            $@"Test:TestReplacePaths ['{s}' unchanged]");
                    }
                    catch (Exception ex)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR,
                                                        $@"Test:TestReplacePaths [Exception replacing '{s}': {ex}]");
                    }
                }

                // Set even when some paths threw, so the test never repeats.
                done = true;

                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                                $"Test:TestReplacePaths [Testing file path replacements finished]");
            }
        }
    }
}
