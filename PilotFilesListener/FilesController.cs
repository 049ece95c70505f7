/*
 * Moves file content between the Pilot file archive and the local disk, and records conversion
 * results back on the server. Download streams a file in chunks into a temp folder and reports
 * progress as it goes. The two upload methods take a local file and either add a snapshot to an
 * existing object or create a new project file. A new file is linked to its source by an
 * IFC_SOURCE relation, and UploadNewFileVersion follows that relation first on later runs, so both
 * methods must keep using the same relation name.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using System;
using System.IO;
using System.Linq;

namespace PilotFilesListener
{
    public class FilesController : IFilesController
    {
        private readonly IFileArchiveApi _fileArchive;
        private readonly ListenerSettings _settings;
        private readonly IBackend _backend;
        private readonly Ascon.Pilot.DataModifier.IFileStorageProvider _storageProvider;
        private readonly IModifierFactory _modifierFactory;

        public FilesController(IFileArchiveApi fileArchive, ListenerSettings settings,
            IBackend backend, Ascon.Pilot.DataModifier.IFileStorageProvider storageProvider,
            IModifierFactory modifierFactory)
        {
            _fileArchive = fileArchive;
            _settings = settings;
            _backend = backend;
            _storageProvider = storageProvider;
            _modifierFactory = modifierFactory;
        }

        public string Download(INFile file, IOperationBuilder operation)
        {
            // Uses the library's SpecialDirectoryProvider, not this project's. The local file is
            // named by the file id with the original extension, so a title "model.rvt" gives
            // "<id>.rvt".
            string downloadDirPath = Path.Combine(Ascon.Pilot.Common.SpecialDirectoryProvider.GetTempPath(), "Pilot-Bim");
            string downloadedFilePath = Path.Combine(downloadDirPath, Path.ChangeExtension(file.Id.ToString(), Path.GetExtension(file.Name)));
            // File.OpenWrite does not truncate, so an older, longer file left at this path would
            // keep stale bytes at its end unless it is deleted first.
            if (File.Exists(downloadedFilePath))
                File.Delete(downloadedFilePath);
            if (!Directory.Exists(downloadDirPath))
                Directory.CreateDirectory(downloadDirPath);

            using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(downloadedFilePath)))
            {
                long startPosition = _fileArchive.GetFilePosition(file.Id);
                long sizeLeft = file.Size;
                // A zero-size file skips the loop, so an empty file is written and no progress is
                // reported.
                while (sizeLeft > 0)
                {
                    // The cast is taken only when sizeLeft fits in one chunk, so it cannot
                    // overflow. With 1048576-byte chunks and a 2621440-byte file, the reads are
                    // 1048576, 1048576 and 524288 bytes at start, start+1048576 and start+2097152,
                    // and progress reads 40, 80 and 100.
                    var bytesCount = sizeLeft > _settings.ChunkSize ? _settings.ChunkSize : (int)sizeLeft;
                    var chunk = _fileArchive.GetFileChunk(file.Id, startPosition + file.Size - sizeLeft, bytesCount);
                    writer.Write(chunk);
                    sizeLeft -= bytesCount;
                    int percent = (int)Math.Round(100 * (file.Size - sizeLeft) / (double)file.Size);
                    operation.ChangeProgress(ServerOperationStatus.Downloading, percent);
                }

                writer.Close();
                return downloadedFilePath;
            }
        }

        public Guid UploadNewFileVersion(string filePath, INObject sourceFile, string newName)
        {
            Guid parentId;
            var relation = sourceFile.Relations
                .FirstOrDefault(
                    x => x.Name == "IFC_SOURCE");

            // An empty Id is taken to mean that no IFC_SOURCE relation exists. The converted file
            // is then looked up by $Title among the source's siblings, and a new file is created
            // only when none matches.
            if (relation.Id == Guid.Empty)
            {
                var existingFile = _backend.GetObject(sourceFile.ParentId).Children
                    .Select(c => _backend.GetObject(c.ObjectId))
                    .FirstOrDefault(c => c.Attributes.ContainsKey("$Title") && c.Attributes["$Title"].StrValue == newName);

                if (existingFile != null)
                    parentId = existingFile.Id;
                else
                    return UploadNewFile(filePath, sourceFile.ParentId, sourceFile, newName);
            }
            else
            {
                parentId = relation.TargetId;
            }

            var newFileId = Guid.NewGuid();

            DocumentInfo documentInfo = new DocumentInfo(filePath, filePath);
            // The storage entry is created under a fresh id before the file is attached through
            // the same storage provider.
            _storageProvider.Create(newFileId);

            //фиксация результатов конвертации
            var modifier = _modifierFactory.GetModifier(_backend);
            var fileObjBuilder = modifier.EditObject(parentId)
                .CreateSnapshot(sourceFile.ActualFileSnapshot.Reason);
            fileObjBuilder.AddFile(documentInfo, _storageProvider);

            CopyDirectiveAccessRights(sourceFile, fileObjBuilder);
            modifier.Apply();
            // This is the id of the edited object; newFileId is used only for the storage entry.
            return fileObjBuilder.Id;
        }

        public Guid UploadNewFile(string filePath, Guid parentId, INObject sourceFile, string name)
        {
            var fileObjId = Guid.NewGuid();

            _storageProvider.Create(fileObjId);

            var modifier = _modifierFactory.GetModifier(_backend);
            var fileObjBuilder = modifier.CreateProjectFile(fileObjId, parentId, name);
            fileObjBuilder.SetAttribute("pilot_bim_file_auto_processing", 1L);

            DocumentInfo documentInfo = new DocumentInfo(filePath, filePath);
            fileObjBuilder.AddFile(documentInfo, _storageProvider);

            CopyDirectiveAccessRights(sourceFile, fileObjBuilder);

            // The relation is queued on the same modifier as the new object, so both reach the
            // server in the single Apply call below.
            modifier.AddRelation(sourceFile.Id, fileObjId, RelationType.Ancestor, "IFC_SOURCE");
            modifier.Apply();
            return fileObjId;
        }

        private static void CopyDirectiveAccessRights(INObject source, IObjectChangeBuilder destination)
        {
            // A null source or a null access list copies nothing. Each copied record keeps its org
            // unit, level, expiry and inheritance, but its type is set to AccessType.None.
            if (source?.Access == null)
                return;

            foreach (var access in source.Access)
                destination.AddAccessRecord(access.OrgUnitId, access.Access.AccessLevel,
                    access.Access.ValidThrough, access.Access.Inheritance, AccessType.None);
        }
    }
}
