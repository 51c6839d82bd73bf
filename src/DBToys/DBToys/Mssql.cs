/*
 * Static helpers that run SQL Server statements, opening a fresh connection from
 * Settings.ConnectionString on each call. Results come back in a Hashtable instead of through
 * exceptions. Statement text is built by joining the caller's table, column, filter and ordering
 * fragments, so callers pass whole clauses such as "WHERE ..." or "ORDER BY ...". Insert and
 * update values are sent as parameters named "@" plus each key of the supplied Hashtable. Failures
 * are caught and reported under "Error", so callers should check that key before reading others.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.SqlClient;

namespace DBToys
{
    public class Mssql
    {
        /// <summary>
        /// Returns the rows as "DataSet", again as "DataTable", and their number as "DataCount".
        /// Where and OrderBy are inserted verbatim after a space, so each must carry its keyword or
        /// be empty.
        /// </summary>
        public static Hashtable SimpleQuery(string TableName, string Where, string OrderBy, string Columns)
        {
            Hashtable Return = new Hashtable();
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                DataSet dset = new DataSet();
                DataTable dtable = new DataTable();

                SqlDataAdapter da = new SqlDataAdapter("SELECT " + Columns + " FROM " + TableName + " " + Where + " " + OrderBy, con);
                // Each Fill runs the SELECT again, so the query executes twice: once into the
                // DataSet's first table and once into the separate DataTable.
                da.Fill(dset);
                da.Fill(dtable);

                // Zero rows still returns the data entries, with "Error" = "No Data" added beside
                // them, so a caller checking only "Error" treats an empty result as a failure.
                if (dset.Tables[0].Rows.Count == 0)
                {
                    Return.Add("Error", "No Data");
                }

                Return.Add("DataSet", dset);
                Return.Add("DataTable", dtable);
                Return.Add("DataCount", dset.Tables[0].Rows.Count);

                con.Close();
                da.Dispose();
            }
            catch (Exception ex)
            {
                // Entries added before the exception stay in the table next to the message.
                Return.Add("Error", ex.Message);
            }
            return Return;
        }
        public static String SimpleTextQuery(string TableName, string Where, string OrderBy, string Columns)
        {
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                SqlCommand cmd = new SqlCommand("SELECT " + Columns + " FROM " + TableName + " " + Where + " " + OrderBy, con);
                // A query with no rows makes ExecuteScalar return null, and ToString then throws,
                // so "no row" and a failure both yield the marker string. A NULL value gives an
                // empty string.
                String result = cmd.ExecuteScalar().ToString();

                con.Close();
                cmd.Dispose();

                return result;
            }
            catch
            {
                return "<!error!>";
            }
        }
        public static Hashtable InsertData(string TableName, Hashtable ColumnsValues)
        {
            Hashtable Return = new Hashtable();
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                SqlCommand cmd = new SqlCommand("", con);
                string ParamsList = "";
                string ColumnNames = "";
                int count = 0;
                // Keys Name and Age give "Name,Age" and "@Name,@Age". Hashtable key order is
                // unspecified, but both lists are built in the same pass, so they stay aligned.
                // The count check leaves off the trailing comma.
                foreach (String column in ColumnsValues.Keys)
                {
                    count++;
                    ColumnNames += column;
                    ParamsList += "@" + column;
                    cmd.Parameters.AddWithValue("@" + column, ColumnsValues[column]);
                    if (count != ColumnsValues.Keys.Count)
                    {
                        ColumnNames += ",";
                        ParamsList += ",";
                    }
                }
                // SCOPE_IDENTITY in the same batch returns the identity made by this insert. If
                // the table has no identity column it is NULL, and Convert.ToInt32 throws, which
                // ends up under "Error".
                cmd.CommandText = "INSERT INTO " + TableName + "(" + ColumnNames + ") VALUES(" + ParamsList + ") SELECT SCOPE_IDENTITY()";

                int Identity = Convert.ToInt32(cmd.ExecuteScalar());
                Return.Add("Identity", Identity);

                return Return;
            }
            catch (Exception ex)
            {
                Return.Add("Error", ex.Message);
                return Return;
            }
        }
        /// <summary>
        /// Looks up IdentityColumn in the first row matching Where and returns it without
        /// inserting. An insert happens only when no value is found. Here Where is placed after a
        /// literal "Where", so it must not repeat the keyword.
        /// </summary>
        public static Hashtable InsertData(string TableName, Hashtable ColumnsValues, string Where, string IdentityColumn)
        {
            Hashtable Return = new Hashtable();
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                SqlCommand cmd = new SqlCommand("", con);
                string newID = "";

                cmd.CommandText = "SELECT " + IdentityColumn + " From " + TableName + " Where " + Where;
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    newID = rdr[IdentityColumn].ToString();
                }
                // The reader is disposed before the next command runs on the same connection,
                // because that connection allows one open reader at a time.
                rdr.Dispose();

                cmd = new SqlCommand("", con);
                // An empty id means either no matching row or a NULL identity value, and both lead
                // to an insert.
                if (newID == "")
                {
                    string ParamsList = "";
                    string ColumnNames = "";
                    int count = 0;
                    foreach (String column in ColumnsValues.Keys)
                    {
                        count++;
                        ColumnNames += column;
                        ParamsList += "@" + column;
                        cmd.Parameters.AddWithValue("@" + column, ColumnsValues[column]);
                        if (count != ColumnsValues.Keys.Count)
                        {
                            ColumnNames += ",";
                            ParamsList += ",";
                        }
                    }
                    cmd.CommandText = "INSERT INTO " + TableName + "(" + ColumnNames + ") VALUES(" + ParamsList + ") SELECT SCOPE_IDENTITY()";

                    newID = cmd.ExecuteScalar().ToString();
                }

                // A lookup value that isn't an integer throws here and is returned under "Error".
                Return.Add("Identity", Convert.ToInt32(newID));
                return Return;
            }
            catch (Exception ex)
            {
                Return.Add("Error", ex.Message);
                return Return;
            }

        }
        public static Hashtable UpdateData(string TableName, string Where, Hashtable ColumnsValues)
        {
            Hashtable Return = new Hashtable();
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                SqlCommand cmd = new SqlCommand("", con);
                string Params = "";
                int count = 0;
                foreach (String column in ColumnsValues.Keys)
                {
                    count++;
                    // Keys Name and Age give "Name = @Name,Age = @Age".
                    Params += column + " = @" + column;
                    cmd.Parameters.AddWithValue("@" + column, ColumnsValues[column]);
                    if (count != ColumnsValues.Keys.Count)
                    {
                        Params += ",";
                    }
                }
                // Where is appended verbatim, so an empty Where updates every row. On success the
                // returned table is empty and reports no row count.
                cmd.CommandText = "UPDATE " + TableName + " SET " + Params + " " + Where;

                cmd.ExecuteNonQuery();

                return Return;

            }
            catch (Exception ex)
            {
                Return.Add("Error", ex.Message);
                return Return;
            }
        }
        public static Hashtable ExecuteSQL(string SQLCommand)
        {
            Hashtable Return = new Hashtable();
            try
            {
                using SqlConnection con = new SqlConnection(Settings.ConnectionString);
                con.Open();

                SqlCommand cmd = new SqlCommand(SQLCommand, con);
                // "Value" holds the first column of the first row. It is null when there are no
                // rows or no result set, and DBNull for a NULL.
                Return.Add("Value", cmd.ExecuteScalar());

                con.Close();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Return.Add("Error", ex.Message);
            }
            return Return;
        }
    }
}
