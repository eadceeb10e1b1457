/*
 * Persists consumption events as rows of a SQLite table named after the class, keyed by an
 * auto-incremented local Id; JsonDBConsumptionEventModel wraps a list of these rows.
 */
using System.Collections.Generic;
using SQLite;

namespace Quavefen.Models
{
    [Table(nameof(DBConsumptionEventModel))]
    public class DBConsumptionEventModel
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int UserID { get; set; }

        public string SonicID { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string Timestamp { get; set; }
        public int Duration { get; set; }
        public bool IsBackendSynchronized { get; set; }
        public string BackendID { get; set; }

        /// <summary>
        /// Not a table column, so SQLite never stores or loads it and it must be filled in memory.
        /// </summary>
        [Ignore]
        public DBSonicModel SonicModel { get; set; }
    }

    public class JsonDBConsumptionEventModel
    {
        public List<DBConsumptionEventModel> DBConsumptionEventModels { get; set; }
    }
}
