#region Using directives

using System;
using System.ComponentModel;
using System.Data;
using System.Threading;
using PSI;

#endregion

namespace PSIClient
{
    /// <summary>
    /// Single instance created only by Init and reached through Instance. Listeners bind to
    /// PropertyChanged and receive the names "IsDriverBusy", "UpdateSystemData" and
    /// "DataCompacting".
    /// </summary>
    public sealed class PsiClient : INotifyPropertyChanged
    {
        #region Constructor/Initialization

        private const int PSI_WAIT_TIME_MS = 500;
        private const int PSI_RETRY_ATTEMPTS = 5;
        /// <summary>
        /// Reset at the start of each Init and SDMSnapshot; within one Init the connect and create
        /// loops share it.
        /// </summary>
        private static int retryAttempts;
        private PsiClient()
        {
            // Initialize values
            IsDriverBusy = false;
        }

        public static PsiClient Instance { get; private set; }

        #endregion
        #region PSI Callbacks

        /// <summary>
        /// Called when the System Data Model changed (e.g. as a result of running the model).
        /// </summary>
        /// <param name="sender">Object that posted this notification.</param>
        /// <param name="e">Event-specific parameters.</param>
        private static void PsiSystemDataChanged(object sender, PsiSystemDataChangedEventArgs e)
        {
            // Only emit the event when SDM is loaded
            if (Instance == null || Instance.SystemDataModel == null)
                return;

            // Set the change set revision number for tracking
            SDMChangeSetRevNumber = e.UpdateNumber;

            // If the driver is still busy, but now finished
            // Clear the busy flag
            if (Instance.IsDriverBusy  && e.UpdateReason == String.Empty)
            {
                // The busy flag clears only on an update with an empty reason. Other updates leave
                // the solver marked as running.
                Instance.IsDriverBusy = false;
                Instance.OnPropertyChanged("IsDriverBusy");
            }

            // Emit the event
            Instance.OnPropertyChanged("UpdateSystemData");
        }

        /// <summary>
        /// Called when the System Data file is in the process of being compacted.
        /// </summary>
        /// <param name="sender">Object that posted this notification.</param>
        /// <param name="e">Event-specific parameters. Not used.</param>
        private static void PsiSystemDataCompacting(object sender, PsiSystemDataCompactingEventArgs e)
        {
            // Only do something when the SDM is loaded
            if (Instance == null || Instance.SystemDataModel == null)
                return;

            // Refresh data model
            PsiSystemDataModel.UpdateForCompaction(Instance.SystemDataModel);

            // Emit the event
            Instance.OnPropertyChanged("DataCompacting");
        }

        /// <summary>
        /// Called when an out-of-band error occurs (instead of returning this status in Exec).
        /// </summary>
        /// <param name="sender">Object that posted this notification.</param>
        /// <param name="e">Event-specific parameters. Not used.</param>
        private static void PsiOutOfBandError(object sender, PsiOutOfBandErrorEventArgs e)
        {
            // Ignore for now.
        }

        /// <summary>
        /// Called when the driver has started running.
        /// </summary>
        /// <param name="sender">Object that posted this notification.</param>
        /// <param name="e">Event-specific parameters. Not used.</param>
        private static void PsiDriverBusy(object sender, PsiDriverBusyEventArgs e)
        {
            // Only do something when the SDM is loaded
            if (Instance == null || Instance.SystemDataModel == null)
                return;

            // Don't do anything if already busy
            if (Instance.IsDriverBusy)
                return;

            // Set the busy flag
            Instance.IsDriverBusy = true;
            // Raised only on the false-to-true transition, so listeners get one busy notice per
            // run.
            Instance.OnPropertyChanged("IsDriverBusy");
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Initializes the interface to the Property Specif Information (PSI) subsystem.
        /// </summary>
        /// <returns>true if no errors occurred, false otherwise.</returns>
        public static bool Init()
        {
            // Load the PSI
            retryAttempts = 0;
            try
            {
                while (!PsiSystemDataModel.Connect())
                {
                    // Post-increment against 5 allows six failed connects and five 500 ms sleeps,
                    // about 2.5 s, before returning false.
                    if (retryAttempts++ >= PSI_RETRY_ATTEMPTS)
                        return false;

                    Thread.Sleep(PSI_WAIT_TIME_MS);
                }
            }
            catch (Exception)
            {
                // Any exception ends Init without retrying and before any handler is registered.
                return false;
            }

            // Register for PSI event notification, once however often Init is called
            PsiSystemDataModel.PsiSystemDataChanged -= PsiSystemDataChanged;
            PsiSystemDataModel.PsiSystemDataChanged += PsiSystemDataChanged;
            PsiSystemDataModel.PsiDriverBusy -= PsiDriverBusy;
            PsiSystemDataModel.PsiDriverBusy += PsiDriverBusy;
            PsiSystemDataModel.PsiOutOfBandError -= PsiOutOfBandError;
            PsiSystemDataModel.PsiOutOfBandError += PsiOutOfBandError;
            PsiSystemDataModel.PsiSystemDataCompacting -= PsiSystemDataCompacting;
            PsiSystemDataModel.PsiSystemDataCompacting += PsiSystemDataCompacting;

            // Create the PSI model interface if its not already initialized
            if (Instance == null || Instance.SystemDataModel == null)
            {
                // Created on the first Init that connects; later calls keep the existing instance,
                // and load its model again only if an earlier Init failed to.
                Instance = Instance ?? new PsiClient();

                // The assignment runs in the loop condition, so every retry stores the latest
                // Create result on the instance.
                while ((Instance.SystemDataModel = PsiSystemDataModel.Create()) == null)
                {
                    if (retryAttempts++ >= PSI_RETRY_ATTEMPTS)
                        break;

                    Thread.Sleep(PSI_WAIT_TIME_MS);
                }

                // Reached with null only when the retry budget ran out in the loop above.
                if (Instance.SystemDataModel == null)
                    return false;
            }

            // Return successfully
            return true;
        }

        /// <summary>
        /// Performs clean-up of the Property Specif Information (PSI) interface.
        /// </summary>
        public static void Terminate()
        {
            PsiSystemDataModel.Terminate();
        }

        /// <summary>
        /// Gets changes that have been made to the System Data Model since the last commit.
        /// </summary>
        /// <returns>A System.Data.DataTable of XML changes, where each row is a single change to the XML DataSet.</returns>
        public DataTable GetChanges()
        {
            // Returns null instead of throwing while no model is loaded.
            if (Instance == null || Instance.SystemDataModel == null)
                return null;

            return PsiSystemDataModel.GetChanges(SystemDataModel);
        }

        /// <summary>
        /// Commits the accumulated changes to the System Data Model.
        /// </summary>
        public void AcceptChanges()
        {
            PsiSystemDataModel.AcceptChanges(SystemDataModel);
            // Kept in step locally; the next change event overwrites it with the store's
            // UpdateNumber.
            SDMChangeSetRevNumber++;
        }

        /// <summary>
        /// Gets a full snapshot of the current System Data Model
        /// </summary>
        /// <returns>A new copy of the current SDM</returns>
        public static PsiSystemDataModel SDMSnapshot()
        {
            PsiSystemDataModel sdm;
            retryAttempts = 0;
            // Returns null once the retries are used up, so callers must check the result.
            while ((sdm = PsiSystemDataModel.Create()) == null)
            {
                if (retryAttempts++ >= PSI_RETRY_ATTEMPTS)
                    break;

                Thread.Sleep(PSI_WAIT_TIME_MS);
            }

            return sdm;
        }
        
        public PsiSystemDataModel SystemDataModel { get; private set; }
        private static int SDMChangeSetRevNumber { get; set; }
    
        #endregion
        #region Properties

        public bool IsDriverBusy { get; private set; }

        #endregion
        #region Plumbing to allow event binding

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string value)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(value));
        }

        #endregion
    }
}
