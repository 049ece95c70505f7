/*
 * Wraps an external command-line program as an MEF-exported IFC converter. Each instance reads its
 * settings from cmdsettings.json beside the assembly when it is constructed. Those settings decide
 * whether the converter reports itself installed, its name, its rules and how the program runs.
 * Convert fills the argument template with the input path and a new temporary .ifc path, then runs
 * the program and waits for it to exit. It returns that path on exit code 0 and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using Newtonsoft.Json;
using Pri.LongPath;
using Path = Pri.LongPath.Path;
using File = Pri.LongPath.File;

namespace CommandLineIfcConverter
{
    [Export(typeof(IConverterToIfc))]
    public class CommandLineIfcConverter : IConverterToIfc, IDisposable
    {
        /// <summary>
        /// Runs during construction, so a missing or invalid settings file makes creating the
        /// converter throw.
        /// </summary>
        private CmdSettings _settings = LoadSettings();

        private static CmdSettings LoadSettings()
        {
            var settingsPath = Path.Combine(Path.GetDirectoryName(typeof(CmdSettings).Assembly.Location),
                "cmdsettings.json");
            var serializer = new JsonSerializer();
            using (var stream = File.OpenRead(settingsPath))
            using (var sr = new StreamReader(stream))
            using (var reader = new JsonTextReader(sr))
                return serializer.Deserialize<CmdSettings>(reader);
        }

        public bool IsConverterInstalled()
        {
            return _settings.IsEnabled;
        }

        public void Initialize() { }
        public string Convert(ConverterRequest request)
        {
            var tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".ifc");
            // The template takes {0} as the input path and {1} as the output path, for example "-i
            // {0} -o {1}"; literal braces must be doubled.
            var args = string.Format(_settings.Args, request.Path, tempFile);
            var psi = new ProcessStartInfo
            {
                FileName = _settings.Process,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                RedirectStandardInput = false,
                CreateNoWindow = false
            };
            using (var process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // Blocks the calling thread with no timeout until the program ends.
                process.WaitForExit();
                // A nonzero exit code means failure; a partly written output file is deleted.
                if (process.ExitCode != 0)
                {
                    File.Delete(tempFile);
                    return null;
                }
            }
            // On success the caller receives the temporary file and is responsible for it.
            return tempFile;
        }

        public string Name => _settings.Name;

        /// <summary>
        /// Builds a new array on each access; both rules use the configured extension, one for
        /// added files and one for updated ones.
        /// </summary>
        public IEnumerable<DRule> Rules => new[]
        {
            new DRule {Id = Guid.Parse("{90C6E2AC-90DC-4D28-AC29-944664B3F17B}"), ChangeType = ChangeType.Add, FileExtension = _settings.FileExtension},
            new DRule {Id = Guid.Parse("{945814BF-D60F-425D-9BA3-2CA6B0C388B0}"), ChangeType = ChangeType.Update, FileExtension = _settings.FileExtension},
        };
        public IEnumerable<ConverterSettingDescriptor> Settings => Array.Empty<ConverterSettingDescriptor>();
        public void Dispose()
        {
        }
    }
}
