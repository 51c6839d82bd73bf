#:project DBToys/DBToys.csproj
// DBToys example: makes each call of Mssql once and prints what comes back.
using System.Collections;
using System.Data;
using DBToys;

Settings.ConnectionString = args[0];
Print(Mssql.ExecuteSQL("DROP TABLE IF EXISTS People; CREATE TABLE People (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(50), Age INT)"));
Print(Mssql.InsertData("People", new Hashtable { { "Name", "Ada" }, { "Age", 36 } }));
Print(Mssql.InsertData("People", new Hashtable { { "Name", "Ada" } }, "Name = 'Ada'", "Id"));
Print(Mssql.UpdateData("People", "WHERE Id = 1", new Hashtable { { "Age", 37 } }));
Print(Mssql.SimpleQuery("People", "", "ORDER BY Id", "Id, Name, Age"));
Console.WriteLine(Mssql.SimpleTextQuery("People", "WHERE Id = 1", "", "Name"));

static void Print(Hashtable answer)
{
    foreach (DictionaryEntry entry in answer)
    {
        Console.WriteLine(entry.Key + ": " + (entry.Value is DataTable table ? string.Join(", ", table.Rows[0].ItemArray) : entry.Value));
    }
    Console.WriteLine("--");
}
