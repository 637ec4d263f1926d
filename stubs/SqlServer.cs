// A stand-in for SQL Server, for trying and testing the site: it is not SQL Server.
// It serves the part of TDS 7.4 that System.Data.SqlClient uses here (PRELOGIN without
// encryption, LOGIN7, RPC sp_executesql with NVARCHAR and INTN parameters) on 127.0.0.1:1433
// and runs each statement in SQLite. Usage: mono SqlServer.exe schema.sql [records.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

/// <summary>
/// SQL Server 的替身：每個連線一個執行緒，SQL 交給 SQLite
/// </summary>
public class SqlServer
{
    static String Db_ConnString = "";

    //定序 SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    Stream Net;
    SqliteConnection Db_Conn;
    MemoryStream Out = new MemoryStream();
    BinaryWriter W;

    /// <summary>
    /// 建立資料庫並執行命令列上的 .sql 檔，再接受連線
    /// </summary>
    public static void Main(String[] args)
    {
        String Db_File = Path.Combine(Path.GetTempPath(), "SqlServer_stub.db");
        // Data lives in a temporary file that is deleted and rebuilt from the .sql files on each
        // start, whereas a SQL Server database keeps its data across restarts.
        File.Delete(Db_File);
        Db_ConnString = "Data Source=" + Db_File;
        using (SqliteConnection myConn = new SqliteConnection(Db_ConnString))
        {
            myConn.Open();
            foreach (String Sql_File in args)
            {
                new SqliteCommand(File.ReadAllText(Sql_File), myConn).ExecuteNonQuery();
            }
        }
        TcpListener Listener = new TcpListener(IPAddress.Loopback, 1433);
        Listener.Start();
        while (true)
        {
            TcpClient Client = Listener.AcceptTcpClient();
            new Thread(() => new SqlServer().Serve(Client.GetStream())).Start();
        }
    }

    /// <summary>
    /// 讀取用戶端的每個訊息並回應
    /// </summary>
    void Serve(Stream net)
    {
        Net = net;
        W = new BinaryWriter(Out);
        byte[] Head = new byte[8];
        try
        {
            while (true)
            {
                MemoryStream Msg = new MemoryStream();
                bool Reset = Db_Conn == null;
                do
                {
                    if (!ReadFull(Head))
                    {
                        return;
                    }
                    byte[] Body = new byte[(Head[2] << 8 | Head[3]) - 8];
                    ReadFull(Body);
                    Msg.Write(Body, 0, Body.Length);
                    Reset |= (Head[1] & 0x18) != 0;
                } while ((Head[1] & 0x01) == 0);

                // 重設連線 (RESETCONNECTION) 時換一個 SQLite 連線，暫存資料表隨之消失
                if (Reset)
                {
                    Db_Conn?.Close();
                    Db_Conn = new SqliteConnection(Db_ConnString);
                    Db_Conn.Open();
                }

                if (Head[0] == 0x12)
                {
                    // PRELOGIN：ENCRYPTION = NOT_SUP
                    W.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                }
                else if (Head[0] == 0x10)
                {
                    // LOGIN7：ENVCHANGE 定序、LOGINACK (TDS 7.4)、DONE
                    W.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                    W.Write(Collation);
                    W.Write(new byte[] { 0, 0xAD, 28, 0, 1, 0x74, 0, 0, 4 });
                    B_VarChar("SqlServer");
                    W.Write(new byte[] { 11, 0, 0, 0 });
                    // Any login is accepted because the user name and password in LOGIN7 are never
                    // read, unlike SQL Server, which checks them and refuses a bad login.
                    Done(0xFD, 0, 0);
                }
                else if (Head[0] == 0x03)
                {
                    // Only RPC requests run SQL, so a SQL batch or any other message type gets an
                    // empty reply here, whereas SQL Server runs batches.
                    Rpc(Msg.ToArray());
                }
                Send();
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            Db_Conn?.Close();
            Net.Close();
        }
    }

    /// <summary>
    /// 執行 sp_executesql：@stmt 以分號分句，各句回傳結果集與 DONEINPROC
    /// </summary>
    void Rpc(byte[] m)
    {
        // 略過 ALL_HEADERS、程序 (0xFFFF + ID 或名稱) 與 OptionFlags
        int Pos = BitConverter.ToInt32(m, 0);
        // The procedure's ID or name is only skipped, so every RPC runs as sp_executesql, unlike
        // SQL Server, which runs the procedure that was named.
        int Name_Len = BitConverter.ToUInt16(m, Pos);
        Pos += (Name_Len == 0xFFFF ? 4 : 2 + Name_Len * 2) + 2;

        List<SqliteParameter> Params = new List<SqliteParameter>();
        while (Pos < m.Length)
        {
            String Name = Encoding.Unicode.GetString(m, Pos + 1, m[Pos] * 2);
            Pos += 2 + m[Pos] * 2;
            object Value = null;
            int Len;
            if (m[Pos] == 0x26)
            {
                // INTN：型別、最大長度、長度、值
                Len = m[Pos + 2];
                if (Len > 0)
                {
                    Value = BitConverter.ToInt32(m, Pos + 3);
                }
                Pos += 3 + Len;
            }
            else
            {
                // NVARCHAR：型別、最大長度、定序、長度 (0xFFFF 為 NULL)、值
                Len = BitConverter.ToUInt16(m, Pos + 8);
                if (Len != 0xFFFF)
                {
                    Value = Encoding.Unicode.GetString(m, Pos + 10, Len);
                    Pos += Len;
                }
                Pos += 10;
            }
            Params.Add(new SqliteParameter(Name, Value));
        }

        int Status = 0;
        // Params[0] 為 @stmt，Params[1] 為 @params 宣告
        foreach (String Stmt in ((String)Params[0].Value).Split(';'))
        {
            if (Stmt.Trim() == "")
            {
                continue;
            }
            try
            {
                Run(Stmt, Params.GetRange(2, Params.Count - 2));
            }
            catch (SqliteException Ex)
            {
                // ERROR：Number、State、Class 16、訊息、空的伺服器與程序名稱、行號
                W.Write((byte)0xAA);
                W.Write((short)(14 + Ex.Message.Length * 2));
                // Every SQLite failure is reported with the same fixed number and state, unlike
                // SQL Server, which gives each kind of error its own number.
                W.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 });
                W.Write((short)Ex.Message.Length);
                W.Write(Encoding.Unicode.GetBytes(Ex.Message));
                W.Write((short)0);
                W.Write(1);
                Status = 0x02;
                Done(0xFF, Status, 0);
                break;
            }
        }
        // RETURNSTATUS 與 DONEPROC
        W.Write((byte)0x79);
        W.Write(Status / 2);
        Done(0xFE, Status, 0);
    }

    /// <summary>
    /// 改寫 SQLite 沒有的 T-SQL 後執行一句
    /// </summary>
    void Run(String Stmt, List<SqliteParameter> Params)
    {
        // SELECT IDENTITY(int, 1, 1) AS c, ... INTO #t ... ORDER BY o 改為依 o 編號的暫存資料表
        String Sql = Regex.Replace(Stmt, @"^\s*SELECT\s+IDENTITY\s*\(\s*int\s*,\s*1\s*,\s*1\s*\)\s+AS\s+(\w+)\s*,(.*?)\s+INTO\s+(#\w+)(.*)\s+ORDER\s+BY\s+(.*)$",
            "CREATE TEMP TABLE $3 AS SELECT row_number() OVER (ORDER BY $5) AS $1, $2 $4 ORDER BY $5", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        SqliteCommand Db_Cmd = new SqliteCommand(Regex.Replace(Sql, @"#\w+", "\"$0\""), Db_Conn);
        Db_Cmd.Parameters.AddRange(Params.ToArray());
        List<object[]> Rows = new List<object[]>();
        using (SqliteDataReader Rdr = Db_Cmd.ExecuteReader())
        {
            int Count = Rdr.RecordsAffected;
            while (Rdr.Read())
            {
                object[] Row = new object[Rdr.FieldCount];
                Rdr.GetValues(Row);
                Rows.Add(Row);
            }
            if (Rdr.FieldCount > 0)
            {
                // COLMETADATA：有整數的欄為 INTN(4)，其餘為 NVARCHAR(4000)
                Count = Rows.Count;
                bool[] Is_Int = new bool[Rdr.FieldCount];
                W.Write((byte)0x81);
                W.Write((short)Rdr.FieldCount);
                for (int i = 0; i < Rdr.FieldCount; i++)
                {
                    // Column types come from the values: a column with an integer in any row is
                    // sent as a 4-byte int and all others as text, whereas SQL Server sends each
                    // column's declared type.
                    Is_Int[i] = Rows.Exists(Row => Row[i] is int || Row[i] is long);
                    W.Write(0);
                    W.Write((short)1);
                    W.Write(Is_Int[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F });
                    if (!Is_Int[i])
                    {
                        W.Write(Collation);
                    }
                    B_VarChar(Rdr.GetName(i));
                }
                foreach (object[] Row in Rows)
                {
                    W.Write((byte)0xD1);
                    for (int i = 0; i < Row.Length; i++)
                    {
                        if (Row[i] is DBNull)
                        {
                            W.Write(Is_Int[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                        }
                        else if (Is_Int[i])
                        {
                            W.Write((byte)4);
                            W.Write(Convert.ToInt32(Row[i]));
                        }
                        else
                        {
                            byte[] Text = Encoding.Unicode.GetBytes(Row[i].ToString());
                            W.Write((short)Text.Length);
                            W.Write(Text);
                        }
                    }
                }
            }
            // DONEINPROC：DONE_MORE，知道筆數時加 DONE_COUNT
            Done(0xFF, Count < 0 ? 0x01 : 0x11, Math.Max(Count, 0));
        }
    }

    /// <summary>
    /// 寫入 DONE、DONEPROC 或 DONEINPROC
    /// </summary>
    void Done(byte Token, int Status, long Row_Count)
    {
        W.Write(Token);
        W.Write((short)Status);
        W.Write((short)0);
        W.Write(Row_Count);
    }

    /// <summary>
    /// 寫入 B_VARCHAR：字元數與 UTF-16 字串
    /// </summary>
    void B_VarChar(String Text)
    {
        W.Write((byte)Text.Length);
        W.Write(Encoding.Unicode.GetBytes(Text));
    }

    /// <summary>
    /// 將回應切成 4096 位元組以內的封包送出
    /// </summary>
    void Send()
    {
        byte[] Data = Out.ToArray();
        Out.SetLength(0);
        int Pos = 0;
        byte Packet_Id = 1;
        do
        {
            int Len = Math.Min(4088, Data.Length - Pos);
            byte[] Head = { 0x04, (byte)(Pos + Len == Data.Length ? 1 : 0), (byte)((Len + 8) >> 8), (byte)(Len + 8), 0, 0, Packet_Id++, 0 };
            Net.Write(Head, 0, 8);
            Net.Write(Data, Pos, Len);
            Pos += Len;
        } while (Pos < Data.Length);
    }

    /// <summary>
    /// 讀滿緩衝區；連線已關閉時回傳 false
    /// </summary>
    bool ReadFull(byte[] Buf)
    {
        for (int Got = 0, n; Got < Buf.Length; Got += n)
        {
            if ((n = Net.Read(Buf, Got, Buf.Length - Got)) <= 0)
            {
                return false;
            }
        }
        return true;
    }
}
