/*
 * Maps each entity class to the table of the same name, and its writable properties to columns.
 * Property setters record values in the entity's assigned dictionary through Set, and getters read
 * them back through Get, so the dictionary both holds the data and marks which columns were
 * touched. ExecCommand reads that dictionary to build insert and update statements naming only
 * assigned columns, and it sends every assigned value as an @-prefixed parameter through
 * Connection. Loading goes the other way: Load pushes row values through the property setters, so
 * every loaded column also counts as assigned and is written back by a later Update.
 */
using ICON.Provider;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ICON.Database
{
    // A row of the table that has the class's name; its first property is the key.
    // Only the properties that were assigned are written by Insert and Update.
    public abstract class Entity
    {
        /// <summary>
        /// Keyed by property name as supplied by CallerMemberName. An entry exists once a setter
        /// has run, even with null. Insert, Update and Parameters treat the presence of the key,
        /// not its value, as the sign to write the column.
        /// </summary>
        internal readonly Dictionary<string, object> assigned = new Dictionary<string, object>();

        protected Entity()
        {
        }

        /// <summary>
        /// Loads one row by key, where the key column is the first writable property, and Load then
        /// sets each matching property through its setter. If no row matches, Rows[0] throws and
        /// the constructor fails.
        /// </summary>
        protected Entity(Connection conn, string id)
        {
            ParameterCollection parameters = new ParameterCollection();
            parameters.AddWithValue("@id", id);
            // For Master_Printer this becomes select * from Master_Printer where Id = @id, because
            // GetType() gives the derived class even though the call is made in the base.
            DataTable table = conn.ExecuteQuery("select * from " + GetType().Name + " where " + ExecCommand.Columns[0].Name + " = @id", parameters);
            ExecCommand.Load(table.Rows[0]);
        }

        [JsonIgnore]
        public ExecCommand ExecCommand
        {
            // A fresh ExecCommand is built on every access. It keeps only a reference to this
            // entity, so it sees the assigned values current at the time it is used. JsonIgnore
            // keeps it out of serialized output.
            get { return new ExecCommand(this); }
        }

        /// <summary>
        /// An unassigned property gives default(T): null for strings and DateTime?, 0 for
        /// Master_VINNO.PrintCount and false for Sys_FileAttach.IsTemp.
        /// </summary>
        protected T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            return assigned.TryGetValue(name, out value) ? (T)value : default(T);
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            // Overwrites any earlier value, so setting a property twice leaves one entry and one
            // parameter.
            assigned[name] = value;
        }
    }

    public class ExecCommand
    {
        private readonly Entity entity;

        public ExecCommand(Entity entity)
        {
            this.entity = entity;
        }

        internal PropertyInfo[] Columns
        {
            // Only properties with a setter count, which leaves out the get-only ExecCommand. The
            // position in this array decides the key, because Update and the loading constructor
            // take element 0.
            get { return entity.GetType().GetProperties().Where(p => p.CanWrite).ToArray(); }
        }

        public int Insert(Connection conn)
        {
            // Example: a new Master_Printer with only Id and Name set gives insert into
            // Master_Printer (Id, Name) values (@Id, @Name). The other five columns are not named
            // and are left to the table's defaults.
            IEnumerable<string> names = Columns.Select(p => p.Name).Where(entity.assigned.ContainsKey);
            string sql = "insert into " + entity.GetType().Name + " (" + string.Join(", ", names) + ") values (" + string.Join(", ", names.Select(n => "@" + n)) + ")";
            return conn.ExecuteCommand(sql, Parameters());
        }

        public int Update(Connection conn)
        {
            // The key is excluded from the set list but must be assigned, because its @-parameter
            // comes from the same assigned values. Example: a Sys_Config with Id and Value set
            // gives update Sys_Config set Value = @Value where Id = @Id, which leaves Description
            // untouched.
            string key = Columns[0].Name;
            IEnumerable<string> names = Columns.Skip(1).Select(p => p.Name).Where(entity.assigned.ContainsKey);
            string sql = "update " + entity.GetType().Name + " set " + string.Join(", ", names.Select(n => n + " = @" + n)) + " where " + key + " = @" + key;
            return conn.ExecuteCommand(sql, Parameters());
        }

        public void Load(DataRow row)
        {
            // Columns the entity lacks, and properties the row lacks, are both skipped. A select
            // of some columns, or one with extra joined columns, therefore loads the overlap
            // without error.
            foreach (PropertyInfo property in Columns.Where(p => row.Table.Columns.Contains(p.Name)))
            {
                // DBNull becomes null before SetValue, so nullable properties read back as null.
                // Each value goes through the property's setter and so lands in assigned.
                property.SetValue(entity, row[property.Name] == DBNull.Value ? null : row[property.Name]);
            }
        }

        private ParameterCollection Parameters()
        {
            // Builds one parameter per assigned entry, including the key that Update uses in its
            // where clause. Connection.CreateCommand later turns null values into DBNull.
            ParameterCollection parameters = new ParameterCollection();
            foreach (KeyValuePair<string, object> item in entity.assigned)
            {
                parameters.AddWithValue("@" + item.Key, item.Value);
            }
            return parameters;
        }
    }

    public class EcoSticker : Entity
    {
        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string VCId { get { return Get<string>(); } set { Set(value); } }
        public string Brand { get { return Get<string>(); } set { Set(value); } }
        public string VINNO { get { return Get<string>(); } set { Set(value); } }
        public string Model { get { return Get<string>(); } set { Set(value); } }
        public string Grade { get { return Get<string>(); } set { Set(value); } }
        public string CompanyInfo { get { return Get<string>(); } set { Set(value); } }
        public string CarId { get { return Get<string>(); } set { Set(value); } }
        public string Img_Thumnail { get { return Get<string>(); } set { Set(value); } }
        public string Img_Picture { get { return Get<string>(); } set { Set(value); } }
        public string Stk_Picture { get { return Get<string>(); } set { Set(value); } }
        public string Stk_Pdf { get { return Get<string>(); } set { Set(value); } }
        public string Privatekey { get { return Get<string>(); } set { Set(value); } }
        public string Status { get { return Get<string>(); } set { Set(value); } }
        public string CreateBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? CreateDate { get { return Get<DateTime?>(); } set { Set(value); } }
        public string ModifyBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? ModifyDate { get { return Get<DateTime?>(); } set { Set(value); } }
    }

    public class Sys_FileAttach : Entity
    {
        public string ID { get { return Get<string>(); } set { Set(value); } }
        public string RefId { get { return Get<string>(); } set { Set(value); } }
        public bool IsTemp { get { return Get<bool>(); } set { Set(value); } }
        public string FileData { get { return Get<string>(); } set { Set(value); } }
        public string FileDescription { get { return Get<string>(); } set { Set(value); } }
    }

    public class Master_VC : Entity
    {
        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string Status { get { return Get<string>(); } set { Set(value); } }
    }

    public class Master_VINNO : Entity
    {
        /// <summary>
        /// With only the loading constructor, Master_VINNO cannot be created empty with new.
        /// Entities that declare no constructor get only the implicit parameterless one and cannot
        /// be loaded by id this way.
        /// </summary>
        public Master_VINNO(Connection conn, string id) : base(conn, id)
        {
        }

        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string VCId { get { return Get<string>(); } set { Set(value); } }
        public string VINNO { get { return Get<string>(); } set { Set(value); } }
        public string Status { get { return Get<string>(); } set { Set(value); } }
        public string StickerRef { get { return Get<string>(); } set { Set(value); } }
        public string StorageMethod { get { return Get<string>(); } set { Set(value); } }
        public int PrintCount { get { return Get<int>(); } set { Set(value); } }
    }

    public class Master_Printer : Entity
    {
        public Master_Printer()
        {
        }

        public Master_Printer(Connection conn, string id) : base(conn, id)
        {
        }

        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string Name { get { return Get<string>(); } set { Set(value); } }
        public string Status { get { return Get<string>(); } set { Set(value); } }
        public string CreateBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? CreateDate { get { return Get<DateTime?>(); } set { Set(value); } }
        public string ModifyBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? ModifyDate { get { return Get<DateTime?>(); } set { Set(value); } }
    }

    public class Master_User : Entity
    {
        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string Name { get { return Get<string>(); } set { Set(value); } }
        public string Username { get { return Get<string>(); } set { Set(value); } }
        public string Password { get { return Get<string>(); } set { Set(value); } }
        public string Tel { get { return Get<string>(); } set { Set(value); } }
        public string Status { get { return Get<string>(); } set { Set(value); } }
        public string CreateBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? CreateDate { get { return Get<DateTime?>(); } set { Set(value); } }
        public string MidifyBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? ModifyDate { get { return Get<DateTime?>(); } set { Set(value); } }
    }

    public class Mapping_RoleUser : Entity
    {
        public string UserId { get { return Get<string>(); } set { Set(value); } }
        public string RoleId { get { return Get<string>(); } set { Set(value); } }
    }

    public class Log_Print : Entity
    {
        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string VINNo { get { return Get<string>(); } set { Set(value); } }
        public string PrinterName { get { return Get<string>(); } set { Set(value); } }
        public string PrintBy { get { return Get<string>(); } set { Set(value); } }
        public DateTime? PrintDate { get { return Get<DateTime?>(); } set { Set(value); } }
        public string Remark { get { return Get<string>(); } set { Set(value); } }
    }

    public class Sys_Config : Entity
    {
        public Sys_Config()
        {
        }

        public Sys_Config(Connection conn, string id) : base(conn, id)
        {
        }

        public string Id { get { return Get<string>(); } set { Set(value); } }
        public string Value { get { return Get<string>(); } set { Set(value); } }
        public string Description { get { return Get<string>(); } set { Set(value); } }
    }
}
