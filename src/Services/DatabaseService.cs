/*
 * Stores devices, sonics and consumption events in a local SQLite database through sqlite-net. The
 * constructor opens the connection and creates the three tables, so every query can rely on them
 * existing. Each Save method inserts a model whose Id is 0 and otherwise updates the row with that
 * Id. Queries filter by user ID and by boolean flag columns such as ToBeDeletedFromBackend,
 * IsBackendActivated and IsBackendUpdated. The consumption-event queries select events by the
 * calendar day or month of their Unix-second timestamps.
 */
using Quavefen.Models;
using SQLite;
using System;
using System.Collections.Generic;

namespace Quavefen.Services
{
    /// <summary>
    /// Synchronous wrapper over one SQLite connection; every method blocks the calling thread.
    /// </summary>
    public class DatabaseService
    {
        #region Variables
        /// <summary>
        /// The single connection: it is opened once in the constructor, used by every method, and
        /// closed by none of them.
        /// </summary>
        SQLiteConnection _database;
        #endregion

        #region Constructor

        public DatabaseService()
        {
            // The third argument is sqlite-net's storeDateTimeAsTicks, so any DateTime column is
            // saved as .NET ticks rather than as text.
            _database = new SQLiteConnection(Constants.databasePath, Constants.flags, true);
            // CreateTable creates each table only when it is absent and leaves existing rows in
            // place, so constructing the service again keeps stored data.
            _database.CreateTable<DBDeviceModel>();
            _database.CreateTable<DBSonicModel>();
            _database.CreateTable<DBConsumptionEventModel>();
        }
        #endregion

        #region Device

        /// <summary>
        /// Get all device data by user.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBDeviceModel> GetAllDBDeviceModelsByUser(int userID)
        {
            // The ? placeholders are filled in order from the following arguments. Every Query
            // call in this class binds its values this way rather than building SQL text.
            return _database.Query<DBDeviceModel>("SELECT * FROM DBDeviceModel WHERE UserID = ?", userID);
        }

        /// <summary>
        /// Get all devices to be deleted by user.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBDeviceModel> GetAllDBDeviceModelsToDeletedByUser(int userID)
        {
            // Rows flagged for backend deletion stay in the table until removed with
            // DeleteDBDeviceModel.
            return _database.Query<DBDeviceModel>("SELECT * FROM DBDeviceModel WHERE UserID = ? AND ToBeDeletedFromBackend = ?", userID, true);
        }

          /// <summary>
        /// Get all devices to be patched by user.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBDeviceModel> GetAllDBDeviceModelsToPatchedByUser(int userID)
        {
            // sqlite-net binds true as 1, which matches how it stores bool columns, so only rows
            // whose flag is 1 are returned.
            return _database.Query<DBDeviceModel>("SELECT * FROM DBDeviceModel WHERE UserID = ? AND ToBePatchedFromBackend = ?", userID, true);
        }

        /// <summary>
        /// Get devices by serial number 
        /// </summary>
        /// <param name="userID">UserID</param>
        /// <param name="serialNumber">serialNumber</param>
        public DBDeviceModel GetDBDeviceModelBySerialNumberAndUser(int userID, string serialNumber)
        {
            // sqlite-net turns the lambda into a WHERE clause. FirstOrDefault returns null when
            // nothing matches; with several matches, the row returned is whichever SQLite yields
            // first, since no ORDER BY is applied.
            return _database.Table<DBDeviceModel>().Where(i => i.SerialNumber == serialNumber && i.UserID == userID).FirstOrDefault();
        }

        /// <summary>
        /// Get devices by serial number 
        /// </summary>
        /// <param name="serialNumber">serialNumber</param>
        public DBDeviceModel GetDBDeviceModelBySerialNumber(string serialNumber)
        {
            // Matches across all users, unlike the method above; a serial number stored for two
            // users returns only one of their rows.
            return _database.Table<DBDeviceModel>().Where(i => i.SerialNumber == serialNumber).FirstOrDefault();
        }

        /// <summary>
        /// Save device model to Database.
        /// </summary>
        /// <param name="dBDeviceModel">Device</param>
        public int SaveDBDeviceModel(DBDeviceModel dBDeviceModel)
        {
            // Id 0 means the object was never inserted. Both calls return the number of rows
            // written. Update writes nothing and returns 0 when no row has this Id, so a model
            // whose row was deleted is not re-created here.
            if (dBDeviceModel.Id != 0)
            {
                return _database.Update(dBDeviceModel);
            }
            else
            {
                return _database.Insert(dBDeviceModel);
            }
        }

        /// <summary>
        /// Delete device model from Database.
        /// </summary>
        /// <param name="dBDeviceModel">Device</param>
        public int DeleteDBDeviceModel(DBDeviceModel dBDeviceModel)
        {
            // Deletes by primary key alone and ignores the other fields; it returns 0 when no row
            // has that key.
            return _database.Delete(dBDeviceModel);
        }

        #endregion

        #region Sonic

        /// <summary>
        /// Save sonic model to Database.
        /// </summary>
        /// <param name="dbSonicModel">Sonic</param>
        public int SaveDBSonicModel(DBSonicModel dbSonicModel)
        {
            // Same insert-or-update rule as SaveDBDeviceModel.
            if (dbSonicModel.Id != 0)
            {
                return _database.Update(dbSonicModel);
            }
            else
            {
                return _database.Insert(dbSonicModel);
            }
        }

        /// <summary>
        /// Get all DBSonicModel by user
        /// </summary>
        /// <param name="userID">User</param>
        public List<DBSonicModel> GetAllDBSonicModelsByUser(int userID)
        {
            // Includes rows flagged for deletion; GetAllDBSonicModelsByUserNotToBeDeleted leaves
            // them out.
            return _database.Query<DBSonicModel>("SELECT * FROM DBSonicModel WHERE UserID=?", userID);

        }

        /// <summary>
        /// Get all DBSonicModel by user not to be deleted. User.
        /// </summary>
        /// <param name="userID">User</param>
        public List<DBSonicModel> GetAllDBSonicModelsByUserNotToBeDeleted(int userID)
        {
            // Passing false selects only rows whose flag is stored as 0.
            return _database.Query<DBSonicModel>("SELECT * FROM DBSonicModel WHERE UserID=? AND ToBeDeletedFromBackend = ?", userID, false);
        }

        /// <summary>
        /// Get all DBSonicModel by user And not backend activated.
        /// </summary>
        /// <param name="userID">User</param>
        public List<DBSonicModel> GetAllDBSonicModelsByUserAndNotBackendActivated(int userID)
        {
            return _database.Query<DBSonicModel>("SELECT * FROM DBSonicModel WHERE UserID = ? AND IsBackendActivated = ?", userID, false);

        }

        /// <summary>
        /// Get all DBSonicModel by user And not updated on the backend.
        /// </summary>
        /// <param name="userID">User</param>
        public List<DBSonicModel> GetAllDBSonicModelsByUserAndNotUpdated(int userID)
        {
            // A row stays in this result until it is saved again with IsBackendUpdated set to
            // true.
            return _database.Query<DBSonicModel>("SELECT * FROM DBSonicModel WHERE UserID = ? AND IsBackendUpdated = ?", userID, false);

        }

        /// <summary>
        /// Get DBSonicModel by sonicID
        /// </summary>
        /// <param name="sonicID">SonicID</param>
        public DBSonicModel GetDBSonicModelBySonicID(string sonicID)
        {
            // Not filtered by user; GetDBSonicModelBySonicIDAndUser should be used when the same
            // sonic ID may exist for more than one user.
            return _database.Table<DBSonicModel>().Where(i => i.SonicID == sonicID).FirstOrDefault();
        }

        /// <summary>
        /// Get all sonic models to be deleted by user.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBSonicModel> GetAllDBSonicModelsToDeletedByUser(int userID)
        {
            return _database.Query<DBSonicModel>("SELECT * FROM DBSonicModel WHERE UserID = ? AND ToBeDeletedFromBackend = ?", userID, true);
        }

        /// <summary>
        /// Delete Sonic model from Database.
        /// </summary>
        /// <param name="dBSonicModel">Sonic</param>
        public int DeleteDBSonicModel(DBSonicModel dBSonicModel)
        {
            // Removes only the local row, matched by primary key.
            return _database.Delete(dBSonicModel);
        }

        /// <summary>
        /// Get Sonic model by sonicID and userID 
        /// </summary>
        /// <param name="userID">UserID</param>
        /// <param name="sonicID">sonicID</param>
        public DBSonicModel GetDBSonicModelBySonicIDAndUser(int userID, string sonicID)
        {
            // Like GetDBSonicModelBySonicID but limited to one user; it returns null when that
            // user has no such sonic.
            return _database.Table<DBSonicModel>().Where(i => i.SonicID == sonicID && i.UserID == userID).FirstOrDefault();
        }

        #endregion

        #region Consumption Events

        /// <summary>
        /// Get all consumption events by user.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBConsumptionEventModel> GetAllDBConsumptionEventModelsByUser(int userID)
        {
            // Every event of the user, whatever its sync flag or time.
            return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE UserID = ?", userID);
        }

        /// <summary>
        /// Get all consumption events By UserID and not backend synchronized.
        /// </summary>
        /// <param name="userID">UserID</param>
        public List<DBConsumptionEventModel> GetAllDBConsumptionEventModelsByUserAndNotBackendSynchronised(int userID)
        {
            // An event drops out of this list once it is saved through SaveDBConsumptionEventModel
            // with IsBackendSynchronized set to true.
            return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE UserID = ? And IsBackendSynchronized = ?", userID, false);
        }

        /// <summary>
        /// Get all consumption events by sonicID.
        /// </summary>
        /// <param name="sonicID">SonicID</param>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsBySonicID(string sonicID)
        {
            // Covers all users and devices for this sonic.
            return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE SonicID = ?", sonicID);
        }

        /// <summary>
        /// Save consumption event model to Database.
        /// </summary>
        /// <param name="dbConsumptionEventModel">Consumption event</param>
        public int SaveDBConsumptionEventModel(DBConsumptionEventModel dbConsumptionEventModel)
        {
            // Same insert-or-update rule as the other Save methods.
            if (dbConsumptionEventModel.Id != 0)
            {
                return _database.Update(dbConsumptionEventModel);
            }
            else
            {
                return _database.Insert(dbConsumptionEventModel);
            }
        }

        /// <summary>
        /// All four values must match exactly. Timestamp is compared as text, so "100" and "0100"
        /// are different values even though both read as the same second.
        /// </summary>
        public DBConsumptionEventModel GetDBConsumptionEventModelBySonicIDTimestampDurationUserID(string sonicID, string timestamp, int duration, int userID)
        {
            return _database.Table<DBConsumptionEventModel>().Where(i => i.SonicID == sonicID && i.Timestamp == timestamp && i.Duration == duration && i.UserID == userID).FirstOrDefault();
        }

        /// <summary>
        /// Returns the user's events whose Timestamp, read as Unix seconds, falls on the calendar
        /// day of dateTime.
        /// </summary>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByTimeUser(DateTime dateTime, int userId)
        {
            // strftime with 'unixepoch' works in UTC, so days split at UTC midnight. Only the
            // year, month and day of dateTime are used; its time and Kind play no part. Both sides
            // are zero-padded text, so month 3 is compared as "03" against "03".
            return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND strftime('%d', Timestamp, 'unixepoch') = ? AND UserID=?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), dateTime.ToString("dd"), userId);
        }

        /// <summary>
        /// Same as the day query without the day term, so every event in the month of dateTime
        /// matches.
        /// </summary>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByMonthUser(DateTime dateTime, int userId)
        {
            return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND UserID=?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), userId);
        }

        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByTimeDeviceSerialNumberUser(DateTime dateTime, string deviceSerialNumber, int userId)
        {
            // A null or empty serial number, or the localized all-devices label, removes the
            // device filter. The label is compared with the resource string for the current UI
            // culture.
            if (string.IsNullOrEmpty(deviceSerialNumber) || deviceSerialNumber == Resources.AppResources.SegmentedBarControlDevicesAll)
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND strftime('%d', Timestamp, 'unixepoch') = ? AND UserID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), dateTime.ToString("dd"), userId);
            }
            else
            {
                // DeviceSerialNumber must equal the given text exactly, and under SQLite's default
                // collation the comparison is case-sensitive.
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND strftime('%d', Timestamp, 'unixepoch') = ? AND DeviceSerialNumber = ? AND UserID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), dateTime.ToString("dd"), deviceSerialNumber, userId);
            }
        }

        /// <summary>
        /// Adds a SonicID filter to the day query above; the all-devices rule is the same.
        /// </summary>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByTimeDeviceSerialNumberUserSonic(DateTime dateTime, string deviceSerialNumber, int userID, string sonicID)
        {
            if (string.IsNullOrEmpty(deviceSerialNumber) || deviceSerialNumber == Resources.AppResources.SegmentedBarControlDevicesAll)
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND strftime('%d', Timestamp, 'unixepoch') = ? AND UserID = ? AND SonicID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), dateTime.ToString("dd"), userID, sonicID);
            }
            else
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND strftime('%d', Timestamp, 'unixepoch') = ? AND DeviceSerialNumber = ? AND UserID = ? AND SonicID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), dateTime.ToString("dd"), deviceSerialNumber, userID, sonicID);
            }
        }

        /// <summary>
        /// Month version of the device-filtered query: the day term is dropped and the same
        /// all-devices rule applies.
        /// </summary>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByMonthDeviceSerialNumberUser(DateTime dateTime, string deviceSerialNumber, int userID)
        {
            if (string.IsNullOrEmpty(deviceSerialNumber) || deviceSerialNumber == Resources.AppResources.SegmentedBarControlDevicesAll)
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND UserID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), userID);
            }
            else
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND DeviceSerialNumber = ? AND UserID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), deviceSerialNumber, userID);
            }
        }

        /// <summary>
        /// Month query filtered by device, user and sonic, with the same all-devices rule.
        /// </summary>
        public List<DBConsumptionEventModel> GetDBConsumptionEventModelsByMonthDeviceSerialNumberUserSonic(DateTime dateTime, string deviceSerialNumber, int userID, string sonicID)
        {
            if (string.IsNullOrEmpty(deviceSerialNumber) || deviceSerialNumber == Resources.AppResources.SegmentedBarControlDevicesAll)
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND UserID = ? AND SonicID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), userID, sonicID);
            }
            else
            {
                return _database.Query<DBConsumptionEventModel>("SELECT * FROM DBConsumptionEventModel WHERE strftime('%Y', Timestamp, 'unixepoch') = ? AND strftime('%m', Timestamp, 'unixepoch') = ? AND DeviceSerialNumber = ? AND UserID = ? AND SonicID = ?", dateTime.ToString("yyyy"), dateTime.ToString("MM"), deviceSerialNumber, userID, sonicID);
            }
        }
        #endregion
    }
}
