// Stand-in for the PSI subsystem and the storage driver behind it, with the members that
// PsiClient calls. The System Data file is an XML DataSet whose path is read from the
// environment variable PSI_SYSTEM_DATA.

#region Using directives

using System;
using System.Data;
using System.IO;
using System.Linq;

#endregion

namespace PSI
{
    public class PsiSystemDataChangedEventArgs : EventArgs
    {
        public int UpdateNumber { get; set; }
        public string UpdateReason { get; set; }
    }

    public class PsiSystemDataCompactingEventArgs : EventArgs
    {
    }

    public class PsiOutOfBandErrorEventArgs : EventArgs
    {
    }

    public class PsiDriverBusyEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The System Data Model: the System Data file read into a DataSet.
    /// </summary>
    public class PsiSystemDataModel : DataSet
    {
        #region Events

        public static event EventHandler<PsiSystemDataChangedEventArgs> PsiSystemDataChanged;
        public static event EventHandler<PsiDriverBusyEventArgs> PsiDriverBusy;
        /// <summary>
        /// Declared for callers; the stand-in has no out-of-band error to report.
        /// </summary>
        public static event EventHandler<PsiOutOfBandErrorEventArgs> PsiOutOfBandError;
        public static event EventHandler<PsiSystemDataCompactingEventArgs> PsiSystemDataCompacting;

        #endregion
        #region Public Methods

        private static int updateNumber;

        private static string SystemDataFile
        {
            get { return Environment.GetEnvironmentVariable("PSI_SYSTEM_DATA"); }
        }

        /// <summary>
        /// Reaches the subsystem: true when the System Data file exists.
        /// </summary>
        public static bool Connect()
        {
            return File.Exists(SystemDataFile);
        }

        /// <summary>
        /// Ends the connection by dropping every registered handler.
        /// </summary>
        public static void Terminate()
        {
            PsiSystemDataChanged = null;
            PsiDriverBusy = null;
            PsiOutOfBandError = null;
            PsiSystemDataCompacting = null;
        }

        /// <summary>
        /// Reads a new model from the System Data file; null when the file isn't there.
        /// </summary>
        public static PsiSystemDataModel Create()
        {
            if (!Connect())
                return null;

            PsiSystemDataModel sdm = new PsiSystemDataModel();
            UpdateForCompaction(sdm);
            return sdm;
        }

        /// <summary>
        /// Reloads the model from the System Data file, with no pending changes.
        /// </summary>
        public static void UpdateForCompaction(PsiSystemDataModel sdm)
        {
            sdm.Clear();
            sdm.ReadXml(SystemDataFile);
            sdm.AcceptChanges();
        }

        /// <summary>
        /// One row (Table, Change, Values) for each row added, modified or deleted since the last commit.
        /// </summary>
        public static DataTable GetChanges(PsiSystemDataModel sdm)
        {
            DataTable changes = new DataTable("Changes");
            changes.Columns.Add("Table");
            changes.Columns.Add("Change");
            changes.Columns.Add("Values");
            foreach (DataTable table in sdm.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Unchanged)
                        continue;

                    DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
                    changes.Rows.Add(table.TableName, row.RowState, String.Join(", ", table.Columns.Cast<DataColumn>().Select(c => row[c, version])));
                }
            }

            return changes;
        }

        /// <summary>
        /// Runs the driver: commits the model's changes to the System Data file, whose rewrite is
        /// its compaction, then reports the run's end with the next update number.
        /// </summary>
        public static void AcceptChanges(PsiSystemDataModel sdm)
        {
            if (PsiDriverBusy != null)
                PsiDriverBusy(null, new PsiDriverBusyEventArgs());

            sdm.AcceptChanges();
            sdm.WriteXml(SystemDataFile);
            if (PsiSystemDataCompacting != null)
                PsiSystemDataCompacting(null, new PsiSystemDataCompactingEventArgs());

            if (PsiSystemDataChanged != null)
                PsiSystemDataChanged(null, new PsiSystemDataChangedEventArgs { UpdateNumber = ++updateNumber, UpdateReason = String.Empty });
        }

        #endregion
    }
}
