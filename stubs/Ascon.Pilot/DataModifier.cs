// Stand-in for the server library's data modifier (Ascon.Pilot.DataModifier): the backend that
// reads objects from the server, the modifier and its object builders that make a changeset,
// local file storage, and the uploader that sends new files' bodies to the file archive before
// the changeset is applied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using log4net;

namespace Ascon.Pilot.DataModifier
{
    public interface IBackend
    {
        /// <summary>The object as the server holds it now, or null.</summary>
        INObject GetObject(Guid id);
        INType GetType(string name);
        INType GetType(int id);
        void Apply(DChangeset changeset);
    }

    public class Backend : IBackend
    {
        private readonly IServerApi _serverApi;
        private readonly ChangesetUploader _uploader;
        private readonly ILog _logger;
        private DMetadata _metadata;

        public Backend(IServerApi serverApi, IMessagesApi messagesApi, ChangesetUploader uploader, ILog logger)
        {
            _serverApi = serverApi;
            _uploader = uploader;
            _logger = logger;
        }

        private DMetadata Metadata => _metadata ?? (_metadata = _serverApi.GetMetadata());

        public INObject GetObject(Guid id) => _serverApi.GetObjects(new[] { id }).FirstOrDefault();
        public INType GetType(string name) => Metadata.Types.FirstOrDefault(t => t.Name == name);
        public INType GetType(int id) => Metadata.Types.FirstOrDefault(t => t.Id == id);

        public void Apply(DChangeset changeset)
        {
            _uploader?.Upload(changeset);
            _serverApi.Change(changeset);
            _logger?.Debug($"Changeset {changeset.Identity} applied");
        }
    }

    public interface IFileStorageProvider
    {
        void Create(Guid id);
        void Put(Guid id, string sourcePath);
        bool Exists(Guid id);
        Stream OpenRead(Guid id);
    }

    /// <summary>Keeps each file's body in a folder named by the file's id under the root.</summary>
    public class FileSystemStorageProvider : IFileStorageProvider
    {
        private readonly string _root;

        public FileSystemStorageProvider(string root)
        {
            _root = root;
        }

        private string BodyPath(Guid id) => Path.Combine(_root, id.ToString(), "body");

        public void Create(Guid id) => Directory.CreateDirectory(Path.Combine(_root, id.ToString()));

        public void Put(Guid id, string sourcePath) => File.Copy(sourcePath, BodyPath(id), true);

        public bool Exists(Guid id) => File.Exists(BodyPath(id));

        public Stream OpenRead(Guid id) => File.OpenRead(BodyPath(id));
    }

    /// <summary>Sends the body of every file that a change adds, in chunks, before the change is applied.</summary>
    public class ChangesetUploader
    {
        private const int CHUNK_SIZE = 1 << 20;
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IFileStorageProvider _storage;
        private readonly ILog _logger;

        public ChangesetUploader(IFileArchiveApi fileArchiveApi, IFileStorageProvider storage, ILog logger)
        {
            _fileArchiveApi = fileArchiveApi;
            _storage = storage;
            _logger = logger;
        }

        public void Upload(DChangeset changeset)
        {
            foreach (var change in changeset.Changes)
            {
                var oldFiles = change.Old?.ActualFileSnapshot?.Files.Select(f => f.Id).ToList() ?? new List<Guid>();
                foreach (var file in change.New.ActualFileSnapshot.Files.Where(f => !oldFiles.Contains(f.Id) && _storage.Exists(f.Id)))
                {
                    using (var stream = _storage.OpenRead(file.Id))
                    {
                        var buffer = new byte[CHUNK_SIZE];
                        long position = 0;
                        int read;
                        do
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                            _fileArchiveApi.PutFileChunk(file.Id, buffer.Take(read).ToArray(), position);
                            position += read;
                        } while (read == buffer.Length);
                    }
                    _logger?.Debug($"Uploaded {file.Name}");
                }
            }
        }
    }

    public class DocumentInfo
    {
        public DocumentInfo(string path, string name)
        {
            FilePath = path;
            Name = name;
        }

        public string FilePath { get; }
        public string Name { get; }
    }

    public interface IObjectChangeBuilder
    {
        Guid Id { get; }
        IObjectChangeBuilder SetAttribute(string name, string value);
        IObjectChangeBuilder SetAttribute(string name, long value);
        /// <summary>Starts a new file snapshot; the current one becomes a previous version.</summary>
        IObjectChangeBuilder CreateSnapshot(string reason);
        IObjectChangeBuilder AddFile(DocumentInfo document, IFileStorageProvider storage);
        IObjectChangeBuilder AddAccessRecord(int orgUnitId, AccessLevel accessLevel, DateTime validThrough, bool inheritance, AccessType accessType);
    }

    public interface IModifier
    {
        IObjectChangeBuilder CreateObject(Guid id, Guid parentId, int typeId);
        IObjectChangeBuilder CreateProjectFile(Guid id, Guid parentId, string name);
        IObjectChangeBuilder EditObject(Guid id);
        IObjectChangeBuilder EditObject(INObject obj);
        void AddRelation(Guid sourceId, Guid targetId, RelationType type, string name);
        DChangeset Apply();
    }

    /// <summary>Collects the changes of its builders into one changeset that Apply hands to the backend.</summary>
    public class Modifier : IModifier
    {
        public const string FILE_TYPE_NAME = "File";
        private readonly IBackend _backend;
        private readonly ChangesetDataSource _source;
        private readonly List<ObjectChangeBuilder> _builders = new List<ObjectChangeBuilder>();

        public Modifier(IBackend backend, ChangesetDataSource source = ChangesetDataSource.Pilot)
        {
            _backend = backend;
            _source = source;
        }

        public IObjectChangeBuilder CreateObject(Guid id, Guid parentId, int typeId)
        {
            var builder = new ObjectChangeBuilder(null, new DObject { Id = id, ParentId = parentId, TypeId = typeId });
            _builders.Add(builder);
            return builder;
        }

        public IObjectChangeBuilder CreateProjectFile(Guid id, Guid parentId, string name)
        {
            var type = _backend.GetType(FILE_TYPE_NAME) ?? throw new InvalidOperationException($"No type {FILE_TYPE_NAME}");
            return CreateObject(id, parentId, type.Id).SetAttribute("$Title", name);
        }

        public IObjectChangeBuilder EditObject(Guid id)
        {
            var existing = _builders.FirstOrDefault(b => b.Id == id);
            if (existing != null)
                return existing;
            var obj = _backend.GetObject(id) ?? throw new InvalidOperationException($"Object {id} not found");
            return EditObject(obj);
        }

        public IObjectChangeBuilder EditObject(INObject obj)
        {
            var existing = _builders.FirstOrDefault(b => b.Id == obj.Id);
            if (existing != null)
                return existing;
            var builder = new ObjectChangeBuilder(obj.Dto, obj.Dto.Clone());
            _builders.Add(builder);
            return builder;
        }

        public void AddRelation(Guid sourceId, Guid targetId, RelationType type, string name)
        {
            var source = (ObjectChangeBuilder)EditObject(sourceId);
            source.New.Relations.Add(new DRelation { Id = Guid.NewGuid(), TargetId = targetId, Type = type, Name = name });
        }

        public DChangeset Apply()
        {
            var changeset = new DChangeset { Source = _source, Changes = _builders.Select(b => new DChange(b.Old, b.New)).ToList() };
            _backend.Apply(changeset);
            _builders.Clear();
            return changeset;
        }

        private class ObjectChangeBuilder : IObjectChangeBuilder
        {
            public ObjectChangeBuilder(DObject old, DObject @new)
            {
                Old = old;
                New = @new;
            }

            public DObject Old { get; }
            public DObject New { get; }
            public Guid Id => New.Id;

            public IObjectChangeBuilder SetAttribute(string name, string value)
            {
                New.Attributes[name] = value;
                return this;
            }

            public IObjectChangeBuilder SetAttribute(string name, long value)
            {
                New.Attributes[name] = value;
                return this;
            }

            public IObjectChangeBuilder CreateSnapshot(string reason)
            {
                if (New.ActualFileSnapshot.Files.Count > 0)
                    New.PreviousFileSnapshots.Add(New.ActualFileSnapshot);
                New.ActualFileSnapshot = new DFilesSnapshot { Created = DateTime.UtcNow, Reason = reason };
                return this;
            }

            public IObjectChangeBuilder AddFile(DocumentInfo document, IFileStorageProvider storage)
            {
                var file = new DFile
                {
                    Id = Guid.NewGuid(),
                    Name = Path.GetFileName(document.Name),
                    Size = new FileInfo(document.FilePath).Length,
                    Created = DateTime.UtcNow
                };
                storage.Create(file.Id);
                storage.Put(file.Id, document.FilePath);
                New.ActualFileSnapshot.Files.Add(file);
                return this;
            }

            public IObjectChangeBuilder AddAccessRecord(int orgUnitId, AccessLevel accessLevel, DateTime validThrough, bool inheritance, AccessType accessType)
            {
                New.Access.Add(new DAccessRecord
                {
                    OrgUnitId = orgUnitId,
                    Access = new DAccess { AccessLevel = accessLevel, ValidThrough = validThrough, Inheritance = inheritance, Type = accessType }
                });
                return this;
            }
        }
    }
}
