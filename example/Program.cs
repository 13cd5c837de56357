#region Using directives

using System;
using System.Data;

#endregion

namespace PSIClient.Example
{
    /// <summary>
    /// Sets COLUMN of the first row of TABLE to VALUE and commits it:
    /// PSI_SYSTEM_DATA=file dotnet run --project example -- TABLE COLUMN VALUE
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (!PsiClient.Init())
            {
                Console.WriteLine("PSI is not available.");
                return 1;
            }

            PsiClient client = PsiClient.Instance;
            client.PropertyChanged += (sender, e) => Console.WriteLine("{0} (IsDriverBusy: {1})", e.PropertyName, client.IsDriverBusy);

            client.SystemDataModel.Tables[args[0]].Rows[0][args[1]] = args[2];
            foreach (DataRow change in client.GetChanges().Rows)
                Console.WriteLine("Change: " + String.Join(", ", change.ItemArray));
            client.AcceptChanges();

            foreach (DataRow row in PsiClient.SDMSnapshot().Tables[args[0]].Rows)
                Console.WriteLine("Snapshot: " + String.Join(", ", row.ItemArray));
            PsiClient.Terminate();
            return 0;
        }
    }
}
