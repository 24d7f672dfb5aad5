/*
 * Reads, saves, imports, searches and deletes product bundles ("suites") stored in KS2_Suite,
 * their goods lines in KS2_SuiteGoods and their per-customer stock settings in
 * KS2_SuiteOnlineUpdateStock. Data moves as a DataSet whose tables are named KS2_Suite,
 * KS2_SuiteGoods and KS2_SuiteKSCustomer. Save looks the tables up by those same names, so a set
 * from SelectByID can be edited and passed back. Each method opens its own connection from
 * DatabaseService.NewDatabase, and no state is shared between calls. Each write method runs in one
 * transaction per call. On failure every method logs the exception with the SQL text built so far;
 * SaveImportDataToDB then returns an error Result, while the others rethrow.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_Suite
    {
        /// <summary>
        /// 根据套件编号获取套件信息
        /// </summary>
        /// <param name="suiteID"></param>
        /// <returns></returns>
        public ResultDataSet SelectByID(string suiteID)
        {
            StringBuilder sbSql = new StringBuilder();
            Database database = DatabaseService.NewDatabase();
            ResultDataSet result = new ResultDataSet();
            try
            {
                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();

                    sbSql.Length = 0;
                    // Three SELECT statements are batched into one command text, so a single
                    // execution returns three result sets: the suite header, its goods lines and
                    // its per-customer stock rows. All three share the one @SuiteID parameter.
                    sbSql.AppendLine("SELECT A.*");
                    sbSql.AppendLine(" FROM KS2_Suite A");			
					sbSql.AppendLine(" WHERE A.SuiteID = @SuiteID ");					
					sbSql.AppendLine(" ORDER BY A.SuiteID ASC, A.SuiteName ASC");

                    //USP_KS2_Suite_Select_ByID	根据套件编号获取套件信息
                    sbSql.AppendLine("SELECT A.ID,A.SuiteID,B.BarCode,B.Goods_no,C.Goods_name,D.ColorID,D.Color,B.Long,B.Size,A.Quantity,A.Amount");
                    sbSql.AppendLine("FROM KS2_SuiteGoods A");
                    // The LEFT JOINs keep every goods line even when its barcode, goods or color
                    // has no match; the looked-up columns then come back NULL.
                    sbSql.AppendLine("LEFT JOIN BarCode B ON A.Barcode = B.BarCode");
                    sbSql.AppendLine("LEFT JOIN Goods C ON C.Goods_No = B.Goods_No");
                    // 从vGoodsColor中获取颜色名称
                    sbSql.AppendLine("LEFT JOIN vGoodsColor D ON B.Goods_No = D.Goods_No AND B.ColorID = D.ColorID");
                    sbSql.AppendLine("WHERE SuiteID=@SuiteID");
                    sbSql.AppendLine(" ORDER BY A.SuiteID ASC, A.Barcode ASC");

                    sbSql.AppendLine("SELECT A.KSCustomer_ID,B.SellerNo,A.StockQuantity,A.UpdateQuantity,A.UpdateScale,A.SuiteID");
                    sbSql.AppendLine(" FROM KS2_SuiteOnlineUpdateStock A");
                    sbSql.AppendLine(" LEFT JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    // ISNULL(B.Status,0)<>1 drops customers whose Status is 1. Rows with no
                    // matching KS2_Customer have a NULL Status, which counts as 0, so they are
                    // kept.
                    sbSql.AppendLine(" WHERE 1=1 AND ISNULL(B.Status,0)<>1 ");
                    sbSql.AppendLine(" AND A.SuiteID=@SuiteID");

                    using (DbCommand cmd = database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        // DbType.AnsiString sends the ID as a non-Unicode string parameter.
                        database.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                        cmd.Connection = connection;
                        DataSet ds = database.ExecuteDataSet(cmd);
                        // The names follow the order of the statements above. Save reads the
                        // tables back by these names, so changing either side breaks the other.
                        ds.Tables[0].TableName = "KS2_Suite";
                        ds.Tables[1].TableName = "KS2_SuiteGoods";
                        ds.Tables[2].TableName = "KS2_SuiteKSCustomer";
                        result.Result = ds;
                    }

                    // For an unknown suiteID the three tables come back empty rather than the call
                    // failing.
                    return result;
                }
            }
            catch (Exception ex)
            {
                // The logged SQL is the whole batch text; the parameter value is not part of it.
                Log.Instance.SaveLog("KS2_Suite(SelectByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据套件编号删除套件
        /// </summary>
        /// <param name="suiteID"></param>
        /// <returns></returns>
        public Result DeleteByID(string suiteID, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            DbTransaction trans = null;
            StringBuilder sbSql = new StringBuilder();
            Result rs = new Result();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sbSql.Clear();
                    // Goods lines are deleted before the header inside the same transaction, so
                    // neither delete is committed unless both succeed and Commit is reached.
                    trans = conn.BeginTransaction();
                    sbSql.AppendLine("DELETE FROM KS2_SuiteGoods");
                    sbSql.AppendLine("WHERE SuiteID=@SuiteID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    sbSql.Clear();
                    sbSql.AppendLine("DELETE FROM KS2_Suite");
                    sbSql.AppendLine("WHERE SuiteID=@SuiteID");

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        // The method returns an empty Result even when no bundle had this ID.
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();

                    return rs;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Suite(DeleteByID)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Import  KS2_Suite and KS2_SuiteGoods and KS2_SuiteKSCustomer数据
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public Result Save(DataSet ds, bool isModify, string suiteID, string userNo)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            DbConnection conn = null;
            DbTransaction trans = null;

            Result result = new Result();

            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    // The three tables are looked up by the names SelectByID assigns, so a DataSet
                    // from that method fits here unchanged.
                    DataTable dtSuite = ds.Tables["KS2_Suite"];
                    DataTable dtSuiteGoods = ds.Tables["KS2_SuiteGoods"];
                    DataTable dtSuiteKSCustomer = ds.Tables["KS2_SuiteKSCustomer"];

                    // The uploaded tables are written to the database before the transaction
                    // starts. The returned names are bracketed and concatenated into the
                    // statements below, all of which run on this same conn.
                    string tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSuite);
                    string tmpTableNameGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSuiteGoods);
                    string tmpTableNameSuiteKSCustomer = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSuiteKSCustomer);

                    trans = conn.BeginTransaction();

                    //往KS2_Suite表里插入数据
                    if (isModify)
                    {
                        // When modifying, only the header whose SuiteID equals the suiteID
                        // argument is updated, and only if the uploaded KS2_Suite table holds a
                        // row with that same SuiteID. Otherwise no row changes and nothing fails.
                        sbSql.Clear();
                        sbSql.AppendLine("UPDATE KS2_Suite");
                        sbSql.AppendLine("SET SuiteName = B.SuiteName,StockQuantity = B.StockQuantity");
                        sbSql.AppendLine(" FROM KS2_Suite A ");
                        sbSql.AppendLine("INNER JOIN [" + tmpTableName + "] B ON A.SuiteID = B.SuiteID");
                        sbSql.AppendLine("WHERE A.SuiteID=@SuiteID");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            db.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else 
                    {
                        // When adding, every row of the uploaded KS2_Suite table is inserted with
                        // its own SuiteID, and the suiteID argument is not used. sbSql is still
                        // empty at this point, so no Clear is needed before appending.
                        sbSql.AppendLine("INSERT INTO KS2_Suite (SuiteID,SuiteName,StockQuantity)");
                        sbSql.AppendLine(" SELECT SuiteID, SuiteName, StockQuantity");
                        sbSql.AppendLine(" FROM [" + tmpTableName + "]");
                        using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                        {
                            cmd.Connection = conn;
                            cmd.Transaction = trans;
                            cmd.ExecuteNonQuery();
                        }
                    }                            

                    //往KS2_SuiteGoods表里插入数据
                    sbSql.Clear();
                    // Goods are replaced rather than merged: the delete and insert run as one
                    // batch. Each inserted line gets a new NEWID() key and the suiteID argument,
                    // ignoring any SuiteID column in the uploaded goods. Example: a suite with
                    // lines for barcodes X and Y, saved with only X, ends with one line, X.
                    sbSql.AppendLine("DELETE from KS2_SuiteGoods WHERE SuiteID=@SuiteID");
                    sbSql.AppendLine("INSERT INTO KS2_SuiteGoods (ID,SuiteID,Barcode,Quantity,Amount)");
                    sbSql.AppendLine(" SELECT NEWID(), @SuiteID, Barcode, Quantity, Amount");
                    sbSql.AppendLine(" FROM [" + tmpTableNameGoods + "]");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {                        
                        cmd.Transaction = trans;                        
                        db.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    //往KS2_SuiteOnlineUpdateStock表里插入数据
                    //此表主要用于普通的同步更新库存时,排除掉仓库库存不需要同步的客户
                    sbSql.Clear();
                    // Per-customer stock rows are replaced the same way. They are keyed to the
                    // suiteID argument and take their quantities and scale from the uploaded
                    // KS2_SuiteKSCustomer table.
                    sbSql.AppendLine("DELETE from KS2_SuiteOnlineUpdateStock WHERE SuiteID=@SuiteID");
                    sbSql.AppendLine(" INSERT INTO KS2_SuiteOnlineUpdateStock(KSCustomer_ID,SuiteID,StockQuantity,UpdateQuantity,UpdateScale)");
                    sbSql.AppendLine(" SELECT KSCustomer_ID,@SuiteID,StockQuantity,UpdateQuantity,UpdateScale");
                    sbSql.AppendLine(" FROM [" + tmpTableNameSuiteKSCustomer + "]");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Transaction = trans;
                        db.AddInParameter(cmd, "SuiteID", DbType.AnsiString, suiteID);
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    // Commit is the one point where the header, goods and customer changes take
                    // effect together. An exception before it skips the commit and goes to the
                    // log-and-rethrow path.
                    trans.Commit();
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Suite(Save)", ex, sbSql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 查看所有名为“KS2_Suite”的DataTable(根据查询条件[DataSet "dsFindCondition"]获取)
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <returns></returns>
        public ResultDataSet Find(DataSet dsFindCondition)
        {
            DbCommand cmd;
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            ResultDataSet result = new ResultDataSet();

            try
            {
                // SuiteID and SuiteName are registered as the condition fields, each tied to a
                // column of alias A used in the query below.
                FindHelper findHelper = new FindHelper(dsFindCondition);
                findHelper.AddCondition("SuiteID", "A.SuiteID", DbType.AnsiString);
                findHelper.AddCondition("SuiteName", "A.SuiteName", DbType.AnsiString);                
                 

                using (DbConnection connection = database.CreateConnection())
                {
                    connection.Open();

                    sbSql.Length = 0;
                    sbSql.AppendLine("SELECT A.*");
                    sbSql.AppendLine(" FROM KS2_Suite A");                    
                    // The always-true 1 = 1 lets the helper's condition text be appended directly.
                    // If GetConditionSQL returns an empty string, the query returns every suite.
                    sbSql.AppendLine(" WHERE 1 = 1" + findHelper.GetConditionSQL());                    

                    using (cmd = database.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = connection;
                        // The parameters come from the same helper that produced the condition
                        // text, so their names line up with the placeholders just appended.
                        foreach (FindParameter findParameter in findHelper.Parameters)
                        {
                            database.AddInParameter(cmd, findParameter.Name, findParameter.DbType, findParameter.Value);
                        }
                        DataSet ds = database.ExecuteDataSet(cmd);
                        ds.Tables[0].TableName = "KS2_Suite";                        
                        result.Result = ds;

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Suite(Find)", ex, sbSql.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Import KS2_Suite and KS2_SuiteGoods 数据
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public Result SaveImportDataToDB(DataSet ds, string UserID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();

            DbConnection conn = null;
            DbTransaction trans = null;

            Result result = new Result();

            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    DataTable dtSuite = ds.Tables["KS2_Suite"];
                    DataTable dtSuiteGoods = ds.Tables["KS2_SuiteGoods"];

                    // Only the header and goods tables are imported here;
                    // KS2_SuiteOnlineUpdateStock is not touched by this method.
                    string tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSuite);
                    string tmpTableNameGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtSuiteGoods);

                    trans = conn.BeginTransaction();

                    //往KS2_Suite表里插入数据
                    //修改
                    sbSql.Length = 0;
                    // Headers are upserted in one batch. The UPDATE overwrites the name and stock
                    // of suites whose SuiteID already exists, then the INSERT adds those whose
                    // SuiteID is absent. Example: importing S1 (existing) and S2 (new) updates S1
                    // and inserts S2.
                    sbSql.AppendLine("UPDATE KS2_Suite");
                    sbSql.AppendLine("SET SuiteName=B.SuiteName");
                    sbSql.AppendLine(",StockQuantity=B.StockQuantity");
                    sbSql.AppendLine("FROM KS2_Suite A INNER JOIN " + tmpTableName + " B");
                    sbSql.AppendLine("ON A.SuiteID=B.SuiteID ");
                                        
                    //增加新的。
                    sbSql.AppendLine("INSERT INTO KS2_Suite (SuiteID,SuiteName,StockQuantity)");
                    sbSql.AppendLine("SELECT SuiteID, SuiteName, StockQuantity");
                    sbSql.AppendLine("FROM [" + tmpTableName + "] A");
                    sbSql.AppendLine("WHERE NOT EXISTS(SELECT 1 FROM KS2_Suite CA WHERE CA.SuiteID = A.SuiteID )");                    
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    //往KS2_SuiteGoods表里插入数据
                    sbSql.Clear();
                    // Goods of every suite listed in the imported header table are deleted. Then
                    // all imported goods lines are inserted with the SuiteID carried in each row,
                    // unlike Save, which forces a single suiteID. A suite imported with no goods
                    // rows ends up with none.
                    sbSql.AppendLine("DELETE KS2_SuiteGoods");                    
                    sbSql.AppendLine("FROM KS2_SuiteGoods C," + tmpTableName + " D");
                    sbSql.AppendLine("WHERE C.SuiteID=D.SuiteID ");
                    
                    sbSql.AppendLine("INSERT INTO KS2_SuiteGoods (ID,SuiteID,Barcode,Quantity,Amount)");
                    sbSql.AppendLine("SELECT NEWID(),SuiteID,Barcode,Quantity,Amount");
                    sbSql.AppendLine("FROM [" + tmpTableNameGoods + "] ");
                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    
                    trans.Commit();

                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_Suite(SaveImportDataToDB)", ex, sbSql.ToString());
                // This method reports failure through Code 1 and the exception message instead of
                // rethrowing, so callers must check result.Code. On success the Result is returned
                // as constructed.
                result.Code = 1;
                result.Message = ex.Message;
                return result;
            }
        }
    }
}
