/*
 * Re-runs conversion for a file object by building a change as if the object had just appeared. A
 * converter rule is chosen by the title's extension and by whether a live IFC_SOURCE model already
 * exists. The change goes to the change processor under a task id. RebuildAsync does nothing.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PilotFilesListener.Operations
{
    internal class RepeatProcessingService : IRepeatProcessingService
    {
        private readonly IEnumerable<ICadFarmConverter> _supportedConverters;
        private readonly IChangeProcessor _changeProcessor;
        private readonly IBackend _apiBackend;

        public RepeatProcessingService(IEnumerable<ICadFarmConverter> supportedConverters, IChangeProcessor changeProcessor, IBackend backend)
        {
            _supportedConverters = supportedConverters;
            _changeProcessor = changeProcessor;
            _apiBackend = backend;
        }

        /// <summary>
        /// Each call without an id gets a new one, so repeats never reuse an earlier task id.
        /// </summary>
        public Task ProcessAsync(Guid fileObjectId) => ProcessAsync(fileObjectId, Guid.NewGuid());

        public Task ProcessAsync(Guid fileObjectId, Guid taskId)
        {
            INObject ifcObject = _apiBackend.GetObject(fileObjectId);
            // A null first argument beside the current Dto presents the object as a change with no
            // previous state.
            DChange change = new DChange(null, ifcObject.Dto);
            // The first matching rule across converters, in enumeration order, wins, or null if
            // none matches. Path.GetExtension keeps the dot and the case, and == is
            // case-sensitive. A title "house.IFC" yields ".IFC", which matches only a rule
            // declared with ".IFC".
            DRule newRule = _supportedConverters.SelectMany(c => c.Rules)
                .FirstOrDefault(r => r.FileExtension == Path.GetExtension(ifcObject.Attributes["$Title"].StrValue) && r.ChangeType == GetChangeType(ifcObject));

            _changeProcessor.Process(change, newRule, taskId);
            return Task.CompletedTask;
        }

        public Task RebuildAsync(Guid fileObjectId, Guid newOperationId) => Task.CompletedTask;

        private ChangeType GetChangeType(INObject sourceFile)
        {
            var relation = GetFirstNotDeletedRelation(sourceFile);
            // Update when some IFC_SOURCE relation still points to a live model; otherwise Add, the
            // change types that converters declare their rules with.
            return relation.Id != Guid.Empty ? ChangeType.Update : ChangeType.Add;
        }

        /// <summary>
        /// Each candidate target is fetched from the backend. Targets that are missing, in the
        /// recycle bin or deleted are skipped.
        /// </summary>
        private DRelation GetFirstNotDeletedRelation(INObject sourceFile)
        {
            foreach (var r in sourceFile.Relations.Where(x => x.Name == "IFC_SOURCE"))
            {
                var modelObject = _apiBackend.GetObject(r.TargetId);
                if (modelObject != null && !modelObject.IsInRecycleBin() && !modelObject.IsDeleted())
                    return r;
            }

            // An empty relation stands for "none found", and GetChangeType reads its empty Id as
            // Add.
            return new DRelation();
        }
    }
}
