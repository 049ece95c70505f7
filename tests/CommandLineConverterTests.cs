/*
 * Checks the command-line IFC converter end to end: it must report itself installed, turn a
 * temporary .dwg file into an .ifc file whose text holds the ISO-10303-21 header, and return null
 * once the same source is emptied.
 */
using System;
using System.IO;
using Ascon.Pilot.BimConverters.Core;
using Xunit;

namespace PilotFilesListener.Tests
{
    public class CommandLineConverterTests
    {
        [Fact]
        public void ToolOutputIsReturnedAndAFailingToolGivesNull()
        {
            Assert.NotNull(TestEnvironment.RepositoryRoot);
            var converter = new CommandLineIfcConverter.CommandLineIfcConverter();
            Assert.True(converter.IsConverterInstalled());
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwg");
            File.WriteAllText(source, "drawing");
            try
            {
                var result = converter.Convert(new ConverterRequest { Path = source });
                Assert.EndsWith(".ifc", result);
                Assert.Contains("ISO-10303-21", File.ReadAllText(result));
                File.Delete(result);

                // Emptying the source makes the tool fail, and Convert is expected to return null
                // rather than throw.
                File.WriteAllText(source, "");
                Assert.Null(converter.Convert(new ConverterRequest { Path = source }));
            }
            finally
            {
                File.Delete(source);
            }
        }
    }
}
