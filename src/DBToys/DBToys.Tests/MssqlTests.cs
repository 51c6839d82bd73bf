using System.Collections;
using System.Data;
using System.IO;
using SqlServer;
using Xunit;

namespace DBToys.Tests;

public class MssqlTests
{
    static readonly string Server = "Server=127.0.0.1," + new TdsServer(Path.GetTempFileName()).Start(0) + ";User ID=sa;Password=any";

    public MssqlTests()
    {
        Settings.ConnectionString = Server;
    }

    // A new table with the rows 1 Zoë and 2 Bob.
    static void Table(string name)
    {
        Assert.Null(Mssql.ExecuteSQL("CREATE TABLE " + name + " (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Score FLOAT); INSERT INTO " + name + " (Name) VALUES ('Zoë'), ('Bob')")["Error"]);
    }

    [Fact]
    public void ExecuteSQLAnswersTheFirstValue()
    {
        Table("Exec");
        Assert.Equal("2", Mssql.ExecuteSQL("SELECT COUNT(*) FROM Exec")["Value"].ToString());
    }

    [Fact]
    public void InsertDataAnswersTheNewIdentity()
    {
        Table("Ins");
        Assert.Equal(3, Mssql.InsertData("Ins", new Hashtable { { "Name", "Eve" } })["Identity"]);
    }

    [Fact]
    public void InsertDataFindsTheRowOrInsertsIt()
    {
        Table("Find");
        Assert.Equal(2, Mssql.InsertData("Find", new Hashtable { { "Name", "Bob" } }, "Name = 'Bob'", "Id")["Identity"]);
        Assert.Equal(3, Mssql.InsertData("Find", new Hashtable { { "Name", "Eve" } }, "Name = 'Eve'", "Id")["Identity"]);
        Assert.Equal("3", Mssql.SimpleTextQuery("Find", "", "", "COUNT(*)"));
    }

    [Fact]
    public void UpdateDataChangesOnlyTheRowsItsWhereNames()
    {
        Table("Upd");
        Assert.Empty(Mssql.UpdateData("Upd", "WHERE Id = 2", new Hashtable { { "Score", 2.5 }, { "Name", 7 } }));
        Assert.Equal("7", Mssql.SimpleTextQuery("Upd", "WHERE Score = 2.5", "", "Name"));
        Assert.Equal("Zoë", Mssql.SimpleTextQuery("Upd", "WHERE Id = 1", "", "Name"));
    }

    [Fact]
    public void SimpleQueryAnswersTheAskedColumnsInOrder()
    {
        Table("Query");
        Hashtable answer = Mssql.SimpleQuery("Query", "", "ORDER BY Id DESC", "Name, Id, Score");
        Assert.Equal(2, answer["DataCount"]);
        Assert.Equal("Bob,2,", string.Join(",", ((DataTable)answer["DataTable"]).Rows[0].ItemArray));
        Assert.Equal("Zoë,1,", string.Join(",", ((DataSet)answer["DataSet"]).Tables[0].Rows[1].ItemArray));
        Assert.Equal("No Data", Mssql.SimpleQuery("Query", "WHERE Id > 2", "", "*")["Error"]);
    }

    [Fact]
    public void SimpleTextQueryAnswersTheFirstValueAsText()
    {
        Table("Text");
        Assert.Equal("Zoë", Mssql.SimpleTextQuery("Text", "", "ORDER BY Id", "Name"));
        Assert.Equal("<!error!>", Mssql.SimpleTextQuery("Text", "", "", "Nope"));
    }

    [Fact]
    public void CallsAnswerAnError()
    {
        Assert.Contains("no such table: Missing", (string)Mssql.SimpleQuery("Missing", "", "", "*")["Error"]);
        Settings.ConnectionString = null;
        Assert.True(Mssql.ExecuteSQL("SELECT 1").ContainsKey("Error"));
    }

    [Fact]
    public void ManyCallsInARowKeepAnswering()
    {
        Table("Many");
        for (int i = 0; i < 101; i++)
        {
            Assert.Null(Mssql.InsertData("Many", new Hashtable { { "Score", i } })["Error"]);
            Assert.Null(Mssql.InsertData("Many", new Hashtable { { "Name", "Bob" } }, "Name = 'Bob'", "Id")["Error"]);
            Assert.Null(Mssql.UpdateData("Many", "WHERE Id = 1", new Hashtable { { "Score", i } })["Error"]);
            Mssql.SimpleQuery("Many", "", "", "Nope");
            Mssql.SimpleTextQuery("Many", "", "", "Nope");
            Mssql.InsertData("Many", null);
            Mssql.InsertData("Many", null, "Nope", "Id");
            Mssql.UpdateData("Many", "", null);
            Mssql.ExecuteSQL("Nope");
        }
    }
}
