/*
 * Runs PsiClient against a temporary copy of the System Data file: the static constructor copies
 * it once, each test instance points PSI_SYSTEM_DATA at it, and Dispose terminates the client and
 * unhooks the recorder. All tests share that one file, so a commit made by one test, such as State
 * set to Failed or Rebuilding, stays visible to any test that runs after it. Record logs each
 * property notice together with the driver-busy flag at that moment, which lets a test check the
 * order of notices during a commit.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

#endregion

namespace PSIClient.Tests
{
    /// <summary>
    /// PsiClient is a process-wide singleton, so its tests stay in one class and share one
    /// System Data file, a copy of stubs/SystemData.xml.
    /// </summary>
    public sealed class PsiClientTests : IDisposable
    {
        /// <summary>
        /// A fresh temp directory on each run means the copy in the static constructor never finds
        /// an existing target file.
        /// </summary>
        private static readonly string SystemDataFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SystemData.xml");
        private readonly List<string> notices = new List<string>();

        static PsiClientTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SystemData.xml"), SystemDataFile);
        }

        public PsiClientTests()
        {
            // Set again for every test because InitFailsWhenNoSystemDataFile points the variable
            // at a missing path.
            Environment.SetEnvironmentVariable("PSI_SYSTEM_DATA", SystemDataFile);
        }

        public void Dispose()
        {
            PsiClient.Terminate();
            if (PsiClient.Instance != null)
                PsiClient.Instance.PropertyChanged -= Record;
        }

        private void Record(object sender, PropertyChangedEventArgs e)
        {
            // Each entry reads like "IsDriverBusy:True", which is the form the expected sequence
            // in AcceptChangesNotifiesAndCommits compares against.
            notices.Add(e.PropertyName + ":" + PsiClient.Instance.IsDriverBusy);
        }

        private static DataRow FirstVolume(DataSet sdm)
        {
            return sdm.Tables["Volume"].Rows[0];
        }

        [Fact]
        public void InitFailsWhenNoSystemDataFile()
        {
            Environment.SetEnvironmentVariable("PSI_SYSTEM_DATA", SystemDataFile + ".missing");
            Assert.False(PsiClient.Init());
        }

        [Fact]
        public void InitLoadsSystemData()
        {
            Assert.True(PsiClient.Init());
            Assert.Equal(2, PsiClient.Instance.SystemDataModel.Tables["Volume"].Rows.Count);
            Assert.Equal("Disk0", PsiClient.Instance.SystemDataModel.Tables["Disk"].Rows[0]["DeviceID"]);
        }

        [Fact]
        public void GetChangesShowsEdit()
        {
            Assert.True(PsiClient.Init());
            FirstVolume(PsiClient.Instance.SystemDataModel)["State"] = "Degraded";
            DataTable changes = PsiClient.Instance.GetChanges();
            // Undoing the edit keeps this test from leaving a pending change in the shared
            // singleton model.
            PsiClient.Instance.SystemDataModel.RejectChanges();

            DataRow change = Assert.Single(changes.Rows.Cast<DataRow>());
            Assert.Equal("Modified", change["Change"]);
            // The stub joins the row's current column values with ", ", so this expects the first
            // Volume row to read "C:" followed by the edited State.
            Assert.Equal("C:, Degraded", change["Values"]);
        }

        [Fact]
        public void AcceptChangesNotifiesAndCommits()
        {
            Assert.True(PsiClient.Init());
            PsiClient.Instance.PropertyChanged += Record;
            FirstVolume(PsiClient.Instance.SystemDataModel)["State"] = "Failed";
            PsiClient.Instance.AcceptChanges();

            // The stub raises the busy event first, then the compacting event, then the changed
            // event, and each one shows up here with the busy flag read at that moment.
            Assert.Equal(new[] { "IsDriverBusy:True", "DataCompacting:True", "IsDriverBusy:False", "UpdateSystemData:False" }, notices);
            Assert.Empty(PsiClient.Instance.GetChanges().Rows);
            Assert.Contains("<State>Failed</State>", File.ReadAllText(SystemDataFile));
        }

        [Fact]
        public void SnapshotIsSeparateCopyOfCommittedModel()
        {
            Assert.True(PsiClient.Init());
            FirstVolume(PsiClient.Instance.SystemDataModel)["State"] = "Rebuilding";
            PsiClient.Instance.AcceptChanges();

            DataSet snapshot = PsiClient.SDMSnapshot();
            Assert.Equal("Rebuilding", FirstVolume(snapshot)["State"]);
            FirstVolume(snapshot)["State"] = "Offline";
            // The client's model keeps the committed value, so the snapshot is a separate copy.
            Assert.Equal("Rebuilding", FirstVolume(PsiClient.Instance.SystemDataModel)["State"]);
        }

        [Fact]
        public void TerminateStopsNotifications()
        {
            Assert.True(PsiClient.Init());
            PsiClient.Terminate();
            // The handler is attached after Terminate has cleared the stub's event handlers, so
            // the commit below raises nothing for the client to forward.
            PsiClient.Instance.PropertyChanged += Record;
            PsiClient.Instance.AcceptChanges();

            Assert.Empty(notices);
        }
    }
}
