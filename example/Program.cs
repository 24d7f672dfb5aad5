// Saves a new bundle into a new SQLite file and reads it back.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.NewDal;

// File.Delete does nothing when the file is missing, so the first run works too; deleting first
// means the schema script below always runs on an empty file.
string file = Path.Combine(Path.GetTempPath(), "ks2_example.db");
File.Delete(file);
// NewDatabase reads this static on each call, so it must be set before any database or data access
// object is used.
DatabaseService.ConnectionString = "Data Source=" + file;

// The tables, and the goods, colours, barcodes and stores that a bundle refers to.
Database db = DatabaseService.NewDatabase();
// The GO line starts a new batch after the schema script. GetSqlStringCommand parses both batches,
// splits the unseparated INSERTs into statements and joins them, so one ExecuteNonQuery runs
// everything.
using (DbConnection conn = db.CreateConnection())
using (DbCommand cmd = db.GetSqlStringCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "KS2_Suite.sql"))
    + "\nGO\nINSERT INTO Goods VALUES ('G1', 'Shirt'), ('G2', 'Trousers')"
    + " INSERT INTO Color VALUES ('01', 'White'), ('02', 'Black')"
    + " INSERT INTO BarCode VALUES ('B1', 'G1', '01', '72', 'M'), ('B2', 'G2', '02', '80', 'L')"
    + " INSERT INTO KS2_Customer VALUES ('C1', 'S-01', 0), ('C2', 'S-02', 0)"))
{
    conn.Open();
    cmd.Connection = conn;
    cmd.ExecuteNonQuery();
}

DataSet ds = new DataSet();
DataTable suite = ds.Tables.Add("KS2_Suite");
suite.Columns.Add("SuiteID");
suite.Columns.Add("SuiteName");
suite.Columns.Add("StockQuantity", typeof(int));
suite.Rows.Add("S001", "Shirt and trousers", 10);
DataTable goods = ds.Tables.Add("KS2_SuiteGoods");
goods.Columns.Add("Barcode");
goods.Columns.Add("Quantity", typeof(int));
goods.Columns.Add("Amount", typeof(decimal));
goods.Rows.Add("B1", 1, 59.90m);
goods.Rows.Add("B2", 1, 89.00m);
DataTable stores = ds.Tables.Add("KS2_SuiteKSCustomer");
stores.Columns.Add("KSCustomer_ID");
stores.Columns.Add("StockQuantity", typeof(int));
stores.Columns.Add("UpdateQuantity", typeof(int));
stores.Columns.Add("UpdateScale", typeof(decimal));
// Both stores are seeded with status 0, so SelectByID returns both; the tests show stores with
// status 1 being left out.
stores.Rows.Add("C1", 5, 1, 1.0m);
stores.Rows.Add("C2", 5, 0, 0.5m);

KS2_Suite dal = new KS2_Suite();
// false saves S001 as a new bundle, which succeeds only because the file was just emptied. Saving
// a new bundle under an existing ID throws.
dal.Save(ds, false, "S001", "admin");
// Result holds three tables in order: the header, the items joined to goods, colour and barcode,
// and the store rows.
foreach (DataTable table in dal.SelectByID("S001").Result.Tables)
{
    Console.WriteLine(table.TableName);
    foreach (DataRow row in table.Rows)
    {
        Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
    }
}
