/*
 * Checks how a listener client starts against a local server. A successful start connects and
 * writes the converter descriptor and the dwg command processor into the global settings object. A
 * refused sign-in throws and leaves the client disconnected. A server that stops and comes back at
 * the same address is reconnected to, with the connection states recorded in order.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core;
using PilotFilesListener.Operations;
using Xunit;

namespace PilotFilesListener.Tests
{
    [Collection("listener")]
    public class StartTests
    {
        [Fact]
        public void StartWritesConverterConfigAndCommandProcessorToGlobalSettings()
        {
            using (var server = new StandInServer())
            using (var factory = new OperationManagerFactory())
            using (var client = StandInServer.Listener(factory))
            {
                client.StartListen(server.Settings());
                Assert.True(client.IsConnected);
                using (var session = server.Session())
                {
                    var settings = session.Backend.GetObject(BimGlobalSettings.SettingsObjectId);
                    Assert.Contains("<ConverterTitle>Command line converter</ConverterTitle>", settings.Attributes["dwg_converter_config"].StrValue);
                    // The dwg file-settings attribute names the command the file process runs
                    // under.
                    Assert.Equal("pilot.cadfarm.file.process", (string)settings.Attributes[BimGlobalSettings.FileSettingsAttributePrefix + "dwg"]);
                }
            }
        }

        [Fact]
        public void RefusedSignInEndsTheStart()
        {
            using (var server = new StandInServer())
            using (var factory = new OperationManagerFactory())
            {
                var client = StandInServer.Listener(factory);
                // The server's refusal surfaces as UnauthorizedAccessException carrying its
                // message, and the client stays disconnected.
                var error = Assert.Throws<UnauthorizedAccessException>(() => client.StartListen(server.Settings("wrong")));
                Assert.Equal("Invalid login or password", error.Message);
                Assert.False(client.IsConnected);
            }
        }

        [Fact]
        public void ReconnectsWhenTheServerComesBack()
        {
            using (var server = new StandInServer())
            using (var factory = new OperationManagerFactory())
            using (var client = StandInServer.Listener(factory))
            {
                var states = new List<ConnectionState>();
                client.ConnectionStateChanged += (sender, e) => { lock (states) states.Add(e.ConnectionState); };
                client.StartListen(server.Settings());
                server.Stop();
                StandInServer.WaitFor(() => { lock (states) return states.Contains(ConnectionState.Disconnected); });
                Assert.False(client.IsConnected);
                // Restarting on the same Url lets the client find the server where it left it.
                server.Start(server.Url);
                StandInServer.WaitFor(() => { lock (states) return states.Count == 5; });
                Assert.True(client.IsConnected);
                // Five states: Connecting and Connected at start, then Connecting and Disconnected
                // after the stop, then Connected after the restart.
                Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Connecting, ConnectionState.Disconnected, ConnectionState.Connected }, states);
            }
        }
    }
}
