/*
 * Maps the persistable classes onto SQLite by reflection through one shared instance, whose
 * construction runs the schema script. Public reads and writes take the same lock as instance
 * creation, and each opens its own connection. Load builds objects row by row, following reference
 * columns with further queries and decrypting marked values last; Save goes the other way, first
 * inserting referenced objects that have no id, then writing one row. The Find helpers load a
 * whole table and filter it in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Transactions;
using Mono.Data.Sqlite;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.Persistence
{
    /// <summary>
    /// Keeps the persistable objects in the SQLite database in InstallDir, one table for each class and one column
    /// for each property. A property that holds another persistable object is stored as that object's id, in a
    /// column named after the property with "Id" appended. Credentials, and the values of properties and settings
    /// marked IsEncrypted, are stored encrypted for this machine.
    /// </summary>
    public class PersistenceManager
    {
        private const string SchemaFile = "PhomePlugin.sql";
        private static PersistenceManager myInstance;
        private static readonly object myLock = new object();
        private readonly string myConnectionString;

        private PersistenceManager()
        {
            // InstallDir is joined to the file name with no separator added, so it has to end with
            // one.
            myConnectionString = string.Format("Data Source={0}PhomePlugin.db", Settings.GetInstance().InstallDir);
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(PersistenceManager).Assembly.Location), SchemaFile)), connection))
            {
                // The schema script is read from this assembly's directory and runs once per
                // process, when the first GetInstance call builds the instance.
                command.ExecuteNonQuery();
            }
        }

        public static PersistenceManager GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null)
                {
                    myInstance = new PersistenceManager();
                }
                return myInstance;
            }
        }

        public List<T> Get<T>()
        {
            lock (myLock)
            {
                return Load(typeof(T), null).Cast<T>().ToList();
            }
        }

        /// <summary>
        /// Inserts the object when it has no id yet, else updates its row. A referenced object that has no id yet is
        /// saved first.
        /// </summary>
        public void Update<T>(T item)
        {
            lock (myLock)
            {
                Save(item);
            }
        }

        public void Delete<T>(T item)
        {
            lock (myLock)
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = new SqliteCommand(string.Format("DELETE FROM {0} WHERE Id = @Id", typeof(T).Name), connection))
                {
                    // Only this object's row is removed; rows that refer to it keep its id, and
                    // Load then reads that reference as null.
                    command.Parameters.AddWithValue("@Id", GetId(item));
                    command.ExecuteNonQuery();
                }
            }
        }

        public DeviceModel FindDevicModelByName(string name)
        {
            // Loads every device model and returns the first whose name matches exactly, or null
            // when none does.
            return Get<DeviceModel>().Find((DeviceModel model) => { return model.Name == name; });
        }

        /// <summary>
        /// Returns the property of that name that is mapped to the model, or null.
        /// </summary>
        public DeviceProperties GetDeviceModelProperty(DeviceModel model, string name)
        {
            DeviceModelPropertiesMapper mapper = Get<DeviceModelPropertiesMapper>().Find((DeviceModelPropertiesMapper item) =>
            {
                // Mappers with a null model or property are skipped; the model is matched by id,
                // so a separately loaded copy of it still matches.
                return item.DeviceModel != null && item.DeviceModel.Id == model.Id && item.DeviceProperty != null && item.DeviceProperty.Name == name;
            });
            return mapper == null ? null : mapper.DeviceProperty;
        }

        public DeviceModelPropertiesMapper FindDevicePropertyMapper(string modelName)
        {
            return Get<DeviceModelPropertiesMapper>().Find((DeviceModelPropertiesMapper item) => { return item.DeviceModel != null && item.DeviceModel.Name == modelName; });
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(myConnectionString);
            // The database takes part in no ambient transaction: Mono's WCF host leaves one on the thread that opened it.
            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                connection.Open();
            }
            return connection;
        }

        private List<object> Load(Type type, long? id)
        {
            // All rows are copied out and the connection is closed before any object is built, so
            // the nested Load calls for references never run while this reader is open.
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + type.Name + (id.HasValue ? " WHERE Id = @Id" : ""), connection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            List<PropertyInfo> columns = GetColumns(type);
            List<object> items = new List<object>();
            foreach (Dictionary<string, object> row in rows)
            {
                object item = Activator.CreateInstance(type);
                type.GetProperty("Id").SetValue(item, Convert.ToInt64(row["Id"]));
                foreach (PropertyInfo property in columns)
                {
                    // Every public property other than Id needs a column with the derived name; a
                    // missing column makes this lookup throw.
                    object value = row[GetColumnName(property)];
                    if (value is DBNull)
                    {
                        continue;
                    }
                    if (IsReference(property))
                    {
                        // The column holds the other object's id, e.g. DeviceModelId = 3 loads
                        // DeviceModel row 3, which in turn loads its own references; an id with no
                        // row reads as null.
                        property.SetValue(item, Load(property.PropertyType, Convert.ToInt64(value)).FirstOrDefault());
                    }
                    else if (property.PropertyType == typeof(bool))
                    {
                        // Booleans are stored as integers, so any non-zero value reads as true.
                        property.SetValue(item, Convert.ToInt64(value) != 0);
                    }
                    else if (property.PropertyType == typeof(DateTime))
                    {
                        // Dates are stored as round-trip ("o") text; RoundtripKind keeps the UTC,
                        // local or unspecified kind they were written with.
                        property.SetValue(item, DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                    }
                    else
                    {
                        // Other values are converted to the property's type, e.g. SQLite's integer
                        // to a long or text to a string.
                        property.SetValue(item, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                }
                // Decryption runs after all columns are set because IsEncrypted reads the item's
                // own IsEncrypted flag, which may come from a later column; null values stay null.
                foreach (PropertyInfo property in columns.Where((PropertyInfo column) => { return IsEncrypted(item, column) && column.GetValue(item) != null; }))
                {
                    property.SetValue(item, Decrypt((string)property.GetValue(item)));
                }
                items.Add(item);
            }
            return items;
        }

        private void Save(object item)
        {
            Type type = item.GetType();
            List<PropertyInfo> columns = GetColumns(type);
            // A referenced object with no id is saved first, recursively, so its new id can go
            // into this row; one that already has an id is written only as that id, and its own
            // changes are not saved.
            foreach (PropertyInfo property in columns.Where(IsReference))
            {
                object reference = property.GetValue(item);
                if (reference != null && GetId(reference) == 0)
                {
                    Save(reference);
                }
            }
            bool isNew = GetId(item) == 0;
            // For an Asset the insert names ServiceTag, Name and DeviceModelId with parameters
            // @ServiceTag, @Name and @DeviceModel; both lists come from the same columns list, so
            // they stay paired whatever order reflection gives.
            string sql = isNew
                ? string.Format("INSERT INTO {0} ({1}) VALUES ({2}); SELECT last_insert_rowid();", type.Name,
                    string.Join(", ", columns.Select(GetColumnName)), string.Join(", ", columns.Select((PropertyInfo column) => { return "@" + column.Name; })))
                : string.Format("UPDATE {0} SET {1} WHERE Id = @Id", type.Name,
                    string.Join(", ", columns.Select((PropertyInfo column) => { return GetColumnName(column) + " = @" + column.Name; })));
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Id", GetId(item));
                foreach (PropertyInfo property in columns)
                {
                    command.Parameters.AddWithValue("@" + property.Name, ToColumnValue(item, property));
                }
                // For an insert the trailing SELECT returns the new row id, which is written back
                // into Id; an update returns nothing and Id stays as it was.
                object newId = command.ExecuteScalar();
                if (isNew)
                {
                    type.GetProperty("Id").SetValue(item, Convert.ToInt64(newId));
                }
            }
        }

        private static object ToColumnValue(object item, PropertyInfo property)
        {
            object value = property.GetValue(item);
            if (value == null)
            {
                return DBNull.Value;
            }
            if (IsReference(property))
            {
                return GetId(value);
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            // Only string values can be encrypted; for a Credential every column is, so its
            // properties must all stay strings.
            return IsEncrypted(item, property) ? Encrypt((string)value) : value;
        }

        private static List<PropertyInfo> GetColumns(Type type)
        {
            return type.GetProperties().Where((PropertyInfo property) => { return property.Name != "Id"; }).ToList();
        }

        private static bool IsReference(PropertyInfo property)
        {
            // A property counts as a reference when its type is in the namespace of the
            // persistable classes, e.g. Asset.DeviceModel; string, long, bool and DateTime are in
            // System and stay plain columns.
            return property.PropertyType.Namespace == typeof(DeviceModel).Namespace;
        }

        private static string GetColumnName(PropertyInfo property)
        {
            return IsReference(property) ? property.Name + "Id" : property.Name;
        }

        private static long GetId(object item)
        {
            return (long)item.GetType().GetProperty("Id").GetValue(item);
        }

        /// <summary>
        /// Credentials are encrypted whole; a property or setting has its value encrypted when it is marked so.
        /// </summary>
        private static bool IsEncrypted(object item, PropertyInfo property)
        {
            if (item is Credential)
            {
                return true;
            }
            PropertyInfo flag = item.GetType().GetProperty("IsEncrypted");
            // Only a property named Value is encrypted, and only on an item whose IsEncrypted is
            // true, such as an ApplicationSetting or DeviceProperties.
            return property.Name == "Value" && flag != null && (bool)flag.GetValue(item);
        }

        private static string Encrypt(string value)
        {
            // LocalMachine scope ties the ciphertext to this machine rather than to one user, so
            // any account on it can read it back; the bytes are kept as Base64 text.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// A value that can't be decrypted on this machine reads as empty.
        /// </summary>
        private static string Decrypt(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                // A value stored unencrypted, so not valid Base64 or not protected data, also
                // reads as empty.
                return string.Empty;
            }
        }
    }
}
