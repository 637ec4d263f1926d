<%@ Page Language="C#" %>
<script runat="server">
    /// <summary>
    /// Mono 的 ObjectDataSource 只以 SelectParameters 呼叫 SelectCountMethod，
    /// 在此補上分頁參數，才找得到 GetCount_HumClockRec
    /// </summary>
    protected void ODS_HumClockRec_Selecting(object sender, ObjectDataSourceSelectingEventArgs e)
    {
        if (e.ExecutingSelectCount)
        {
            e.InputParameters["SortColumn"] = e.Arguments.SortExpression;
            e.InputParameters["startRowIndex"] = e.Arguments.StartRowIndex;
            e.InputParameters["maximumRows"] = e.Arguments.MaximumRows;
        }
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>打卡紀錄</title>
</head>
<body>
    <form id="form1" runat="server">
        <%-- Mono 的 GridView 無法由 SqlDataReader 自動產生欄位，故逐一列出 --%>
        <asp:GridView ID="GV_HumClockRec" runat="server" AllowPaging="True" AutoGenerateColumns="False" DataSourceID="ODS_HumClockRec">
            <Columns>
                <asp:BoundField DataField="RowNumber" HeaderText="序號" />
                <asp:BoundField DataField="ClockDate" HeaderText="打卡日期" />
                <asp:BoundField DataField="ClockTime" HeaderText="打卡時間" />
                <asp:BoundField DataField="PersonID" HeaderText="員工編號" />
                <asp:BoundField DataField="SourceText" HeaderText="來源" />
            </Columns>
        </asp:GridView>
        <asp:ObjectDataSource ID="ODS_HumClockRec" runat="server" TypeName="ODS_HumClockRec_DataReader"
            SelectMethod="Select_HumClockRec" SelectCountMethod="GetCount_HumClockRec" EnablePaging="True"
            SortParameterName="SortColumn" OnSelecting="ODS_HumClockRec_Selecting">
            <SelectParameters>
                <%-- mg_id 代替登入者的帳號 --%>
                <asp:QueryStringParameter Name="mg_id" QueryStringField="mg_id" Type="String" />
                <asp:QueryStringParameter Name="ClockDate" QueryStringField="ClockDate" Type="String" />
                <asp:QueryStringParameter Name="set_ClockDate" QueryStringField="set_ClockDate" DefaultValue="19110101" Type="String" />
            </SelectParameters>
        </asp:ObjectDataSource>
    </form>
</body>
</html>
