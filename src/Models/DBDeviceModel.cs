/*
 * Persists paired devices as rows of a SQLite table named after the class, keyed by an
 * auto-incremented local Id. Besides identity and versions, each row carries sync state:
 * timestamps, whether it came from or is activated on the backend, and pending delete or patch
 * flags.
 */
using System;
using SQLite;

namespace Quavefen.Models
{
    [Table(nameof(DBDeviceModel))]
    public class DBDeviceModel
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int UserID { get; set; }

        public string SerialNumber { get; set; }
        public string Uuid { get; set; }
        public string SkuCode { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }

        public string ManufacturerName { get; set; }

        public Guid GuidId { get; set; }

        public DateTime LastSynced { get; set; }
        public DateTime LastUsed { get; set; }

        public bool IsBackendActivated { get; set; }
        public bool IsPaired { get; set; }
        public bool IsFromBackend { get; set; }
        public string LastConsumptionEventsSynced { get; set; }
        public bool ToBeDeletedFromBackend { get; set; }
        public bool ToBePatchedFromBackend { get; set; }
    }
}
