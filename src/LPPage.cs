/*
 * Base page class with helpers that split strings, double single quotes for SQL literals, run
 * query text on a configured connection, and parse or format dates. Each data method looks up a
 * connection string by name in ConfigurationManager.ConnectionStrings and builds a SqlClient, OLE
 * DB or ODBC connection with its adapter. It fills a new DataSet under the table name
 * "DataSetResult" and returns the first table, its default view or the whole set. No state is kept
 * between calls; every call creates its own connection object.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;

namespace PriviNia.Utils {
  public class LPPage: System.Web.UI.Page {
		/// <summary>
		/// Splits on "|" only. "a|b||c" gives four elements, the third one empty.
		/// </summary>
		public string[] SplitStr(string cxStr) {
			 string[] arString;
			 string cDelim = "|";
       char[] delimiter = cDelim.ToCharArray();
       arString = cxStr.Split(delimiter);
       return arString;
		}
		
		/// <summary>
		/// Each character of delimStr is a separate delimiter, not one multi-character separator.
		/// With ",;" the input "a,b;c" gives three parts.
		/// </summary>
		public string[] SplitStrX(string cxStr, string delimStr) {
			 string[] arString;
       char[] delimiter = delimStr.ToCharArray();
       arString = cxStr.Split(delimiter);
       return arString;
		}

    /// <summary>
    /// Doubles every single quote so the text can sit inside a quoted SQL literal. "it's" becomes
    /// "it''s".
    /// </summary>
    public string Quote(string sQ) {
      return sQ.Replace("'","''");
    }
		
		public string myLPTesting() {
			return ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
		}
		
		/// <summary>
		/// Fill opens the connection itself when it is closed and closes it again afterwards.
		/// Tables[0] is the first result set; any further result sets are filled but dropped. A
		/// query that returns no result set leaves Tables empty, so the indexer throws.
		/// </summary>
		public System.Data.DataTable GetDataTable(string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      return sqlTable;
		}

		/// <summary>
		/// Same as GetDataTable, but the configuration entry is chosen by sConName. An unknown name
		/// makes the indexer return null, so reading ConnectionString throws
		/// NullReferenceException.
		/// </summary>
		public System.Data.DataTable GetDataTableByConnString(string sConName, string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings[sConName].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      return sqlTable;
		}

		/// <summary>
		/// Uses OLE DB instead of SqlClient, so the named connection string must name an OLE DB
		/// provider. The whole DataSet is returned, not just its first table.
		/// </summary>
		public System.Data.DataSet GetDataSetByConnString(string sConName, string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings[sConName].ConnectionString;
   		OleDbConnection conn = new OleDbConnection(connStr);
   		OleDbDataAdapter oDataAdapter = new OleDbDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      conn.Close();
      return ds;
		}

    
		/// <summary>
		/// Fixed configuration entry "DBConnShp", read through OLE DB.
		/// </summary>
		public System.Data.DataSet GetDataSet(string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConnShp"].ConnectionString;
   		OleDbConnection conn = new OleDbConnection(connStr);
   		OleDbDataAdapter oDataAdapter = new OleDbDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      conn.Close();
      return ds;
		}
		
		/// <summary>
		/// The entry name is "DBConn" with sLib appended: sLib "X" reads the entry "DBConnX". The
		/// query runs through ODBC.
		/// </summary>
		public System.Data.DataTable GetDataTableAS(string sLib, string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConn"+sLib].ConnectionString;
   		OdbcConnection conn = new OdbcConnection(connStr);
   		OdbcDataAdapter oDataAdapter = new OdbcDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      return sqlTable;
		}
		
		public System.Data.DataTable GetDataTable(string cQuery, int nTimeOut) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlCommand ocmd = new SqlCommand(cQuery, conn);
   		// CommandTimeout is in seconds; 0 means no time limit.
   		ocmd.CommandTimeout = nTimeOut;
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter(ocmd);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      return sqlTable;
		}
		
	/// <summary>
	/// The connection is opened explicitly because BeginTransaction needs an open connection. The
	/// read runs at ReadUncommitted, so it can see rows that other transactions have not committed
	/// yet. The finally block closes the connection whether Fill succeeds or throws.
	/// </summary>
	public System.Data.DataTable XGetDataTable(string cQuery) {
		string connStr = ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter();
   		DataSet ds = new DataSet();
   		
   		conn.Open();
   		try {
   		  SqlCommand oCmd = new SqlCommand(cQuery, conn);
   		  SqlTransaction myTrans = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
   		  // A SqlCommand on a connection with a pending transaction must carry that transaction,
   		  // or executing it throws InvalidOperationException.
   		  oCmd.Transaction = myTrans;
   		  oDataAdapter.SelectCommand = oCmd;
   		
        oDataAdapter.Fill(ds, "DataSetResult");
        DataTable sqlTable = ds.Tables[0];
        return sqlTable;
      }
      finally {
        conn.Close();
      }
		}
		
	/// <summary>
	/// Same as the single-argument XGetDataTable, with the configuration entry chosen by sConnStr.
	/// </summary>
	public System.Data.DataTable XGetDataTable(string sConnStr,string cQuery) {
		string connStr = ConfigurationManager.ConnectionStrings[sConnStr].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter();
   		DataSet ds = new DataSet();
   		
   		conn.Open();
   		try {
   		  SqlCommand oCmd = new SqlCommand(cQuery, conn);
   		  SqlTransaction myTrans = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
   		  oCmd.Transaction = myTrans;
   		  oDataAdapter.SelectCommand = oCmd;
   		
        oDataAdapter.Fill(ds, "DataSetResult");
        DataTable sqlTable = ds.Tables[0];
        return sqlTable;
      }
      finally {
        conn.Close();
      }
		}
		/// <summary>
		/// Runs a statement that returns no rows and discards the affected-row count. The finally
		/// block closes the connection even when the statement throws, and the exception still
		/// reaches the caller.
		/// </summary>
		public void UpdateData(string dbSQL) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlCommand ocmd = new SqlCommand(dbSQL, conn);
   		
   		ocmd.Connection.Open();
			try {
				ocmd.ExecuteNonQuery();
			}
			finally {
				ocmd.Connection.Close();
			}
		}

	/// <summary>
	/// Same as UpdateData, with the configuration entry chosen by sConName.
	/// </summary>
	public void UpdateDataByConnString(string sConName, string dbSQL) {
			string connStr = ConfigurationManager.ConnectionStrings[sConName].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlCommand ocmd = new SqlCommand(dbSQL, conn);
   		
   		ocmd.Connection.Open();
			try {
				ocmd.ExecuteNonQuery();
			}
			finally {
				ocmd.Connection.Close();
			}
		}
		

		public DataView GetDataView(string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings["DBConn"].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      // The DataView keeps a reference to its table, so the caller can sort or filter the returned
      // rows.
      return sqlTable.DefaultView;
		}
		
		/// <summary>
		/// Same as the single-argument GetDataView, with the configuration entry chosen by
		/// sConnStr.
		/// </summary>
		public DataView GetDataView(string sConnStr, string cQuery) {
			string connStr = ConfigurationManager.ConnectionStrings[sConnStr].ConnectionString;
   		SqlConnection conn = new SqlConnection(connStr);
   		SqlDataAdapter oDataAdapter = new SqlDataAdapter(cQuery, conn);
   		DataSet ds = new DataSet();
      
      oDataAdapter.Fill(ds, "DataSetResult");
      DataTable sqlTable = ds.Tables[0];
      conn.Close();
      return sqlTable.DefaultView;
		}

		/// <summary>
		/// Any parse failure, including null input, text of the wrong shape or an impossible day,
		/// returns DateTime.MinValue instead of throwing. Callers test for MinValue to detect bad
		/// input.
		/// </summary>
		public DateTime validateDate(string sDate, string sFormat) {
			DateTime dDate;
      try {
        System.Globalization.DateTimeFormatInfo formatInfo = new System.Globalization.DateTimeFormatInfo();
        formatInfo.ShortDatePattern = sFormat;
        // The standard specifier "d" resolves to ShortDatePattern, so ParseExact requires the
        // input to match sFormat exactly.
        dDate = DateTime.ParseExact(sDate, "d", formatInfo);
      }
      catch (Exception) {
      	return DateTime.MinValue;
      }
      return dDate;
    }
    
	/// <summary>
	/// Converts each date part to zero-padded text first, maps the format name to a code, then
	/// joins the parts for that code. Names match exactly and are case-sensitive. A null or
	/// unlisted cFmt leaves the result as an empty string.
	/// </summary>
	public string XFormatDate(DateTime dDate, string cFmt) {
			string cDate = string.Empty;
			string cDD, cMM, cYYYY, cHH, cNN, cSS;
      int dattype;

 			cDD = dDate.Day.ToString("00");
 			cMM = dDate.Month.ToString("00");
 			cYYYY = dDate.Year.ToString("0000");
 			cHH = dDate.Hour.ToString("00");
 			cNN = dDate.Minute.ToString("00");
 			cSS = dDate.Second.ToString("00");
 			
	    if (cFmt != null) {
      switch (cFmt) {
				case "HH:MM":
        		dattype = 0;
		        break;
		    case "YYYY-MM":
        		dattype = 1;
		        break;
		    case "DDMMYY":
        		dattype = 2;
		        break;
		    case "YYYY-MM-DD HH:MM":
        		dattype = 3;
		        break;
		    case "YYYY-MM-DD":
        		dattype = 4;
		        break;
		    case "DD-MM-YYYY":
        		dattype = 5;
		        break;
		    case "DD.MM.YYYY":
        		dattype = 6;
		        break;
		    case "DD-MM-YYYY HH:MM":
        		dattype = 7;
		        break;
		    case "DD.MM.YYYY HH:MM":
        		dattype = 8;
		        break;
		    case "YYYYMMDDHHMMSS":
        		dattype = 9;
		        break;
		    default:
        		dattype = -1;
		        break;
			}
		    switch (dattype)
		    {
					case 0:
						cDate = cHH + ":" + cNN;
						break;
		        case 1:
						cDate = cYYYY + "-" + cMM;
						break;
		        case 2:
						// The two-digit year is the last two characters of the four-digit year;
						// 1999 gives "99".
						cDate = cDD + cMM + cYYYY.Substring(2,2);
						break;
		        case 3:
						// The "u" pattern is yyyy-MM-dd HH:mm:ssZ and applies no time-zone
						// conversion. Its first 16 characters give yyyy-MM-dd HH:mm.
						cDate = dDate.ToString("u").Substring(0, 16);
						break;
		        case 4:
						// The first 10 characters of the "u" pattern are the date alone,
						// yyyy-MM-dd.
						cDate = dDate.ToString("u").Substring(0, 10);
						break;
		        case 5:
						cDate = cDD + "-" + cMM + "-" + cYYYY;
						break;
		        case 6:
						cDate = cDD + "." + cMM + "." + cYYYY;
						break;
		        case 7:
						cDate = cDD + "-" + cMM + "-" + cYYYY + " " + cHH + ":" + cNN;
						break;
		        case 8:
						cDate = cDD + "." + cMM + "." + cYYYY + " " + cHH + ":" + cNN;
						break;
		        case 9:
						// Fourteen digits with a 24-hour clock and no separators.
						cDate = cYYYY + cMM + cDD + cHH + cNN + cSS;
						break;
	       }
	    }	
		    		    
			return cDate;
		}
	      
  

  }
}
