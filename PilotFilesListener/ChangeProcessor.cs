/*
 * Turns a server change to an object into a conversion job. Each change is queued as work under
 * the object's id. That work picks the file whose name equals the object's "$Title" attribute and
 * ends with the rule's extension, downloads it, and hands it to the converting queue mapped to the
 * rule. The converted file is then uploaded as a new ".ifc" version of the same object. An
 * operation record reports progress, moving from Preparation through downloading, execution and
 * uploading, or to an error. The success and failure callbacks run later on the converting queue's
 * worker, not inside Process.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using log4net;
using PilotFilesListener.Converters;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    class ChangeProcessor : IChangeProcessor
    {
        /// <summary>
        /// Holds the per-object work items that Process enqueues under change.New.Id.
        /// </summary>
        private readonly QueueByObject _queueByObject = new QueueByObject();
        private readonly ILog _logger;
        private readonly ILogOperationsManager _operationManager;
        private readonly IFilesController _filesController;
        /// <summary>
        /// Maps each rule to the queue of the converter that owns it. Client fills this and passes
        /// its own dictionary instance, so when Client.Clear empties it, lookups here fail.
        /// </summary>
        private readonly Dictionary<DRule, ConvertingQueue> _convertingQueueList;
        private readonly IConverterSettingsProvider _settingsProvider;

        public ChangeProcessor(Dictionary<DRule, ConvertingQueue> convertingQueueList, ILogOperationsManager operationManager, IFilesController filesController, IConverterSettingsProvider settingsProvider, ILog logger)
        {
            _convertingQueueList = convertingQueueList;
            _operationManager = operationManager;
            _filesController = filesController;
            _settingsProvider = settingsProvider;
            _logger = logger;
        }

        public void Process(DChange change, DRule rule, Guid changesetDataIdentity)
        {
            // Everything inside this lambda is one work item for change.New.Id.
            _queueByObject.Enqueue(change.New.Id, () =>
            {
                // Only a file whose name equals the title is converted. For a title "plan.dwg" and
                // rule extension ".dwg" it passes; a snapshot holding only "plan.rvt" returns here
                // without creating an operation.
                var file = change.New.ActualFileSnapshot.Files.FirstOrDefault(x => x.Name == (string)change.New.Attributes["$Title"]);
                if (file == null || !file.Name.EndsWith(rule.FileExtension))
                {
                    return;
                }

                // The operation is created only after the file matched, so every reported
                // operation has a real source file. It takes the task's id, by which an external
                // cancel finds it.
                var operation = _operationManager.CreateOperation(file.CreatorId, file.Name, change.New.Id, changesetDataIdentity);
                operation.ChangeStatus(ServerOperationStatus.Preparation);

                try
                {
                    // A rule missing from the map throws here, and the outer catch turns that into
                    // an error status on the operation.
                    var convertingQueue = _convertingQueueList[rule];

                    // Settings are read per object and converter, and their source is recorded on
                    // the operation before the download starts.
                    var converterSettings = _settingsProvider.ReadSettings(change.New, convertingQueue.Converter);
                    
                    operation.SetSettingsSource(converterSettings.SettingsSource);
                    operation.ChangeStatus(ServerOperationStatus.DownloadingOriginal);
                    // The returned path is a local copy, which is deleted by whichever callback
                    // finally runs.
                    var path = _filesController.Download(file, operation);
                    operation.ChangeStatus(ServerOperationStatus.DownloadingOriginalCompleted);
                    var request = new ConverterRequest
                    {
                        Path = path,
                        Settings = converterSettings.SettingsValues
                    };
                    // The first callback receives the converted file's path; the second receives
                    // an exception thrown while the worker was converting.
                    convertingQueue.Convert(request, operation, resultPath =>
                    {
                        try
                        {
                            // The operation is re-read from the manager because a cancel request
                            // may have changed its status while the job waited or ran. A cancelled
                            // job skips the upload but still reaches the finally block.
                            if (_operationManager.GetOperation(operation.GetOperationId()).Status == ServerOperationStatus.Canceling)
                            {
                                operation.ChangeStatus(ServerOperationStatus.CancelTaskExecution);
                                return;
                            }

                            operation.ChangeStatus(ServerOperationStatus.UploadingResult);
                            // For "plan.dwg" the result is uploaded as "plan.ifc" on the same
                            // object.
                            var resultFileName = Path.ChangeExtension(file.Name, ".ifc");
                            _filesController.UploadNewFileVersion(resultPath, change.New, resultFileName);

                            operation.ChangeStatus(ServerOperationStatus.UploadingResultCompleted);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message, e);
                            operation.SetErrorStatus(e);
                        }
                        finally
                        {
                            // Temporary files are removed after an upload, a cancel or a failure; a
                            // failed delete must not turn a finished upload into an error.
                            try
                            {
                                File.Delete(path);
                                File.Delete(resultPath);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }, exception =>
                        {
                            // Only the downloaded source is deleted here, since conversion
                            // produced no result path on this route.
                            _logger.Error(exception.Message, exception);
                            operation.SetErrorStatus(exception);
                            try
                            {
                                File.Delete(path);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        );
                }
                catch (Exception e)
                {
                    // Catches failures from the settings read, the download or the enqueue; no
                    // callback runs in that case.
                    _logger.Error(e.Message, e);
                    operation.SetErrorStatus(e);
                }
            });
        }
    }
}
