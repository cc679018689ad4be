/*
 * Wraps each EPOS_LITE stored procedure, plus the backup and restore statements, in a static
 * method that passes its arguments as alternating name and value pairs. Calls that return rows go
 * through Reader, which hands the open connection on to the caller's SqlDataReader. Calls that
 * return nothing go through Procedure or Execute, which close the connection before returning.
 * CreateCommand builds and opens a new connection on every call, so no connection is shared
 * between methods.
 */
using System.Data;
using System.Data.SqlClient;

namespace TCP_Server
{
    /// <summary>
    /// Runs the EPOS_LITE stored procedures on the local SQLEXPRESS instance. Every value goes in
    /// as a parameter; readers close their connection when they are closed.
    /// </summary>
    public static class DAL
    {
        /// <summary>
        /// The database name is appended after Initial Catalog=, so the string must end with that
        /// key. Integrated security signs in as the Windows account running this process.
        /// </summary>
        private const string Server = @"Data Source=.\SQLEXPRESS;Integrated security=true;Initial Catalog=";

        private static SqlCommand CreateCommand(string database, string text, CommandType type, object[] parameters)
        {
            SqlCommand cmd = new SqlCommand(text, new SqlConnection(Server + database));
            cmd.CommandType = type;
            // An odd count of entries makes parameters[i + 1] run past the end of the array and
            // throw.
            for (int i = 0; i < parameters.Length; i += 2)
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            cmd.Connection.Open();
            return cmd;
        }

        // parameters are pairs of name and value
        private static SqlDataReader Reader(string procedure, params object[] parameters)
        {
            SqlCommand cmd = CreateCommand("EPOS_LITE", procedure, CommandType.StoredProcedure, parameters);
            try
            {
                // Once the reader is returned, this method no longer holds the connection, so a
                // caller that never closes the reader keeps the connection open.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // If the procedure fails before a reader exists, nothing else would close the
                // connection opened by CreateCommand, so it is closed here before the exception
                // goes on.
                cmd.Connection.Close();
                throw;
            }
        }

        private static void Execute(string database, string text, CommandType type, params object[] parameters)
        {
            // Both usings dispose on the way out, even when ExecuteNonQuery throws; disposing the
            // command alone would not close its connection.
            using (SqlCommand cmd = CreateCommand(database, text, type, parameters))
            using (cmd.Connection)
            {
                cmd.ExecuteNonQuery();
            }
        }

        private static void Procedure(string procedure, params object[] parameters)
        {
            Execute("EPOS_LITE", procedure, CommandType.StoredProcedure, parameters);
        }

        public static void spAddAutoComplete(string Text)
        {
            Procedure("spAddAutoComplete", "@Text", Text);
        }

        public static SqlDataReader spGetAutoComplete()
        {
            return Reader("spGetAutoComplete");
        }

        public static SqlDataReader spLogin(string UserName, string Password)
        {
            return Reader("spLogin", "@UserName", UserName, "@Password", Password);
        }

        public static SqlDataReader spAddUser(string UserName, string Password, string FullName)
        {
            return Reader("spAddUser", "@UserName", UserName, "@Password", Password, "@FullName", FullName);
        }

        public static SqlDataReader spGetAllUsers()
        {
            return Reader("spGetAllUsers");
        }

        public static void spUpdateUserPermissions(long UserID, bool User_Add, bool User_Delete, bool User_View,
            bool User_ChangePassword, bool EPOS_Change, bool EPOS_View, bool Stock_View, bool Stock_Edit,
            bool Stock_Delete, bool Stock_Print, bool Stock_Search, bool Stock_Add, bool Sale_Edit, bool Sale_Make,
            bool Sale_Cancel, bool DB_Connect, bool Report_Sale, bool Report_PickingList, bool Report_Purchase)
        {
            // Each flag goes as a bit parameter named after its argument. The order here need not
            // match the procedure's, because SqlClient binds stored-procedure parameters by name.
            Procedure("spUpdateUserPermissions", "@UserID", UserID, "@User_Add", User_Add, "@User_Delete", User_Delete,
                "@User_View", User_View, "@User_ChangePassword", User_ChangePassword, "@EPOS_Change", EPOS_Change,
                "@EPOS_View", EPOS_View, "@Stock_View", Stock_View, "@Stock_Edit", Stock_Edit,
                "@Stock_Delete", Stock_Delete, "@Stock_Print", Stock_Print, "@Stock_Search", Stock_Search,
                "@Stock_Add", Stock_Add, "@Sale_Edit", Sale_Edit, "@Sale_Make", Sale_Make, "@Sale_Cancel", Sale_Cancel,
                "@DB_Connect", DB_Connect, "@Report_Sale", Report_Sale, "@Report_PickingList", Report_PickingList,
                "@Report_Purchase", Report_Purchase);
        }

        public static void spDeleteUser(long UserID)
        {
            Procedure("spDeleteUser", "@UserID", UserID);
        }

        public static SqlDataReader spChangePassword(long UserID, string OldPassword, string NewPassword)
        {
            return Reader("spChangePassword", "@UserID", UserID, "@OldPassword", OldPassword, "@NewPassword", NewPassword);
        }

        public static void spUpdateEposSettings(string Parity, short StopBits, string DataBits, short BaudRate, short DataMode, string ComPort)
        {
            Procedure("spUpdateEposSettings", "@Parity", Parity, "@StopBits", StopBits, "@DataBits", DataBits,
                "@BaudRate", BaudRate, "@DataMode", DataMode, "@ComPort", ComPort);
        }

        public static SqlDataReader spGetLookUps()
        {
            return Reader("spGetLookUps");
        }

        public static SqlDataReader spGetEposSettings()
        {
            return Reader("spGetEposSettings");
        }

        public static void spDeleteStockItem(long ID)
        {
            Procedure("spDeleteStockItem", "@ID", ID);
        }

        public static SqlDataReader spGetStockItemByBarcode(string Barcode)
        {
            return Reader("spGetStockItemByBarcode", "@Barcode", Barcode);
        }

        public static SqlDataReader spSearchStock(string Barcode, string ProductName, string ProductDescription,
            string Size_Volume, string QuantityCompare, string RetailCompare, short Quantity, double Retail)
        {
            return Reader("spSearchStock", "@Barcode", Barcode, "@ProductName", ProductName,
                "@ProductDescription", ProductDescription, "@Size_Volume", Size_Volume,
                "@QuantityCompare", QuantityCompare, "@RetailCompare", RetailCompare, "@Quantity", Quantity, "@Retail", Retail);
        }

        public static void spCancelSaleItemAfterSale(long SaleID)
        {
            Procedure("spCancelSaleItemAfterSale", "@SaleID", SaleID);
        }

        public static void spAddSale(long StockID, string GUID, double Retail, string UserID, string DatePurchased)
        {
            Procedure("spAddSale", "@StockID", StockID, "@GUID", GUID, "@Retail", Retail, "@UserID", UserID,
                "@DatePurchased", DatePurchased);
        }

        public static SqlDataReader spGetProductNameByBarCode(string Barcode)
        {
            return Reader("spGetProductNameByBarCode", "@Barcode", Barcode);
        }

        public static void spBackUpDB(string Path)
        {
            // The path is opened by the SQL Server service on its own machine, not by this
            // process, so it must be a place that service can write to. A relative path goes to
            // the instance's default backup folder.
            Execute("EPOS_LITE", "BACKUP DATABASE EPOS_LITE TO DISK = @Path", CommandType.Text, "@Path", Path);
        }

        public static void spRestoreDB(string Path)
        {
            // Runs in master because SQL Server will not restore a database that the connection
            // itself is using; with EPOS_LITE as the catalog the restore would fail.
            Execute("master", "RESTORE DATABASE EPOS_LITE FROM DISK = @Path", CommandType.Text, "@Path", Path);
        }

        public static void spRestoreDBFirstTime(string Path)
        {
            // Runs the same restore. Because it connects to master, it also works when EPOS_LITE
            // does not exist yet, and RESTORE then creates the database.
            spRestoreDB(Path);
        }

        public static SqlDataReader spGetStockItemByID(long ID)
        {
            return Reader("spGetStockItemByID", "@ID", ID);
        }

        public static void spAddNewStock(string Barcode, string ProductName, string ProductDescription, string Size_Volume,
            int Quantity, double Retail, short MinQuantity, long UserID)
        {
            Procedure("spAddNewStock", "@Barcode", Barcode, "@ProductName", ProductName,
                "@ProductDescription", ProductDescription, "@Size_Volume", Size_Volume, "@Quantity", Quantity,
                "@Retail", Retail, "@MinQuantity", MinQuantity, "@UserID", UserID);
        }

        public static SqlDataReader spCheckInventoryExistence(string Barcode)
        {
            return Reader("spCheckInventoryExistence", "@Barcode", Barcode);
        }

        /// <summary>
        /// From and To go as nvarchar strings, so any conversion to a date happens inside SQL
        /// Server according to the procedure's parameter types.
        /// </summary>
        public static SqlDataReader spGetPurchaseList(string From, string To)
        {
            return Reader("spGetPurchaseList", "@From", From, "@To", To);
        }

        public static SqlDataReader spGetPickingList()
        {
            return Reader("spGetPickingList");
        }

        public static SqlDataReader spGetSalesList(string From, string To)
        {
            return Reader("spGetSalesList", "@From", From, "@To", To);
        }

        public static void spCancelSaleBySaleID(long SaleID)
        {
            Procedure("spCancelSaleBySaleID", "@SaleID", SaleID);
        }

        public static SqlDataReader spGetSaleItemByGUID(string GUID)
        {
            return Reader("spGetSaleItemByGUID", "@GUID", GUID);
        }
    }
}
