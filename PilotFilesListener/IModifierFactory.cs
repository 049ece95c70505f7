/*
 * Creates a modifier bound to the given backend for batching object edits.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;

namespace PilotFilesListener
{
    public interface IModifierFactory
    {
        IModifier GetModifier(IBackend backend);
    }
}
