// Stand-in for the agent's SQLite wrapper (Torritix.Remediation.SQLiteWrapper.*), which is not this
// project's and can't be had: it opens <folder>/<name>.sqlite with sqlite-net and hands on to it.
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    /// <summary>
    /// Opens databases.
    /// </summary>
    public interface ISQLiteDbMgrFactory
    {
        /// <summary>
        /// Opens, or creates, <c>&lt;folder&gt;/&lt;name&gt;.sqlite</c>.
        /// </summary>
        ISQLiteDbMgr CreateInstance(string folder, string name);
    }

    /// <summary>
    /// One open database.
    /// </summary>
    public interface ISQLiteDbMgr
    {
        /// <summary>
        /// True when the database passes SQLite's integrity check; false otherwise, also for a file
        /// that is no database.
        /// </summary>
        bool IntegrityCheck();

        void CloseDb();

        void CreateTable<T>() where T : new();

        List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName);

        /// <summary>
        /// Inserts the row or replaces the one with its primary key; true on success.
        /// </summary>
        bool UpdateOrInsert<T>(T item);

        TableQuery<T> Table<T>() where T : new();

        int DeleteAll<T>();
    }
}

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    /// <summary>
    /// Opens databases with sqlite-net.
    /// </summary>
    public class SQLiteDbMgrFactory : ISQLiteDbMgrFactory
    {
        public ISQLiteDbMgr CreateInstance(string folder, string name)
        {
            return new SQLiteDbMgr(new SQLiteConnection(Path.Combine(folder, name + ".sqlite")));
        }
    }

    /// <summary>
    /// One database open with sqlite-net.
    /// </summary>
    public class SQLiteDbMgr : ISQLiteDbMgr
    {
        private readonly SQLiteConnection Connection;

        public SQLiteDbMgr(SQLiteConnection connection)
        {
            Connection = connection;
        }

        public bool IntegrityCheck()
        {
            try
            {
                return Connection.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public void CloseDb() => Connection.Close();

        public void CreateTable<T>() where T : new() => Connection.CreateTable<T>();

        public List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName) => Connection.GetTableInfo(tableName);

        public bool UpdateOrInsert<T>(T item)
        {
            try
            {
                return Connection.InsertOrReplace(item, typeof(T)) == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public TableQuery<T> Table<T>() where T : new() => Connection.Table<T>();

        public int DeleteAll<T>() => Connection.DeleteAll<T>();
    }
}
