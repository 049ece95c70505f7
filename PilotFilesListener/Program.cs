/*
 * Runs the listener as a console process: any arguments are saved as settings, and the settings
 * are then read back. Converter plug-ins are loaded and a client starts listening. The main thread
 * then blocks until Ctrl+C or SIGTERM and disposes the client; missing settings exit with 1 and a
 * failed start with 2.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Ascon.Pilot.Common.Connection;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    /// <summary>
    /// Arguments: server, database, login and password, written to settings.xml before it is read.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than four arguments nothing is saved and the stored settings are used as
            // they are; arguments past the fourth are not read.
            if (args.Length >= 4)
            {
                SettingsReader.Save(new ListenerSettings
                {
                    ConnectionParams = new ConnectionParams { Server = args[0], Database = args[1], UserName = args[2], Password = args[3] }
                });
            }

            var settings = SettingsReader.Read();
            if (settings == null)
            {
                Console.Error.WriteLine($"No settings: {SpecialDirectoryProvider.CadFarmConnectorSettingsFilename} is expected, or give server, database, login and password as arguments.");
                return 1;
            }

            var converters = new ConvertersImporter().GetConverters();
            using (var factory = new OperationManagerFactory())
            {
                var client = new Client(Logger.Instance, converters, factory);
                client.ConnectionStateChanged += (sender, e) => Console.WriteLine(e.ConnectionState);
                try
                {
                    client.StartListen(settings);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 2;
                }

                var stop = new ManualResetEventSlim();
                // Both handlers cancel the default termination so the process does not end at
                // once; they only set stop, and the code after Wait does the shutdown.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
                    stop.Wait();
                client.Dispose();
            }

            return 0;
        }
    }
}
