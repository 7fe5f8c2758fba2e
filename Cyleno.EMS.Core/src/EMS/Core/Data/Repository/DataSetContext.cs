/*
 * Holds the in-memory EMDataSet that the repositories share, and moves it to and from an XML file.
 * Callers name the file through Configure().File(...); Save and Load then go through
 * Configuration.DbFile, which writes or reads the dataset as UTF-8 XML. AcceptChanges and
 * RejectChanges commit or undo pending row edits in memory only. Lock gives callers one object to
 * synchronize on around dataset access. GetDefaulContextContent separately produces the XML text
 * of a starting database.
 */
using System;
using System.IO;
using Cyleno.EMS.Core.Upgrade;
using Cyleno.EMS.Database;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class DataSetContext : IDbContext
    {
        private EMDataSet _dataSet;
        private Configuration _config;

        /// <summary>
        /// Builds the XML of a fresh database holding a group with ID 0 named "Default Monitoring
        /// Group" and a DbSettings row with the product's major and minor version; for a product
        /// version 4.1.x the stored version is "4.1".
        /// </summary>
        public static string GetDefaulContextContent()
        {
            var outputStream = new MemoryStream();
            var reader = new StreamReader(outputStream);
            using (var ds = new EMDataSet())
            {
                using (var r = new DataSetDataRow(ds.MonitoringGroup.NewRow()))
                {
                    r["ID"] = 0;
                    r["Name"] = "Default Monitoring Group";
                }

                using (var dbVersionRecord = new DataSetDataRow(ds.DbSettings.NewRow()))
                {
                    var curVersion = new Version(Branding.Instance.ProductVersion.Major, Branding.Instance.ProductVersion.Minor);
                    dbVersionRecord["Version"] = curVersion.ToString();
                }
                ds.WriteXml(outputStream);
            }
            // The position must be rewound because WriteXml leaves it at the end, and the reader
            // would otherwise return an empty string.
            outputStream.Position = 0;
            return reader.ReadToEnd();
        }
        
        // Limiting multithread access to the DataSet
        private readonly object _lock = new object();

        public DataSetContext()
        {
            _dataSet = new EMDataSet();
            // The configuration starts with no file, so calling Save or Load before
            // Configure().File(...) reaches a null DbFile and throws NullReferenceException.
            _config = new Configuration(this);
        }

        public object Lock
        {
            get { return _lock; }
        }

        public void AcceptChanges()
        {
            // This only marks in-memory edits as accepted; nothing reaches disk until Save.
            _dataSet.AcceptChanges();
        }
 
        public void RejectChanges()
        {
            // Undoes edits made since the last AcceptChanges or load; the file is not touched.
            _dataSet.RejectChanges();
        }
        
        public void Save()
        {
            _config.DbFile.Write(_dataSet);
        }
        
        public void Load()
        {
            _config.DbFile.Read(_dataSet);
        }

        public ConfigExpression Configure()
        {
            return _config;
        }

        public EMDataSet DataSet
        {
            get {return _dataSet;}
            private set { _dataSet = value; }
        }
    }

    public class DbFile
    {
        private string m_filePath;

        public DbFile(string path)
        {
            Cyleno.EMS.Common.Utils.Assert.ArgumentNotNullOrEmpty(path, "path");
            // The path is made absolute once, so later changes of the current directory don't move
            // the file.
            m_filePath = Path.GetFullPath(path);
        }

        internal void Read(EMDataSet ds)
        {
            var fi = new FileInfo(m_filePath);
            if (!fi.Exists)
            {
                // A missing file is an error here; callers can check IsExist first.
                throw new FileNotFoundException(null, m_filePath);
            }

            using (var reader = new StreamReader(fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read), System.Text.Encoding.UTF8))
            {
                ds.ReadXml(reader);
            }
        }

        internal void Write(EMDataSet ds)
        {
            var fi = new FileInfo(m_filePath);
            // FileMode.Create replaces any existing file, so each save rewrites the whole dataset;
            // FileShare.Read lets other readers open the file meanwhile.
            using (var writer = new StreamWriter(fi.Open(FileMode.Create, FileAccess.Write, FileShare.Read), System.Text.Encoding.UTF8))
            {
                ds.WriteXml(writer);
            }
        }

        public bool IsExist()
        {
            return File.Exists(m_filePath);
        }
    }

    public abstract class ConfigExpression
    {
        public abstract ConfigExpression File(DbFile file);
    }

    public class Configuration : ConfigExpression
    {
        private DbFile m_file;
        private DataSetContext m_context;

        public Configuration(DataSetContext context)
        {
            m_context = context;
        }

        public DbFile DbFile
        {
            get { return m_file; }
        }

        /// <summary>
        /// Returns this, so the call can be chained straight after Configure().
        /// </summary>
        public override ConfigExpression File(DbFile file)
        {
            m_file = file;
            return this;
        }
    }
}
