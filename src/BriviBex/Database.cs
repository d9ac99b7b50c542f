/*
 * Keeps a process-wide, in-memory list of printers and mirrors it to a MySQL printers table. The
 * first access to Instance builds the object. When the configuration enables the external
 * database, that first access also reads the table into the list, creating the table if it is
 * missing, and starts a pool thread that writes the list back every 30 seconds. That thread writes
 * only when a mutator has set the save flag, and it writes the whole list as insert-or-update
 * statements. AddPrinter, DeletePrinter, DeleteAllPrinters and SaveDatabase hold s_DatabaseLock
 * while they change or read the list. Because saving never deletes rows, the delete methods remove
 * rows from the table themselves. Lookups scan the list and return the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;

using MySql.Data.MySqlClient;

using Mivolix.Logging;

namespace BriviBex
{
    /// <summary>
    /// It can be created only through Instance, because the constructor is private. Its state is
    /// shared by every caller and by the background save loop.
    /// </summary>
    public class Database
    {
        // members
        private List<Printer> m_Printers = new List<Printer>();
        /// <summary>
        /// The configuration is captured once, when the singleton is built, and UseExternalDatabase
        /// and the connection string are read from that same object on every later call.
        /// </summary>
        private Configuration m_Config = Configuration.Instance;

        /// <summary>
        /// Every mutator sets this flag, and the save loop clears it before it writes. With the
        /// external database off, the loop never starts, so the flag is only ever set.
        /// </summary>
        private bool m_bSignalSaveDatabase = false;
        /// <summary>
        /// The save loop ends when this flag is set, and only the finalizer sets it.
        /// </summary>
        private bool m_StopSaveThread = false;

        /// <summary>
        /// The lock is public and static, so code outside this class can hold it around its own
        /// work with Printers. The methods here wait at most 10 seconds for it.
        /// </summary>
        public static NamedMonitor s_DatabaseLock = new NamedMonitor();

        // ctor
        private Database()
        {
            // do nothing
        }

        // Database destructor
        ~Database()
        {
            // The save loop sees this flag only at its next check, which comes after its current
            // 30-second sleep ends.
            m_StopSaveThread = true;

            // allow write while destroy the database object
            System.Threading.Thread.Sleep( 600 );
        }


        // Printers (read only)
        public List<Printer> Printers { get { return m_Printers; } }


        // singleton instance
        private static Database m_instance = null;
        public static Database Instance
        {
            get
            {
                // The first call builds the instance, and later calls return the same object
                // unchanged.
                if ( m_instance == null )
                {
                    m_instance = new Database();

                    if ( m_instance != null )
                    {
                        // The table is loaded before the save thread starts, so the loop never
                        // writes before the stored rows have been read into the list. With the
                        // external database off, the list starts empty and nothing is written.
                        if ( m_instance.m_Config.UseExternalDatabase == true )
                        {
                            m_instance.LoadDatabase();
                            m_instance.StartSaveThread();
                        }
                        else
                        {
                            m_instance.WriteToLogFile( "Not using external database.", "INFO" );
                        }
                    }
                }
                return m_instance;
            }
        }


        // read database from external MySQL database
        public void LoadDatabase()
        {
            WriteToLogFile( "Connecting to external database...", "INFO" );

            // The connection is built outside the try blocks, so an exception from the
            // constructor, for a connection string it rejects, is not caught by this method.
            IDbConnection dbConnection = new MySqlConnection( m_Config.DatabaseConnectString );

            try
            {
                // Failures to open the connection or create the command go to the outer catch,
                // which only logs them, so the list is left as it was.
                dbConnection.Open();
                IDbCommand dbCmd = dbConnection.CreateCommand();

                try
                {
                    WriteToLogFile( "Reading printers from database...", "INFO" );

                    string sqlQuery = "SELECT * FROM printers";
                    dbCmd.CommandText = sqlQuery;
                    IDataReader reader = dbCmd.ExecuteReader();

                    // The list is cleared only after the query succeeds. When the table is missing
                    // and the query throws, the list keeps whatever it already held.
                    Printers.Clear();

                    while ( reader.Read() )
                    {
                        // Each column is cast straight to string, so a NULL value (DBNull) makes
                        // the cast throw. The outer catch logs that error, and the printers read
                        // before that row stay in the list.
                        string serialNo = (string)reader[ "SerialNumber" ];
                        string printerStatus = (string)reader[ "PrinterStatus" ];
                        string printerModel = (string)reader[ "PrinterModel" ];
                        string uibModel = (string)reader[ "UIBModel" ];
                        string printerID = (string)reader[ "PrinterID" ];
                        string friendlyName = (string)reader[ "FriendlyName" ];
                        string macAddrWired = (string)reader[ "MACAddressWired" ];
                        string macAddrWireless = (string)reader[ "MACAddressWireless" ];
                        string bluetoothAddr = (string)reader[ "BluetoothAddress" ];
                        string ipAddress = (string)reader[ "IPAddress" ];
                        string timeStamp = (string)reader[ "TimeStamp" ];
                        string userName = (string)reader[ "LoginUserName" ];
                        string password = (string)reader[ "LoginPassword" ];

                        // The status arrives as the text SaveDatabase stored for it, the hex form
                        // such as "08000000", or an empty string for a status that was invalid
                        // when saved.
                        Printer newPrn = Printer.CreateNewPrinter( serialNo, printerStatus, printerModel, uibModel, printerID, friendlyName,
                            macAddrWired, macAddrWireless, bluetoothAddr, ipAddress, timeStamp, userName, password );

                        Printers.Add( newPrn );
                    }

                    WriteToLogFile( "Reading printers from database - done.", "INFO" );
                }
                catch ( Exception ex )
                {
                    // create the database table if it does not exist
                    if ( ex.Message.Contains( "doesn't exist" ) )
                    {
                        // A missing table is recognized only by that text in the server's message.
                        // Any other failure is rethrown to the outer catch.
                        WriteToLogFile( "Printer table doesn't exist. Creating it...", "INFO" );

                        // SerialNumber is the primary key, which is what lets SaveDatabase's ON
                        // DUPLICATE KEY UPDATE turn a second write of the same serial number into
                        // an update.
                        string sqlQuery = "CREATE TABLE printers (" +
                            "SerialNumber varchar(32) NOT NULL PRIMARY KEY," +
                            "PrinterStatus varchar(32)," +
                            "PrinterModel varchar(32)," +
                            "UIBModel varchar(32)," +
                            "PrinterID varchar(256)," +
                            "FriendlyName varchar(256)," +
                            "MACAddressWired varchar(32)," +
                            "MACAddressWireless varchar(32)," +
                            "BluetoothAddress varchar(32)," +
                            "IPAddress varchar(32)," +
                            "TimeStamp varchar(64)," +
                            "LoginUserName varchar(128)," +
                            "LoginPassword varchar(128)" +
                            ");";

                        dbCmd.CommandText = sqlQuery;
                        dbCmd.ExecuteNonQuery();

                        WriteToLogFile( "Creating Printer table - done.", "INFO" );
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch ( Exception ex )
            {
                // The error is only logged, so Instance still returns an object when loading
                // failed.
                WriteToLogFile( "Error loading the database: " + ex.Message, "ERROR" );
            }
            finally
            {
                dbConnection.Close();
            }
        }

        // save database to external MySQL Database
        private void StartSaveThread()
        {
            // start saving thread
            ThreadPool.QueueUserWorkItem( delegate ( object o )
             {
                 // The first pass runs at once. After that the flag is tested once every 30
                 // seconds, so a change can wait up to 30 seconds before it reaches the table.
                 while ( m_StopSaveThread == false )
                 {
                     if ( m_bSignalSaveDatabase == true )
                     {
                         // The flag is cleared before saving, so a change made during the save
                         // triggers another save on the next pass, and so does a failed save.
                         m_bSignalSaveDatabase = false;
                         if ( SaveDatabase() != 0 )
                         {
                             m_bSignalSaveDatabase = true;
                         }
                     }

                     System.Threading.Thread.Sleep( 30 * 1000 );
                 }

             } );
        }
        /// <summary>
        /// This empties the whole table and is used by DeleteAllPrinters. It neither touches the
        /// in-memory list nor checks UseExternalDatabase itself.
        /// </summary>
        public int ClearDatabase()
        {
            int errCode = 0;

            try
            {
                WriteToLogFile( "Saving data to external database...", "INFO" );

                IDbConnection dbConnection = new MySqlConnection( m_Config.DatabaseConnectString );

                try
                {
                    dbConnection.Open();
                    IDbCommand dbCmd = dbConnection.CreateCommand();

                    // clear printers table

                    string sqlQuery = "DELETE FROM printers;";
                    dbCmd.CommandText = sqlQuery;
                    dbCmd.ExecuteNonQuery();
                }
                catch ( Exception ex )
                {
                    // A failed DELETE is logged here and leaves errCode at 0. Only exceptions from
                    // building or closing the connection reach the outer catch and produce -1.
                    WriteToLogFile( "Error clearing the database: " + ex.Message, "ERROR" );
                }
                finally
                {
                    dbConnection.Close();
                }
            }
            catch ( Exception ex )
            {
                LogFile.WriteToLogFile( "Exception: " + ex.Message, "Error" );
                errCode = -1;
            }

            return errCode;
        }

        /// <summary>
        /// Every qualifying printer is written on one connection. The method returns 0 on success,
        /// or -1 after any failure so that the save loop sets its flag again. There is no
        /// transaction, so rows written before a failure stay in place.
        /// </summary>
        public int SaveDatabase()
        {
            int errCode = 0;

            try
            {
                WriteToLogFile( "Saving data to external database...", "INFO" );

                IDbConnection dbConnection = new MySqlConnection( m_Config.DatabaseConnectString );
                // Monitor.Enter with ref lockTaken sets the flag only when the lock was actually
                // acquired, so the finally block releases the lock only then, including when Open
                // fails before the lock is requested.
                bool lockTaken = false;

                try
                {
                    // The connection is opened before the lock is taken, so a slow server does not
                    // hold up AddPrinter or DeletePrinter during the open.
                    dbConnection.Open();
                    IDbCommand dbCmd = dbConnection.CreateCommand();

                    // insert printers into external database
                    // Under the lock, so no printer is added or deleted while the list is written.
                    Monitor.Enter( s_DatabaseLock, ref lockTaken );
                    foreach ( Printer p in Printers )
                    {
                        // Printers that have both a serial number and an ID are written (not only
                        // those marked updated: the heartbeat clears that mark before this runs).
                        // Printers removed from the list are never deleted from the table here.
                        if ( p.GeneralInfo.SerialNumber != "" && p.GeneralInfo.PrinterID != "" )
                        {
                            // A row whose serial number already exists is updated instead of
                            // inserted. PrinterModel and UIBModel are not in the update list, so a
                            // row keeps the models it was first inserted with: a printer first
                            // saved as model A and later as model B still reads back as A.
                            string sqlQuery = "INSERT INTO printers (PrinterStatus, SerialNumber, PrinterModel, UIBModel, PrinterID, FriendlyName, " +
                                "MACAddressWired, MACAddressWireless, BluetoothAddress, IPAddress, TimeStamp, LoginUserName, LoginPassword) VALUES " +
                                "(@PrinterStatus,@SerialNumber,@PrinterModel,@UIBModel,@PrinterID,@FriendlyName," +
                                "@MACAddressWired,@MACAddressWireless,@BluetoothAddress,@IPAddress,@TimeStamp,@LoginUserName,@LoginPassword) " +
                                "ON DUPLICATE KEY UPDATE " +
                                "PrinterStatus = @PrinterStatus," +
                                "PrinterID = @PrinterID," +
                                "FriendlyName = @FriendlyName," +
                                "MACAddressWired = @MACAddressWired," +
                                "MACAddressWireless = @MACAddressWireless," +
                                "BluetoothAddress = @BluetoothAddress," +
                                "IPAddress = @IPAddress," +
                                "TimeStamp = @TimeStamp," +
                                "LoginUserName = @LoginUserName," +
                                "LoginPassword = @LoginPassword;";

                            dbCmd.CommandText = sqlQuery;
                            // The one command is reused for every printer, so the previous
                            // printer's parameters must be removed, or each name would be added
                            // again.
                            dbCmd.Parameters.Clear();
                            // An invalid status is stored as an empty string, because
                            // GetASBStatusHex returns "" for it.
                            AddParameter( dbCmd, "@PrinterStatus", p.PrinterStatus.GetASBStatusHex() );
                            AddParameter( dbCmd, "@SerialNumber", p.GeneralInfo.SerialNumber );
                            AddParameter( dbCmd, "@PrinterModel", p.GeneralInfo.PrinterModel );
                            AddParameter( dbCmd, "@UIBModel", p.GeneralInfo.UIBModel );
                            AddParameter( dbCmd, "@PrinterID", p.GeneralInfo.PrinterID );
                            AddParameter( dbCmd, "@FriendlyName", p.GeneralInfo.FriendlyName );
                            AddParameter( dbCmd, "@MACAddressWired", p.GeneralInfo.MACAddressWired );
                            AddParameter( dbCmd, "@MACAddressWireless", p.GeneralInfo.MACAddressWireless );
                            AddParameter( dbCmd, "@BluetoothAddress", p.GeneralInfo.BluetoothAddress );
                            AddParameter( dbCmd, "@IPAddress", p.GeneralInfo.IPAddress );
                            AddParameter( dbCmd, "@TimeStamp", p.StatusTimeStamp.ToString() );
                            AddParameter( dbCmd, "@LoginUserName", p.UserName );
                            AddParameter( dbCmd, "@LoginPassword", p.Password );
                            dbCmd.ExecuteNonQuery();
                        }
                    }

                    WriteToLogFile( "Saving data to external database - done.", "INFO" );
                }
                catch ( Exception ex )
                {
                    // Any failure, including one from Open, ends the whole save, and the loop
                    // retries the full list on a later pass.
                    WriteToLogFile( "Error saving the database: " + ex.Message, "ERROR" );
                    errCode = -1;
                }
                finally
                {
                    if ( lockTaken )
                    {
                        Monitor.Exit( s_DatabaseLock );
                    }
                    dbConnection.Close();
                }
            }
            catch ( Exception ex )
            {
                // This catch is reached by exceptions from building the connection or from the
                // finally block. It logs straight through LogFile, without the "Database: "
                // prefix.
                LogFile.WriteToLogFile( "Exception: " + ex.Message, "Error" );
                errCode = -1;
            }

            return errCode;
        }

        /// <summary>
        /// Values are bound as parameters rather than placed in the SQL text. A null becomes an
        /// empty string, so values bound here are never NULL, which keeps LoadDatabase's string
        /// casts working for these rows.
        /// </summary>
        private static void AddParameter( IDbCommand dbCmd, string name, string value )
        {
            IDbDataParameter param = dbCmd.CreateParameter();
            param.ParameterName = name;
            param.Value = value ?? "";
            dbCmd.Parameters.Add( param );
        }

        /// <summary>
        /// This is a linear scan for the first match, done without s_DatabaseLock. AddPrinter calls
        /// it while holding the lock.
        /// </summary>
        public bool IsPrinterInDatabase_SerialNo( string serialNo )
        {
            bool found = false;
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.SerialNumber == serialNo )
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        public bool IsPrinterInDatabase_PrinterID( string printerID )
        {
            bool found = false;
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.PrinterID == printerID )
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        /// <summary>
        /// A printer matches on either field, so an address that sits in a printer's wireless slot
        /// counts the same as a wired one.
        /// </summary>
        public bool IsPrinterInDatabase_MACAddress( string macAddress )
        {
            bool found = false;
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.MACAddressWired == macAddress ||
                    p.GeneralInfo.MACAddressWireless == macAddress )
                {
                    found = true;
                    break;
                }
            }
            return found;
        }


        /// <summary>
        /// The result is 0 only when a new printer is added. A lock wait of more than 10 seconds
        /// returns -1 with nothing changed. A serial number already in the list goes to
        /// UpdatePrinter, whose result is dropped, so the return stays -1.
        /// </summary>
        public int AddPrinter( Printer prn )
        {
            int errCode = -1;

            if ( Monitor.TryEnter( s_DatabaseLock, 10000 ) )
            {
                try
                {
                    // look for the printer first by serial number
                    if ( IsPrinterInDatabase_SerialNo( prn.GeneralInfo.SerialNumber ) == false )
                    {
                        WriteToLogFile( "Adding printer SerialNo='" + prn.GeneralInfo.SerialNumber + "' to database.", "INFO" );

                        // The caller's object itself is stored, not a copy, so later changes the
                        // caller makes to prn appear in the list.
                        Printers.Add( prn );

                        m_bSignalSaveDatabase = true;

                        errCode = 0;
                    }
                    else    // serial number exist
                    {
                        // UpdatePrinter takes no lock of its own, and here it runs while this
                        // method still holds s_DatabaseLock.
                        UpdatePrinter( prn );
                    }
                }
                catch ( Exception e )
                {
                    throw e;
                }
                finally
                {
                    // The lock is released on every path, including when the search or the update
                    // throws.
                    Monitor.Exit( s_DatabaseLock );
                }
            }
            return errCode;
        }
        /// <summary>
        /// The printer is matched by PrinterID, not serial number, and only the first printer with
        /// that ID is changed. This runs without s_DatabaseLock and returns -1 when no printer has
        /// that ID.
        /// </summary>
        public int UpdatePrinterStatus( string printerID, PrinterStatus status )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.PrinterID == printerID )
                {
                    WriteToLogFile( "Updating printer status ID='" + printerID + "' in database.", "INFO" );

                    // The caller's status object is stored by reference, and SaveDatabase later
                    // reads its hex form.
                    p.PrinterStatus = status;

                    m_bSignalSaveDatabase = true;

                    return 0;
                }
            }
            return -1;
        }
        public int UpdatePrinterIP( string printerID, string printerIP )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.PrinterID == printerID )
                {
                    WriteToLogFile( "Updating IP address of printer ID='" + printerID + "' in database.", "INFO" );

                    p.GeneralInfo.IPAddress = printerIP;
                    m_bSignalSaveDatabase = true;
                    return 0;
                }
            }
            return -1;
        }
        /// <summary>
        /// The stored printer is found by serial number and prn is copied into it, so the object in
        /// the list stays the same one that GetPrinter returned earlier.
        /// </summary>
        public int UpdatePrinter( Printer prn )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.SerialNumber == prn.GeneralInfo.SerialNumber )
                {
                    WriteToLogFile( "Updating printer SerialNo='" + prn.GeneralInfo.SerialNumber + "' in database.", "INFO" );

                    p.CopyFrom( prn );
                    m_bSignalSaveDatabase = true;
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Each Get method returns the stored object itself, or null. Changes a caller makes to
        /// that object set no save flag, but they are written whenever another change triggers a
        /// save, because SaveDatabase writes the whole list.
        /// </summary>
        public Printer GetPrinter( string serialNumber )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.SerialNumber == serialNumber )
                {
                    return p;
                }
            }
            return null;
        }
        public Printer GetPrinterByID( string ID )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.PrinterID == ID )
                {
                    return p;
                }
            }
            return null;
        }
        public Printer GetPrinterByMAC( string macAddress )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.MACAddressWired == macAddress ||
                    p.GeneralInfo.MACAddressWireless == macAddress )
                {
                    return p;
                }
            }
            return null;
        }
        /// <summary>
        /// Only the first match counts: when two printers report the same IP address, the one
        /// earlier in the list is returned.
        /// </summary>
        public Printer GetPrinterByIP( string ipAddress )
        {
            foreach ( Printer p in Printers )
            {
                if ( p.GeneralInfo.IPAddress == ipAddress )
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Matching is by serial number only, so prn does not have to be the same object as the
        /// stored one. Its row is deleted from the external table here, because SaveDatabase only
        /// writes rows.
        /// </summary>
        public int DeletePrinter( Printer prn )
        {
            int errCode = -1;

            // A lock wait of more than 10 seconds, or no printer with that serial number, returns
            // -1 and changes nothing.
            if ( Monitor.TryEnter( s_DatabaseLock, 10000 ) )
            {
                try
                {
                    Printer deletePrinter = null;
                    foreach ( Printer p in Printers )
                    {
                        if ( p.GeneralInfo.SerialNumber == prn.GeneralInfo.SerialNumber )
                        {
                            deletePrinter = p;
                            break;
                        }
                    }
                    if ( deletePrinter != null )
                    {
                        WriteToLogFile( "Deleting printer SerialNo='" + prn.GeneralInfo.SerialNumber + "' from database.", "INFO" );

                        Printers.Remove( deletePrinter );
                        m_bSignalSaveDatabase = true;
                        // The row is deleted while s_DatabaseLock is still held, so SaveDatabase,
                        // which needs that lock, cannot run between the list removal and the
                        // DELETE.
                        if ( m_Config.UseExternalDatabase == true )
                        {
                            IDbConnection dbConnection = new MySqlConnection( m_Config.DatabaseConnectString );
                            try
                            {
                                dbConnection.Open();
                                IDbCommand dbCmd = dbConnection.CreateCommand();
                                dbCmd.CommandText = "DELETE FROM printers WHERE SerialNumber = @SerialNumber;";
                                AddParameter( dbCmd, "@SerialNumber", deletePrinter.GeneralInfo.SerialNumber );
                                dbCmd.ExecuteNonQuery();
                            }
                            catch ( Exception ex )
                            {
                                // A failed row delete is only logged, and the result is still 0,
                                // because the printer is already out of the list.
                                WriteToLogFile( "Error deleting the printer from the database: " + ex.Message, "ERROR" );
                            }
                            finally
                            {
                                dbConnection.Close();
                            }
                        }
                        errCode = 0;
                    }
                }
                catch ( Exception e )
                {
                    throw e;
                }
                finally
                {
                    Monitor.Exit( s_DatabaseLock );
                }
            }
            return errCode;
        }
        /// <summary>
        /// The list is cleared under s_DatabaseLock and the table outside it. ClearDatabase's
        /// result is not checked, so the return reflects only the list.
        /// </summary>
        public int DeleteAllPrinters()
        {
            WriteToLogFile( "Deleting all printers in database", "INFO" );

            bool success = false;

            if ( Monitor.TryEnter( s_DatabaseLock, 10000 ) )
            {
                try
                {
                    // The table must be cleared as well because SaveDatabase never deletes rows,
                    // so the old rows would otherwise return on the next LoadDatabase.
                    Printers.Clear();
                    success = true;
                }
                catch ( Exception e )
                {
                    throw e;
                }
                finally
                {
                    Monitor.Exit( s_DatabaseLock );
                }
            }

            // This goes through m_instance rather than this. The table is cleared only when the
            // list was.
            if ( success == true && m_instance.m_Config.UseExternalDatabase == true )
            {
                ClearDatabase();
            }
            if ( success == true )
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        private void WriteToLogFile( string message, string type = "None" )
        {
            // prefix all comments with @
            // prefix all error messages with *
            // prefix all info messages with -  // by default
            string updateMessage;

            if ( message.Substring( 0, 1 ) != "@" )
            {
                updateMessage = "Database: " + message;
            }
            else
            {
                updateMessage = "@Database: " + message.Substring( 1 );
            }

            if ( type == "None" )
            {
                // With the default type, the level comes from the text: a message containing
                // "error" or "exception", in any letter case, is logged as Error, and any other
                // message as Info. The calls in this class all pass a type instead.
                if ( message.IndexOf( "error", StringComparison.CurrentCultureIgnoreCase ) > -1 ||
                    message.IndexOf( "exception", StringComparison.CurrentCultureIgnoreCase ) > -1 )
                {
                    LogFile.WriteToLogFile( updateMessage, "Error" );
                }
                else
                {
                    LogFile.WriteToLogFile( updateMessage, "Info" );
                }
            }
            else
            {
                LogFile.WriteToLogFile( updateMessage, type );
            }
        }
    }
}
