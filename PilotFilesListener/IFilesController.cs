/*
 * File transfer contract: Download returns a string and reports against an operation, while the
 * two uploads store a local file as a new version or as a new child object and return a Guid.
 */
using Ascon.Pilot.DataClasses;
using PilotFilesListener.Operations;
using System;

namespace PilotFilesListener
{
    public interface IFilesController
    {
        string Download(INFile file, IOperationBuilder operation);
        Guid UploadNewFileVersion(string filePath, INObject sourceFile, string newName);
        Guid UploadNewFile(string filePath, Guid parentId, INObject sourceFile, string name);
    }
}
