/*
 * Tests the parts that decide how a file is converted, with no server. An in-memory IBackend holds
 * DObjects built by the tests, and a converter with three settings is used.
 * ConverterSettingsProvider reads each setting from the nearest place that has a value, and writes
 * a new converter descriptor into the global settings object. QueueByObject must run the actions
 * for one object once each, never at the same time. ExternalTasksListenersContainer must refuse
 * tasks that lack required data, naming the missing parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Converters;
using PilotFilesListener.ExternalTasks;
using PilotFilesListener.Settings;
using Xunit;

namespace PilotFilesListener.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// In-memory backend: objects are kept by id, and only the Project, Folder and
        /// bim_coordinationModel types are known.
        /// </summary>
        private class Backend : IBackend
        {
            public readonly Dictionary<Guid, DObject> Objects = new Dictionary<Guid, DObject>();
            private readonly List<DType> _types = new List<DType>
            {
                new DType { Id = 1, Name = "Project", IsProject = true }, new DType { Id = 2, Name = "Folder" },
                new DType { Id = 5, Name = "bim_coordinationModel" }
            };

            /// <summary>
            /// Attribute values are wrapped in the Setting XML form the provider parses. The new
            /// object is listed among its parent's Children only when the parent is already stored.
            /// </summary>
            public DObject Add(Guid parentId, int typeId, params (string, string)[] attributes)
            {
                var obj = new DObject { Id = Guid.NewGuid(), ParentId = parentId, TypeId = typeId };
                foreach (var (name, value) in attributes)
                    obj.Attributes[name] = $"<Setting><SettingsValue>{value}</SettingsValue></Setting>";
                Objects[obj.Id] = obj;
                if (Objects.TryGetValue(parentId, out var parent))
                    parent.Children.Add(new DChild { ObjectId = obj.Id, TypeId = typeId });
                return obj;
            }

            public INObject GetObject(Guid id) => Objects.GetValueOrDefault(id);
            /// <summary>
            /// First throws when the name is unknown, while the id lookup gives null.
            /// </summary>
            public INType GetType(string name) => _types.First(t => t.Name == name);
            public INType GetType(int id) => _types.FirstOrDefault(t => t.Id == id);
            /// <summary>
            /// Applying a changeset stores each new object version under its id, replacing the old
            /// one.
            /// </summary>
            public void Apply(DChangeset changeset) => changeset.Changes.ForEach(c => Objects[c.New.Id] = c.New);

            /// <summary>
            /// Built like any folder, then moved from its random id to Constants.SettingsObjectId,
            /// so the provider finds it as the global settings.
            /// </summary>
            public DObject AddGlobal(params (string, string)[] attributes)
            {
                var global = Add(Guid.Empty, 2, attributes);
                Objects.Remove(global.Id);
                global.Id = Constants.SettingsObjectId;
                return Objects[global.Id] = global;
            }
        }

        /// <summary>
        /// Offers three settings, Level, Scale and Detail, stored under dwg_-prefixed attributes.
        /// Convert always returns null, since only the settings matter here.
        /// </summary>
        private class Converter : ICadFarmConverter
        {
            public string Name => "settings";
            public bool IsActive { get; set; }
            public IEnumerable<DRule> Rules => new[] { new DRule { Id = Guid.NewGuid(), ChangeType = ChangeType.Add, FileExtension = ".dwg" } };
            public IEnumerable<ConverterSettingDescriptor> Settings =>
                new[] { "Level", "Scale", "Detail" }.Select(n => new ConverterSettingDescriptor { Name = n });
            public void Initialize() { }
            public string Convert(ConverterRequest request) => null;
            public void Dispose() { }
        }

        [Fact]
        public void EachSettingComesFromModelPartThenCoordinationModelThenGlobal()
        {
            var backend = new Backend();
            backend.AddGlobal(("dwg_Level", "g1"), ("dwg_Scale", "g2"), ("dwg_Detail", "g3"));
            var project = backend.Add(Guid.Empty, 1);
            backend.Add(project.Id, 5, ("dwg_Scale", "c2"), ("dwg_Detail", "c3"));
            var folder = backend.Add(project.Id, 2);
            var modelPart = backend.Add(folder.Id, 2, ("dwg_Detail", "m3"));
            // Level is set raw to an empty string. The expected g1 shows that an empty value on
            // the model part counts as unset.
            modelPart.Attributes["dwg_Level"] = "";
            var link = backend.Add(folder.Id, 2);
            link.Relations.Add(new DRelation { Id = Guid.NewGuid(), TargetId = modelPart.Id, Type = RelationType.CrossReference });
            var file = backend.Add(folder.Id, 2);
            file.Attributes["$Title"] = "plan.dwg";
            // The file reaches the model part in two hops: an Ancestor relation to the link, then
            // a CrossReference from the link. The coordination model sits under the same project.
            file.Relations.Add(new DRelation { Id = Guid.NewGuid(), TargetId = link.Id, Type = RelationType.Ancestor });

            var settings = new ConverterSettingsProvider(backend).ReadSettings(file, new Converter());

            // Traced: Level is empty on the model part and absent on the coordination model, so it
            // comes from global g1. Scale comes from the coordination model (c2). Detail comes
            // from the model part (m3), which is also reported as the source.
            Assert.Equal("g1", settings.SettingsValues["Level"]);
            Assert.Equal("c2", settings.SettingsValues["Scale"]);
            Assert.Equal("m3", settings.SettingsValues["Detail"]);
            Assert.Equal(modelPart.Id, settings.SettingsSource);
        }

        [Fact]
        public void ANewConverterDescriptorAddsItsSettingsAndKeepsTheValuesSet()
        {
            var backend = new Backend();
            backend.AddGlobal(("dwg_Level", "g1")).Attributes["dwg_converter_config"] = "an older descriptor";

            // The descriptor differs from the stored one, so it is rewritten. The value already
            // set (g1) is kept, and the new Scale setting is added as an empty string.
            new ConverterSettingsProvider(backend).InitGlobalSettings(new Converter());

            var global = backend.Objects[Constants.SettingsObjectId];
            Assert.Contains("<Name>Scale</Name>", global.Attributes["dwg_converter_config"].StrValue);
            Assert.Contains("g1", global.Attributes["dwg_Level"].StrValue);
            Assert.Equal("", global.Attributes["dwg_Scale"].StrValue);
        }

        [Fact]
        public void ActionsForOneObjectRunOnceEachAndOneAfterAnother()
        {
            var queue = new QueueByObject();
            var id = Guid.NewGuid();
            int running = 0, overlaps = 0, runs = 0;
            const int count = 20000;
            // All 20000 actions use one object id, and each runs from a parallel loop. The running
            // counter goes above one only if two actions overlap.
            Parallel.For(0, count, _ => queue.Enqueue(id, () =>
            {
                if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlaps);
                Interlocked.Increment(ref runs);
                Interlocked.Decrement(ref running);
            }));

            SpinWait.SpinUntil(() => Volatile.Read(ref runs) >= count, TimeSpan.FromSeconds(20));
            // After every run is counted, a short pause lets any extra run show up, so the check
            // catches both missing and duplicated runs.
            Thread.Sleep(500);
            Assert.Equal((count, 0), (runs, overlaps));
        }

        [Fact]
        public async Task ExternalTasksWithoutTheirDataAreRefused()
        {
            // Null dependencies suffice because each task here must be refused by its checks
            // before anything else happens.
            var container = new ExternalTasksListenersContainer(null, null);
            byte[] Data(BimExternalTaskType type) => ProtoSerializer.Serialize(new FileProcessInitTaskData { ExternalTaskType = type });

            // Checks in order. A task with no TaskData fails on TaskData. With data but no
            // ObjectId, it fails on ObjectId. InitServerOperation also needs an OperationId. An
            // undefined task type gives ArgumentOutOfRangeException.
            var noData = await Assert.ThrowsAsync<ArgumentNullException>(() => container.ProcessExternalTaskAsync(new DExternalTask { Id = Guid.NewGuid() }));
            Assert.Equal("TaskData", noData.ParamName);
            var noObject = await Assert.ThrowsAsync<ArgumentNullException>(() => container.ProcessExternalTaskAsync(
                new DExternalTask { Id = Guid.NewGuid(), TaskData = Data(BimExternalTaskType.InitFileProcess) }));
            Assert.Equal("ObjectId", noObject.ParamName);
            var noOperation = await Assert.ThrowsAsync<ArgumentNullException>(() => container.ProcessExternalTaskAsync(
                new DExternalTask { Id = Guid.NewGuid(), ObjectId = Guid.NewGuid(), TaskData = Data(BimExternalTaskType.InitServerOperation) }));
            Assert.Equal("OperationId", noOperation.ParamName);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => container.ProcessExternalTaskAsync(
                new DExternalTask { Id = Guid.NewGuid(), ObjectId = Guid.NewGuid(), TaskData = Data((BimExternalTaskType)42) }));
        }
    }
}
