/*
 * Static configuration from the app config file. App reads the App and Dw connection strings again
 * on each access. Load copies appSettings keys into static fields grouped by area, and must run
 * before those fields are read, or they keep null, 0 and Independent.
 */
using System;
using System.Configuration;

namespace CydeRex.Common
{
    public enum StoreType { Independent, ChainStore }

    public class App
    {
        public static App Instance { get; } = new App();
        public AppConnection Connection { get; } = new AppConnection();

        public class AppConnection
        {
            /// <summary>
            /// A connection string missing from the config makes the indexer return null, so
            /// reading either property then throws NullReferenceException.
            /// </summary>
            public string AppConnectString => ConfigurationManager.ConnectionStrings["App"].ConnectionString;
            public string DwConnectString => ConfigurationManager.ConnectionStrings["Dw"].ConnectionString;
        }
    }

    public static class Settings
    {
        public static class Shared
        {
            public static int StoreNumber;
            public static string Dw_IbmTlogStandaloneTransactionUpc, Dw_TlogPath;
        }
        public static class Store { public static string Pos_Ibm_ControllerTlogPath; }
        public static class Licensing { public static StoreType StoreType; }
        public static class ChainStore { public static string Cs_TlogPath; }

        public static void Load()
        {
            // A missing key becomes "". A missing store number therefore makes int.Parse throw
            // FormatException, and a missing or unknown store type leaves StoreType at
            // Independent, the enum's zero value.
            Func<string, string> get = key => ConfigurationManager.AppSettings[key] ?? "";
            Shared.StoreNumber = int.Parse(get("Shared.StoreNumber"));
            Shared.Dw_IbmTlogStandaloneTransactionUpc = get("Shared.Dw_IbmTlogStandaloneTransactionUpc");
            Shared.Dw_TlogPath = get("Shared.Dw_TlogPath");
            Store.Pos_Ibm_ControllerTlogPath = get("Store.Pos_Ibm_ControllerTlogPath");
            Enum.TryParse(get("Licensing.StoreType"), out Licensing.StoreType);
            ChainStore.Cs_TlogPath = get("ChainStore.Cs_TlogPath");
        }
    }
}
