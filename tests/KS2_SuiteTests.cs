/*
 * Tests KS2_Suite's save, read, delete, find and import calls, each on its own SQLite file. The
 * constructor points DatabaseService at a fresh temp file, runs the KS2_Suite.sql schema and seeds
 * goods, colours, barcodes and two stores, and Dispose deletes the file. NewSuite builds the input
 * DataSet that Save and SaveImportDataToDB take. Query and Values read tables directly on their
 * own connection, so the assertions check stored rows rather than what the data layer reports.
 * ConnectionString is static and set by every constructor.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.NewDal;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// Each test runs KS2_Suite on a fresh SQLite file built from KS2_Suite.sql.
    /// </summary>
    public class KS2_SuiteTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly KS2_Suite dal = new KS2_Suite();

        public KS2_SuiteTests()
        {
            // With pooling off, a closed connection releases the file, which lets Dispose delete
            // it.
            DatabaseService.ConnectionString = "Data Source=" + file + ";Pooling=False";
            // C2 is seeded with status 1, unlike C1. The last test relies on that difference.
            Query(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "KS2_Suite.sql")) + "\nGO\n"
                + "INSERT INTO Goods VALUES ('G1', 'Shirt'), ('G2', 'Trousers')"
                + " INSERT INTO Color VALUES ('01', 'White'), ('02', 'Black')"
                + " INSERT INTO BarCode VALUES ('B1', 'G1', '01', '72', 'M'), ('B2', 'G2', '02', '80', 'L')"
                + " INSERT INTO KS2_Customer VALUES ('C1', 'S-01', 0), ('C2', 'S-02', 1)");
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Returns the first result set of the batch, or null when the batch yields no table.
        /// </summary>
        private static DataTable Query(string sql)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                conn.Open();
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        private static string Values(string sql)
        {
            // Rows are joined by ';' and fields by ','. For example, the rows (S1, Renamed, 7) and
            // (S2, Set two, 10) give "S1,Renamed,7;S2,Set two,10". No rows give "".
            return string.Join(";", Query(sql).Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }

        /// <summary>
        /// A new bundle as a caller builds it: one header row, one item a barcode, one store row for C1.
        /// </summary>
        private static DataSet NewSuite(string suiteID, string suiteName, params string[] barcodes)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add("KS2_Suite").Columns.AddRange(new[] { new DataColumn("SuiteID"), new DataColumn("SuiteName"), new DataColumn("StockQuantity", typeof(int)) });
            ds.Tables["KS2_Suite"].Rows.Add(suiteID, suiteName, 10);
            ds.Tables.Add("KS2_SuiteGoods").Columns.AddRange(new[] { new DataColumn("SuiteID"), new DataColumn("Barcode"), new DataColumn("Quantity", typeof(int)), new DataColumn("Amount", typeof(decimal)) });
            foreach (string barcode in barcodes)
            {
                // Every item carries SuiteID "other". Save_New asserts that the items are stored
                // under S1, which shows Save files them under the ID it is passed, not the row's
                // value.
                ds.Tables["KS2_SuiteGoods"].Rows.Add("other", barcode, 2, 9.5m);
            }
            ds.Tables.Add("KS2_SuiteKSCustomer").Columns.AddRange(new[] { new DataColumn("KSCustomer_ID"), new DataColumn("StockQuantity", typeof(int)), new DataColumn("UpdateQuantity", typeof(int)), new DataColumn("UpdateScale", typeof(decimal)) });
            // The single store row is asserted as "C1,S1,5,1,0.5" once it is saved.
            ds.Tables["KS2_SuiteKSCustomer"].Rows.Add("C1", 5, 1, 0.5m);
            return ds;
        }

        [Fact]
        public void SelectByID_ReturnsBundleItemsJoinedAndStoreRows()
        {
            dal.Save(NewSuite("S1", "Set one", "B1", "B2"), false, "S1", "u");
            // A second bundle makes sure reads and writes are limited to the ID given.
            dal.Save(NewSuite("S2", "Set two", "B1"), false, "S2", "u");

            DataSet ds = dal.SelectByID("S1").Result;

            Assert.Equal(new[] { "KS2_Suite", "KS2_SuiteGoods", "KS2_SuiteKSCustomer" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal("Set one", ds.Tables[0].Rows.Cast<DataRow>().Single()["SuiteName"]);
            DataRow[] goods = ds.Tables[1].Select("", "Barcode");
            // B1 resolves through the seed to goods G1 Shirt, colour 01 White, long 72 and size M.
            Assert.Equal(new[] { "B1,G1,Shirt,White,72,M", "B2,G2,Trousers,Black,80,L" },
                goods.Select(r => string.Join(",", r["BarCode"], r["Goods_no"], r["Goods_name"], r["Color"], r["Long"], r["Size"])));
            // The first two fields are the customer ID and the store name taken from KS2_Customer.
            Assert.Equal("C1,S-01", string.Join(",", ds.Tables[2].Rows.Cast<DataRow>().Single().ItemArray.Take(2)));
        }

        [Fact]
        public void Save_New_StoresBundleItemsAndStoreRowsUnderSuiteID()
        {
            Result result = dal.Save(NewSuite("S1", "Set one", "B1", "B2"), false, "S1", "u");

            Assert.Equal(0, result.Code);
            Assert.Equal("S1,Set one,10", Values("SELECT * FROM KS2_Suite"));
            // "other" was stored as S1.
            Assert.Equal("S1,B1,2,9.5;S1,B2,2,9.5", Values("SELECT SuiteID, Barcode, Quantity, Amount FROM KS2_SuiteGoods ORDER BY Barcode"));
            Assert.Equal("C1,S1,5,1,0.5", Values("SELECT * FROM KS2_SuiteOnlineUpdateStock"));
        }

        [Fact]
        public void Save_Modify_ChangesHeaderAndReplacesItemsAndStoreRows()
        {
            dal.Save(NewSuite("S1", "Set one", "B1", "B2"), false, "S1", "u");
            dal.Save(NewSuite("S2", "Set two", "B1"), false, "S2", "u");
            DataSet ds = dal.SelectByID("S1").Result;
            ds.Tables["KS2_Suite"].Rows[0]["SuiteName"] = "Renamed";
            ds.Tables["KS2_Suite"].Rows[0]["StockQuantity"] = 7;
            // Delete only marks the row as Deleted. After Save, B1 is gone from S1, while S2's B1
            // stays.
            ds.Tables["KS2_SuiteGoods"].Select("BarCode = 'B1'")[0].Delete();
            ds.Tables["KS2_SuiteKSCustomer"].Rows[0]["UpdateQuantity"] = 3;

            // true saves the changes to an existing bundle.
            dal.Save(ds, true, "S1", "u");

            Assert.Equal("S1,Renamed,7;S2,Set two,10", Values("SELECT * FROM KS2_Suite ORDER BY SuiteID"));
            Assert.Equal("S1,B2;S2,B1", Values("SELECT SuiteID, Barcode FROM KS2_SuiteGoods ORDER BY SuiteID"));
            // Only S1's store row takes the new UpdateQuantity of 3; S2's row stays at 1.
            Assert.Equal("C1,S1,5,3,0.5;C1,S2,5,1,0.5", Values("SELECT * FROM KS2_SuiteOnlineUpdateStock ORDER BY SuiteID"));
        }

        [Fact]
        public void DeleteByID_RemovesBundleAndItsItems()
        {
            dal.Save(NewSuite("S1", "Set one", "B1", "B2"), false, "S1", "u");
            dal.Save(NewSuite("S2", "Set two", "B1"), false, "S2", "u");

            dal.DeleteByID("S1", "u");

            // Only the header and item tables are checked here.
            Assert.Equal("S2", Values("SELECT SuiteID FROM KS2_Suite"));
            Assert.Equal("S2", Values("SELECT SuiteID FROM KS2_SuiteGoods"));
        }

        [Fact]
        public void Find_MatchesSuiteIDOrSuiteName_AndEmptyConditionReturnsAll()
        {
            dal.Save(NewSuite("S1", "Set one", "B1"), false, "S1", "u");
            dal.Save(NewSuite("S2", "Set two", "B1"), false, "S2", "u");
            DataSet condition = new DataSet();
            // FindHelper reads the first row of the first table, one column per condition name.
            // With no rows there is no condition, and every bundle matches.
            condition.Tables.Add().Columns.AddRange(new[] { new DataColumn("SuiteID"), new DataColumn("SuiteName") });
            Func<string> found = () => string.Join(",", dal.Find(condition).Result.Tables["KS2_Suite"].Rows.Cast<DataRow>().Select(r => r["SuiteID"]).OrderBy(s => s));

            Assert.Equal("S1,S2", found());
            // The empty SuiteName is skipped, so only SuiteID = S1 applies.
            condition.Tables[0].Rows.Add("S1", "");
            Assert.Equal("S1", found());
            // DBNull is skipped too, so only SuiteName = 'Set two' applies.
            condition.Tables[0].Rows[0].ItemArray = new object[] { DBNull.Value, "Set two" };
            Assert.Equal("S2", found());
            // A DataSet with no tables also leaves no condition, so both bundles come back.
            Assert.Equal(2, dal.Find(new DataSet()).Result.Tables[0].Rows.Count);
        }

        [Fact]
        public void SaveImportDataToDB_UpdatesExistingAddsNewAndReplacesTheirItems()
        {
            dal.Save(NewSuite("S1", "Set one", "B1"), false, "S1", "u");
            dal.Save(NewSuite("S2", "Set two", "B1"), false, "S2", "u");
            // Unlike Save, the import takes each item's SuiteID from its row. So the first item is
            // set to S1, S1 is renamed and its B1 item is replaced by B2, and S3 is added with its
            // own item.
            DataSet import = NewSuite("S1", "Renamed", "B2");
            import.Tables["KS2_Suite"].Rows.Add("S3", "Set three", 4);
            import.Tables["KS2_SuiteGoods"].Rows[0]["SuiteID"] = "S1";
            import.Tables["KS2_SuiteGoods"].Rows.Add("S3", "B1", 1, 1m);

            Result result = dal.SaveImportDataToDB(import, "u");

            Assert.Equal(0, result.Code);
            // S1 keeps the StockQuantity of 10 from NewSuite. S2 is untouched.
            Assert.Equal("S1,Renamed,10;S2,Set two,10;S3,Set three,4", Values("SELECT * FROM KS2_Suite ORDER BY SuiteID"));
            Assert.Equal("S1,B2;S2,B1;S3,B1", Values("SELECT SuiteID, Barcode FROM KS2_SuiteGoods ORDER BY SuiteID"));
        }

        [Fact]
        public void Save_NewWithExistingSuiteID_ThrowsKeepsStoredBundleAndLogs()
        {
            dal.Save(NewSuite("S1", "Set one", "B1"), false, "S1", "u");
            string log = Path.Combine(AppContext.BaseDirectory, "Torvoza.log");
            // Deleting the log first means the assertion below sees only this test's entry.
            File.Delete(log);

            // The duplicate SuiteID fails in the database, and Save rethrows the DbException after
            // logging it.
            Assert.ThrowsAny<DbException>(() => dal.Save(NewSuite("S1", "Other", "B2"), false, "S1", "u"));

            Assert.Equal("S1,Set one,10", Values("SELECT * FROM KS2_Suite"));
            // The failed save added neither its header nor its B2 item.
            Assert.Equal("B1", Values("SELECT Barcode FROM KS2_SuiteGoods"));
            Assert.Contains("KS2_Suite(Save)", File.ReadAllText(log));
        }

        [Fact]
        public void SaveImportDataToDB_FailingItems_ReturnsCode1AndKeepsNothing()
        {
            DataSet import = NewSuite("S1", "Set one", "B1");
            import.Tables["KS2_SuiteGoods"].Columns.Remove("Amount");

            Result result = dal.SaveImportDataToDB(import, "u");

            // Code 1 reports the failure, and the message names the missing column.
            Assert.Equal(1, result.Code);
            Assert.Contains("Amount", result.Message);
            // The header was not kept either, so the import stores a bundle's header and items
            // together or not at all.
            Assert.Equal("", Values("SELECT * FROM KS2_Suite"));
        }

        [Fact]
        public void SelectByID_LeavesOutStoresWithStatus1_KeepsStoresWithNoCustomer()
        {
            dal.Save(NewSuite("S1", "Set one", "B1"), false, "S1", "u");
            // The five values follow the column order that Save_New asserts: customer, suite,
            // stock quantity, update quantity and scale. C9 has no KS2_Customer row.
            Query("INSERT INTO KS2_SuiteOnlineUpdateStock VALUES ('C2', 'S1', 1, 1, 1), ('C9', 'S1', 1, 1, 1)");

            DataTable stores = dal.SelectByID("S1").Result.Tables["KS2_SuiteKSCustomer"];

            // C2 (status 1) is dropped, while C9 is kept even though it has no customer row.
            Assert.Equal(new object[] { "C1", "C9" }, stores.Select("", "KSCustomer_ID").Select(r => r["KSCustomer_ID"]));
        }
    }
}
