using System;

namespace PilotFilesListener.Settings
{
    /// <summary>
    /// The XML-serialisable form of the common settings and the load parameters.
    /// </summary>
    [Serializable]
    public class CommonSettings : BimSettingsBase
    {
        /// <summary>
        /// Режим фильтрации загружаемых объектов
        /// </summary>
        public SourceFilesProcessingType SourceFilesProcessingType { get; set; }
    }

    [Serializable]
    public class BimSettingsBase
    {
        /// <summary>
        /// Идентификатор пользователя, инициировавшего загрузку исходных файлов.
        /// </summary>
        public int AuthorId { get; set; }

        /// <summary>
        /// Дата и время UTC, на которые производится загрузка исходных файлов.
        /// </summary>
        public DateTime ChangedDateUtc { get; set; }

        /// <summary>
        /// Идентификатор объекта, загружаемого из DARe.
        /// </summary>
        public Guid SourceObjectId { get; set; }
    }
}
