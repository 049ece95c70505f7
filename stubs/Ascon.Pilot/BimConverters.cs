// Stand-in for the converter contracts (Ascon.Pilot.BimConverters.Core): what a converter
// plug-in exports, the journal's operation types, the remote command interfaces and the data of
// external tasks.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using ProtoBuf;

namespace Ascon.Pilot.BimConverters.Core
{
    public interface IConverterToIfc : IDisposable
    {
        bool IsConverterInstalled();
        void Initialize();
        string Convert(ConverterRequest request);
        string Name { get; }
        IEnumerable<DRule> Rules { get; }
        IEnumerable<ConverterSettingDescriptor> Settings { get; }
    }

    public class ConverterRequest
    {
        public string Path { get; set; }
        public Dictionary<string, string> Settings { get; set; }
    }

    public class ConverterSettingDescriptor
    {
        public string Name { get; set; }
    }

    public class ConverterGlobalSettingsDescriptor
    {
        public string ConverterTitle { get; set; }
        public ConverterSettingDescriptor[] Settings { get; set; }
    }

    /// <summary>The one global settings object and the names of its attributes.</summary>
    public static class BimGlobalSettings
    {
        public static Guid SettingsObjectId => Guid.Parse("45E06BFC-C1C2-44AD-A89C-00B82E9EFC92");
        public const string FileSettingsAttributePrefix = "command_processor_";
    }

    /// <summary>Serves remote commands: each registered handler answers the calls made to its interface.</summary>
    public interface IRemoteCommandsApi
    {
        void RegisterCommandHandler<T>(T handler);
    }
}

namespace Ascon.Pilot.BimConverters.Core.ServerOperations
{
    public enum ServerOperationKind { NotFile, File }

    public enum ServerOperationStatus
    {
        Create, InQueue, Preparation, DownloadingOriginal, Downloading, DownloadingOriginalCompleted, Execution,
        Progress, UploadingResult, UploadingResultCompleted, Canceling, CancelTaskExecution, Cancelled,
        Skipped, NotProcessed, HasErrors, Error, Complete
    }

    public class ServerOperation : IProvideDto<ServerOperation>
    {
        public Guid Id { get; set; }
        public ServerOperationStatus Status { get; set; }
        public ServerOperationKind Kind { get; set; }
        public string FileName { get; set; }
        public Guid IfcObjectId { get; set; }
        public DateTime TimeStampUtc { get; set; }
        public int UserId { get; set; }
        public int ProgressValue { get; set; }
        public string Error { get; set; }
        public Guid SettingsSource { get; set; }
    }

    public interface IBimOperationsCallback
    {
        void OnServerOperationsChanged();
    }

    public interface ICadFarmOperationManager
    {
        Task<string> GetVersion();
        Task<IReadOnlyList<ServerOperation>> GetRecentServerOperations(int limit, int offset);
        Task RequestCancelProcessing(Guid operationId);
        Task RequestRepeatProcessing(Guid operationId);
    }

    public interface IFileOperationManager
    {
        Task ProcessAsync(Guid fileObjectId);
        Task RebuildAsync(Guid fileObjectId, Guid newOperationId);
    }

    public interface IRepeatProcessingService : IFileOperationManager
    {
        Task ProcessAsync(Guid fileObjectId, Guid taskId);
    }
}

namespace Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask
{
    public enum BimExternalTaskType { InitFileProcess, InitServerOperation, FileProcess }

    [ProtoContract]
    public class FileProcessInitTaskData
    {
        [ProtoMember(1)] public BimExternalTaskType ExternalTaskType { get; set; }
        [ProtoMember(2)] public Guid? OperationId { get; set; }
        [ProtoMember(3)] public DChange Change { get; set; }
    }
}
