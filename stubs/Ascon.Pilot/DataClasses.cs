// Stand-in for the document server's data classes (Ascon.Pilot.DataClasses): the types that the
// listener, the stand-in server and the stand-in client use, carrying their data. Serialized as
// JSON on the wire and through protobuf-net inside external task data.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;

namespace Ascon.Pilot.DataClasses
{
    public enum ChangeType { Add, Update }
    public enum RelationType { Ancestor, CrossReference }
    public enum AccessType { None, Allow, Deny }
    public enum AccessLevel { None, View, Edit, Full }
    public enum ObjectState { Alive, InRecycleBin, Deleted }
    public enum ChangesetDataSource { Pilot }

    /// <summary>A converter's rule; compared by value, since converters build new rules on every read.</summary>
    public class DRule : IEquatable<DRule>
    {
        public Guid Id { get; set; }
        public ChangeType ChangeType { get; set; }
        public string FileExtension { get; set; }

        public bool Equals(DRule other) => other != null && Id == other.Id && ChangeType == other.ChangeType && FileExtension == other.FileExtension;
        public override bool Equals(object obj) => Equals(obj as DRule);
        public override int GetHashCode() => HashCode.Combine(Id, ChangeType, FileExtension);
    }

    [ProtoContract]
    public class DValue
    {
        [ProtoMember(1)] public string StrValue { get; set; }
        [ProtoMember(2)] public long? IntValue { get; set; }

        public static implicit operator DValue(string value) => new DValue { StrValue = value };
        public static implicit operator DValue(long value) => new DValue { IntValue = value, StrValue = value.ToString() };
        public static explicit operator string(DValue value) => value?.StrValue;
        public override string ToString() => StrValue;
    }

    [ProtoContract]
    public struct DRelation
    {
        [ProtoMember(1)] public Guid Id { get; set; }
        [ProtoMember(2)] public Guid TargetId { get; set; }
        [ProtoMember(3)] public RelationType Type { get; set; }
        [ProtoMember(4)] public string Name { get; set; }
    }

    [ProtoContract]
    public struct DChild
    {
        [ProtoMember(1)] public Guid ObjectId { get; set; }
        [ProtoMember(2)] public int TypeId { get; set; }
    }

    [ProtoContract]
    public class DAccess
    {
        [ProtoMember(1)] public AccessLevel AccessLevel { get; set; }
        [ProtoMember(2)] public DateTime ValidThrough { get; set; }
        [ProtoMember(3)] public bool Inheritance { get; set; }
        [ProtoMember(4)] public AccessType Type { get; set; }
    }

    [ProtoContract]
    public class DAccessRecord
    {
        [ProtoMember(1)] public int OrgUnitId { get; set; }
        [ProtoMember(2)] public DAccess Access { get; set; }
    }

    public interface INFile
    {
        Guid Id { get; }
        string Name { get; }
        long Size { get; }
        int CreatorId { get; }
    }

    [ProtoContract]
    public class DFile : INFile
    {
        [ProtoMember(1)] public Guid Id { get; set; }
        [ProtoMember(2)] public string Name { get; set; }
        [ProtoMember(3)] public long Size { get; set; }
        [ProtoMember(4)] public int CreatorId { get; set; }
        [ProtoMember(5)] public DateTime Created { get; set; }
    }

    [ProtoContract]
    public class DFilesSnapshot
    {
        [ProtoMember(1)] public DateTime Created { get; set; }
        [ProtoMember(2)] public string Reason { get; set; }
        [ProtoMember(3)] public List<DFile> Files { get; set; } = new List<DFile>();
    }

    [ProtoContract]
    public class DStateInfo
    {
        [ProtoMember(1)] public ObjectState State { get; set; }
    }

    public interface INObject
    {
        Guid Id { get; }
        Guid ParentId { get; }
        int TypeId { get; }
        Dictionary<string, DValue> Attributes { get; }
        List<DChild> Children { get; }
        List<DRelation> Relations { get; }
        List<DAccessRecord> Access { get; }
        DFilesSnapshot ActualFileSnapshot { get; }
        DStateInfo StateInfo { get; }
        DObject Dto { get; }
    }

    [ProtoContract]
    public class DObject : INObject
    {
        [ProtoMember(1)] public Guid Id { get; set; }
        [ProtoMember(2)] public Guid ParentId { get; set; }
        [ProtoMember(3)] public int TypeId { get; set; }
        [ProtoMember(4)] public int CreatorId { get; set; }
        [ProtoMember(5)] public DateTime Created { get; set; }
        [ProtoMember(6)] public Dictionary<string, DValue> Attributes { get; set; } = new Dictionary<string, DValue>();
        [ProtoMember(7)] public List<DChild> Children { get; set; } = new List<DChild>();
        [ProtoMember(8)] public List<DRelation> Relations { get; set; } = new List<DRelation>();
        [ProtoMember(9)] public List<DAccessRecord> Access { get; set; } = new List<DAccessRecord>();
        [ProtoMember(10)] public DFilesSnapshot ActualFileSnapshot { get; set; } = new DFilesSnapshot();
        [ProtoMember(11)] public List<DFilesSnapshot> PreviousFileSnapshots { get; set; } = new List<DFilesSnapshot>();
        [ProtoMember(12)] public DStateInfo StateInfo { get; set; } = new DStateInfo();

        [JsonIgnore] public DObject Dto => this;

        public DObject Clone() => JsonConvert.DeserializeObject<DObject>(JsonConvert.SerializeObject(this));
    }

    public static class NObjectExtensions
    {
        public static bool IsInRecycleBin(this INObject obj) => obj.StateInfo?.State == ObjectState.InRecycleBin;
        public static bool IsDeleted(this INObject obj) => obj.StateInfo?.State == ObjectState.Deleted;
    }

    public interface INType
    {
        int Id { get; }
        string Name { get; }
        bool IsProject { get; }
    }

    public class DType : INType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsProject { get; set; }
    }

    public class DMetadata
    {
        public List<DType> Types { get; set; } = new List<DType>();
    }

    public interface INChange
    {
        INObject Old { get; }
        INObject New { get; }
    }

    [ProtoContract]
    public class DChange
    {
        public DChange() { }

        public DChange(DObject old, DObject @new)
        {
            Old = old;
            New = @new;
        }

        [ProtoMember(1)] public DObject Old { get; set; }
        [ProtoMember(2)] public DObject New { get; set; }
    }

    public class DChangeset
    {
        public Guid Identity { get; set; } = Guid.NewGuid();
        public ChangesetDataSource Source { get; set; }
        public List<DChange> Changes { get; set; } = new List<DChange>();

        /// <summary>Ids of the objects that the changeset changed.</summary>
        [JsonIgnore] public IEnumerable<Guid> Changed => Changes.Select(c => c.New.Id);
    }

    public class DDatabaseInfo
    {
        public Guid DatabaseId { get; set; }
        public string DatabaseName { get; set; }
    }

    public class DExternalTask
    {
        public Guid Id { get; set; }
        public Guid? ObjectId { get; set; }
        public byte[] TaskData { get; set; }
    }

    public class OrganisationUnitChangeset { }
    public class PersonChangeset { }
    public class DMetadataChangeset { }
    public class DSearchResult { }
    public class DGeometrySearchResult { }
    public class DNotificationChangeset { }

    /// <summary>Protocol-buffer serialization, handed on to protobuf-net.</summary>
    public static class ProtoSerializer
    {
        public static byte[] Serialize<T>(T value)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                Serializer.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] data)
        {
            using (var stream = new System.IO.MemoryStream(data))
                return Serializer.Deserialize<T>(stream);
        }
    }
}

namespace Ascon.Pilot.DataClasses.RabbitMq.Interfaces
{
    using System.Threading.Tasks;

    public interface IExternalTasksListener
    {
        Task<bool> ExternalTaskReceivedAsync(DExternalTask externalTask);
        Task CancelReceivedAsync(Guid taskId);
    }
}
