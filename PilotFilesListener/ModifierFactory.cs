/*
 * Gives each caller a new Modifier on the given backend, tagged with the Pilot data source.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;

namespace PilotFilesListener
{
    public class ModifierFactory: IModifierFactory
    {
        public IModifier GetModifier(IBackend backend) =>
            new Modifier(backend, ChangesetDataSource.Pilot);
    }
}
