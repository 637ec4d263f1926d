/*
 * Reads clock records from the HumClockRec table through the connection string that Initialize
 * loads from web.config. Select_HumClockRec returns one page as an open SqlDataReader, and
 * GetCount_HumClockRec returns the total number of matching rows and also writes it to the
 * application cache. Both methods build the same filter. The sentinel set_ClockDate value
 * "19110101" selects a rolling 14-day window, and any other value selects that single date. An
 * mg_id of "Admin" or "Oper" sees every person; any other mg_id sees only its own PersonID.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
/// <summary>
/// ODS_HumClockRec_DataReader 的摘要描述
/// </summary>
public class ODS_HumClockRec_DataReader
{
    //資料庫連接字串
    String Sql_ConnString = "";

    public ODS_HumClockRec_DataReader()
    {
        // Throws if the VelreVel01ConnectionString entry is absent or blank.
        Initialize();
    }

    /// <summary>
    /// 初始化資料來源
    /// </summary>
    public void Initialize()
    {
        //取得 web.config 資料庫連接字串
        if (System.Web.Configuration.WebConfigurationManager.ConnectionStrings["VelreVel01ConnectionString"] == null || System.Web.Configuration.WebConfigurationManager.ConnectionStrings["VelreVel01ConnectionString"].ConnectionString.Trim() == "")
        {
            // 錯誤訊息
            throw new System.Exception("Web.Config 的 <connectionStrings> 區段中，要有一個名稱為 VelreVel01ConnectionString 資料庫連接字串。");
        }
        else
        {
            // The string is stored untrimmed. Each query method opens its own SqlConnection from
            // it, so one instance can serve repeated calls.
            Sql_ConnString = System.Web.Configuration.WebConfigurationManager.ConnectionStrings["VelreVel01ConnectionString"].ConnectionString;
        }

    }

    /// <summary>
    /// 回傳查詢到的所有資料
    /// </summary>
    /// <param name="SortColumn">排序方式，例如："CompID ASC"</param>
    /// <param name="startRowIndex">目前的開始筆數</param>
    /// <param name="maximumRows">每頁最大資料量</param>
    /// <returns></returns>
    public SqlDataReader Select_HumClockRec(String SortColumn, int startRowIndex, int maximumRows, String mg_id, String ClockDate, String set_ClockDate)
    {
        PersonalLibrary.Common_Func Gf = new PersonalLibrary.Common_Func();   //一般共用函數
        String Sql_Cmd = "";

        SqlConnection myConn = new SqlConnection(Sql_ConnString);

        //若為預設Create Date則給 [14]日是範圍
        if (set_ClockDate == "19110101")
        {
            // Now is read twice, so the window runs from 14 days before this call up to the moment
            // of the call. Both ends go through Date_2_Int, so they match the form used by the
            // ClockDate column in the BETWEEN test.
            DateTime nowLastDate = System.DateTime.Now.AddDays(-14);
            DateTime nowTodayStartDate = System.DateTime.Now;

            int iS_ClockDate = Gf.Date_2_Int(nowLastDate);
            int iE_ClockDate = Gf.Date_2_Int(nowTodayStartDate);

            String Sql_Cmd_Main = "";
            // SELECT INTO with IDENTITY gives the copied rows sequential RowNumber values starting
            // at 1, and the page is later cut by those numbers.
            Sql_Cmd_Main = ""
                        + "SELECT IDENTITY(int, 1, 1) AS RowNumber, c.SourceText,c.ClockDate,c.ClockTime,c.PersonID INTO #temp ";

            // Each branch leaves the WHERE clause ending in "where " or "and ", so a date
            // condition must always be appended next or the SQL is invalid.
            if (mg_id == "Admin" || mg_id == "Oper")
            {
                Sql_Cmd_Main = Sql_Cmd_Main + ""
                            + " From HumClockRec c where ";
            }
            else
            {
                Sql_Cmd_Main = Sql_Cmd_Main + ""
                + " From HumClockRec c where ( c.PersonID = @mg_id ) and ";
            }
            Sql_Cmd_Main = Sql_Cmd_Main + ""
                            + " ( c.ClockDate between @Sdate and @Edate ) ";

            // DESC applies only to ClockTime, so dates run ascending and times descend within a
            // date.
            Sql_Cmd_Main = Sql_Cmd_Main + " ORDER BY c.ClockDate, c.ClockTime DESC ;";

            Sql_Cmd_Main = Sql_Cmd_Main + " SELECT * from #temp ";

            // The page bounds are 1-based and inclusive. For example, startRowIndex 20 with
            // maximumRows 10 gives "Between 21 And 30".
            String Sql_Cmd_Set = Sql_Cmd_Main + " where RowNumber Between " + (startRowIndex + 1).ToString() + " And " + (startRowIndex + maximumRows).ToString();

            // The page comes back in reverse RowNumber order. The temp table is dropped in the
            // same batch, so it does not linger on the connection.
            Sql_Cmd = Sql_Cmd_Set + " ORDER BY RowNumber DESC; DROP TABLE #temp ";

            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = myConn;
            myCommand.CommandText = Sql_Cmd;
            // @mg_id is bound even for Admin or Oper, where the SQL does not reference it.
            myCommand.Parameters.AddWithValue("mg_id", mg_id);
            myCommand.Parameters.AddWithValue("Sdate", iS_ClockDate);
            myCommand.Parameters.AddWithValue("Edate", iE_ClockDate);
            myConn.Open();
            // The caller must close the reader, which also closes the connection; if no reader is
            // made, the connection is closed here.
            try
            {
                return myCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                myConn.Close();
                throw;
            }
        }
        else
        {
            String SetCreate_Date = "";
            // Convert.ToInt32 throws FormatException for non-numeric text before any connection is
            // opened, and a null string becomes 0. The converted number is written into the SQL as
            // a quoted literal, so this branch binds only @mg_id.
            SetCreate_Date = SetCreate_Date + " ( c.ClockDate = '" + System.Convert.ToInt32(set_ClockDate) + "' ) ";

            String Sql_Cmd_Main = "";
            Sql_Cmd_Main = ""
                        + "SELECT IDENTITY(int, 1, 1) AS RowNumber, c.SourceText,c.ClockDate,c.ClockTime,c.PersonID INTO #temp ";

            if (mg_id == "Admin" || mg_id == "Oper")
            {
                Sql_Cmd_Main = Sql_Cmd_Main + ""
                            + " From HumClockRec c where ";
            }
            else
            {
                Sql_Cmd_Main = Sql_Cmd_Main + ""
                            + " From HumClockRec c where ( c.PersonID = @mg_id ) and ";
            }

            // This date condition completes the WHERE clause left open above.
            Sql_Cmd_Main = Sql_Cmd_Main + "" + SetCreate_Date;

            Sql_Cmd_Main = Sql_Cmd_Main + " ORDER BY c.ClockDate,c.ClockTime DESC ;";

            Sql_Cmd_Main = Sql_Cmd_Main + " SELECT * from #temp ";

            String Sql_Cmd_Set = Sql_Cmd_Main + " where RowNumber Between " + (startRowIndex + 1).ToString() + " And " + (startRowIndex + maximumRows).ToString();

            Sql_Cmd = Sql_Cmd_Set + " ORDER BY RowNumber DESC; DROP TABLE #temp ";

            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = myConn;
            myCommand.CommandText = Sql_Cmd;
            myCommand.Parameters.AddWithValue("mg_id", mg_id);
            myConn.Open();
            try
            {
                return myCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                myConn.Close();
                throw;
            }
        }

    }

    /// <summary>
    /// 取得總資料條數
    /// </summary>
    public int GetCount_HumClockRec(String SortColumn, int startRowIndex, int maximumRows, String mg_id, String ClockDate, String set_ClockDate)
    {
        // Rebuilds the same filtered temp table as Select_HumClockRec and counts the whole
        // filtered set, not one page.
        int Result_Cnt = 0;

        // The context is captured at the start. Without a current request, the query still runs
        // and the failure comes only at the cache write.
        HttpContext currentContext = HttpContext.Current;   //目前應用程式和要求相關的資訊
        PersonalLibrary.Common_Func Gf = new PersonalLibrary.Common_Func();   //一般共用函數
        String Sql_Cmd = "";

        SqlConnection myConn = new SqlConnection(Sql_ConnString);

        //若為預設Create Date則給 [14]日是範圍
        if (set_ClockDate == "19110101")
        {
            DateTime nowLastDate = System.DateTime.Now.AddDays(-14);
            DateTime nowTodayStartDate = System.DateTime.Now;

            int iS_ClockDate = Gf.Date_2_Int(nowLastDate);
            int iE_ClockDate = Gf.Date_2_Int(nowTodayStartDate);

            Sql_Cmd = ""
                        + "SELECT IDENTITY(int, 1, 1) AS RowNumber, c.SourceText,c.ClockDate,c.ClockTime,c.PersonID INTO #temp ";


            if (mg_id == "Admin" || mg_id == "Oper")
            {
                Sql_Cmd = Sql_Cmd + ""
                            + " From HumClockRec c where ";
            }
            else
            {
                Sql_Cmd = Sql_Cmd + ""
                            + " From HumClockRec c where ( c.PersonID = @mg_id ) and ";
            }

            Sql_Cmd = Sql_Cmd + "" + "( c.ClockDate between @Sdate and @Edate ) ";

            // SELECT INTO produces no result set, so Count(*) is the first result and
            // ExecuteScalar reads it. The ORDER BY does not change the count.
            Sql_Cmd = Sql_Cmd + " ORDER BY c.ClockDate,c.ClockTime DESC ;"
                        + " SELECT Count(*)  from #temp; "
                        + " DROP TABLE #temp ";

            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = myConn;
            myCommand.CommandText = Sql_Cmd;
            myCommand.Parameters.AddWithValue("mg_id", mg_id);
            myCommand.Parameters.AddWithValue("Sdate", iS_ClockDate);
            myCommand.Parameters.AddWithValue("Edate", iE_ClockDate);

            myConn.Open();
            try
            {
                // COUNT(*) yields an int, so the unboxing cast matches the scalar type.
                Result_Cnt = (int)myCommand.ExecuteScalar();
            }
            finally
            {
                // The finally block disposes the command and closes the connection whether or not
                // the scalar read succeeds.
                myCommand.Dispose();
                myConn.Close();
            }
            // The count is stored under one fixed cache key that every caller shares, so this
            // call's own count is returned rather than read back from it.
            currentContext.Cache["GetCount_HumClockRec"] = Result_Cnt;
            return Result_Cnt;
        }
        else
        {
            String SetCreate_Date = "";
            // As in the paged query, a non-numeric date throws before the connection opens, and
            // the literal keeps @mg_id as the only bound parameter.
            SetCreate_Date = SetCreate_Date + " ( c.ClockDate = '" + System.Convert.ToInt32(set_ClockDate) + "' ) ";

            Sql_Cmd = ""
                        + "SELECT IDENTITY(int, 1, 1) AS RowNumber, c.SourceText,c.ClockDate,c.ClockTime,c.PersonID INTO #temp ";

            if (mg_id == "Admin" || mg_id == "Oper")
            {
                Sql_Cmd = Sql_Cmd + ""
                            + " From HumClockRec c where ";
            }
            else
            {
                Sql_Cmd = Sql_Cmd + ""
                            + " From HumClockRec c where ( c.PersonID = @mg_id ) and ";
            }

            Sql_Cmd = Sql_Cmd + "" + SetCreate_Date;

            // The count batch differs from the paged one only in its final SELECT, so the two stay
            // consistent only if their filters are edited together.
            Sql_Cmd = Sql_Cmd + " ORDER BY c.ClockDate,c.ClockTime DESC ;"
                        + " SELECT Count(*) from #temp; "
                        + " DROP TABLE #temp ";

            SqlCommand myCommand = new SqlCommand();
            myCommand.Connection = myConn;
            myCommand.CommandText = Sql_Cmd;
            myCommand.Parameters.AddWithValue("mg_id", mg_id);

            myConn.Open();
            try
            {
                Result_Cnt = (int)myCommand.ExecuteScalar();
            }
            finally
            {
                myCommand.Dispose();
                myConn.Close();
            }
            currentContext.Cache["GetCount_HumClockRec"] = Result_Cnt;
            return Result_Cnt;
        }

    }
}
