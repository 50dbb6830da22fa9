/*
 * Parses the command line into an ordered list of steps and one shared list of settings, then runs
 * the steps in order on a single ProgrammerHost. Each region=file word belongs to the latest step.
 * A read step writes each region it gets back to that region's file, while the other steps load
 * their files as images. The run stops at the first step that fails, and the exit code is 2 for
 * bad arguments, 1 for a failed step and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace S32K1Example
{
    /// <summary>
    /// Runs S32K1 jobs, and the STM32 SWD algorithm's, on one stand-in programmer, e.g.
    /// <c>program code=app.bin data=df.bin  verify code=app.bin  read code=out.bin  MassEraseSelection=Disable</c>.
    /// Steps: program, justprogram, verify, read; each takes region=file words (code, data, eeprom, ifr). Step swd runs AlgoSwd.
    /// Other Name=Value words are settings of the algorithm or of its operations, for every step.
    /// </summary>
    public static class Program
    {
        private const string Usage = "Usage: ((program|justprogram|verify|read) code|data|eeprom|ifr=FILE ... | swd) ... [Name=Value ...]";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            var host = new ProgrammerHost(Console.Out);
            var steps = new List<(string Job, Dictionary<int, string> Files)>();
            foreach (string word in args)
            {
                string[] pair = word.Split('=', 2);
                // The index is -1 for any word whose name part is not a region, and the branches
                // below use that to tell file words from settings.
                int region = Array.IndexOf(ProgrammerHost.RegionNames, pair[0]);
                if (pair.Length == 1 && new[] { "program", "justprogram", "verify", "read", "swd" }.Contains(word))
                {
                    steps.Add((word, new Dictionary<int, string>()));
                }
                else if (pair.Length == 2 && region >= 0 && steps.Count > 0)
                {
                    // A region word that comes before any step falls through to the error branch,
                    // and a region repeated on one step keeps its last file.
                    steps[^1].Files[region] = pair[1];
                }
                else if (pair.Length == 2 && region < 0)
                {
                    // Settings go to the host, not to a step, so they apply to every step wherever
                    // they appear on the line.
                    host.Settings.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
                }
                else
                {
                    Console.Error.WriteLine($"Unexpected '{word}'. {Usage}");
                    return 2;
                }
            }

            bool ok = true;
            // TakeWhile checks ok before each step, so no step runs after one has returned false.
            foreach (var step in steps.TakeWhile(_ => ok))
            {
                Console.WriteLine($"== {step.Job} {string.Join(" ", step.Files.Select(f => ProgrammerHost.RegionNames[f.Key] + "=" + f.Value))}");
                if (step.Job == "swd")
                {
                    ok = host.Swd();
                }
                else if (step.Job == "read")
                {
                    var data = host.Read(step.Files.Keys);
                    ok = data != null;
                    // A failed read gives null, so no file is written for that step.
                    foreach (var region in data ?? new SortedDictionary<int, byte[]>())
                    {
                        File.WriteAllBytes(step.Files[region.Key], region.Value);
                    }
                }
                else
                {
                    var images = step.Files.ToDictionary(f => f.Key, f => File.ReadAllBytes(f.Value));
                    ok = step.Job == "verify" ? host.Verify(images) : host.Program(images, step.Job == "justprogram");
                }
            }

            // Device info is printed only when an S32K1 job ran and its algorithm data is set; a
            // run with only swd steps leaves Algo null.
            if (host.Algo?.AlgoS32K1Data != null)
            {
                Console.WriteLine(host.Algo.CollectDeviceInfo());
            }
            return ok ? 0 : 1;
        }
    }
}
