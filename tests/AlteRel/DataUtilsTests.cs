/*
 * Checks how DataUtils turns a DataRow into SQL text and back. Insert and update builders are
 * checked column by column, then the insert-to-values rewrite, escaping, date formats, row
 * differences and model-to-row mapping. Most checks are pure string comparisons against a fixed
 * six-column row. The last test runs a built statement on a MariaDB server and a SQLite file, so
 * it needs the server named by TestSupport.MariaDb.
 */
using System.Data;
using System.Globalization;
using AlteRel;
using Xunit;

namespace Tests.AlteRel;

public class DataUtilsTests
{
    /// <summary>
    /// Builds a detached row with one column per type the builders handle: int, string, a DBNull
    /// string, DateTime and a byte array. Each call makes a new table, so tests can change the row
    /// freely.
    /// </summary>
    private static DataRow SampleRow()
    {
        var t = new DataTable();
        t.Columns.Add("id", typeof(int));
        t.Columns.Add("name", typeof(string));
        t.Columns.Add("pwd", typeof(string));
        t.Columns.Add("note", typeof(string));
        t.Columns.Add("at", typeof(DateTime));
        t.Columns.Add("data", typeof(byte[]));
        DataRow r = t.NewRow();
        r["id"] = 7;
        r["name"] = "pump";
        r["pwd"] = "secret";
        r["note"] = DBNull.Value;
        r["at"] = new DateTime(2024, 1, 2, 3, 4, 5);
        r["data"] = new byte[] { 1 };
        return r;
    }

    [Fact]
    public void BuildInsertQuery_writes_each_column_type_and_skips_binary()
    {
        // The insert form quotes names and string values, writes DBNull as null and drops the
        // byte[] column entirely.
        Assert.Equal("insert into `t` set `id`=7,`name`='pump',`pwd`='secret',`note`=null,`at`='2024-01-02 03:04:05'",
            DataUtils.BuildInsertQuery(SampleRow(), "t"));
        // The third argument lists columns to leave out; here only id disappears.
        Assert.Equal("insert into `t` set `name`='pump',`pwd`='secret',`note`=null,`at`='2024-01-02 03:04:05'",
            DataUtils.BuildInsertQuery(SampleRow(), "t", new List<string> { "id" }));
        // Specific columns are matched without regard to case, since "NAME" selects the lower-case
        // name column.
        Assert.Equal("insert into `t` set `name`='pump'",
            DataUtils.BuildInsertQuery(SampleRow(), "t", specificcolumns: new List<string> { "NAME" }));
        // A row whose table has no columns yields an empty string rather than a statement with an
        // empty set list.
        Assert.Equal(string.Empty, DataUtils.BuildInsertQuery(new DataTable().NewRow(), "t"));
    }

    [Fact]
    public void Password_columns_are_stored_hashed()
    {
        // Naming pwd both as a password column and as the only specific column leaves a single
        // assignment whose value is a hash.
        string insert = DataUtils.BuildInsertQuery(SampleRow(), "t", passwordcolumns: new List<string> { "pwd" }, specificcolumns: new List<string> { "pwd" });
        // Strips the fixed prefix and the closing quote to leave the stored hash, which must
        // verify against the plain password.
        string hash = insert.Substring("insert into `t` set `pwd`='".Length).TrimEnd('\'');
        Assert.True(PasswordHasher.VerifyPassword("secret", hash));

        // The update builder takes an ignore list, a where clause and the password columns, so
        // only pwd is left to set.
        string update = DataUtils.BuildUpdateQuery(SampleRow(), "t", new List<string> { "id", "name", "note", "at" }, "id=7", new List<string> { "pwd" });
        Assert.StartsWith("update `t` set pwd='", update);
        // Takes the 108 characters after the prefix as the hash, so this check depends on the hash
        // having exactly that length.
        Assert.True(PasswordHasher.VerifyPassword("secret", update.Substring("update `t` set pwd='".Length, 108)));
    }

    [Fact]
    public void BuildUpdateQuery_sets_columns_with_the_where_clause()
    {
        // Unlike the insert form, update writes column names without backticks and appends the
        // where clause after a space.
        Assert.Equal("update `t` set id=7,name='pump',pwd='secret',note=null,at='2024-01-02 03:04:05' where id=7",
            DataUtils.BuildUpdateQuery(SampleRow(), "t", whereclause: "id=7"));
        // With no where clause nothing follows the set list, and the byte[] column is skipped even
        // though it is not ignored.
        Assert.Equal("update `t` set name='pump'",
            DataUtils.BuildUpdateQuery(SampleRow(), "t", new List<string> { "id", "pwd", "note", "at" }));
        // "data" holds the letters of "at", which is still set.
        Assert.Equal("update `t` set id=7,name='pump',at='2024-01-02 03:04:05'",
            DataUtils.BuildUpdateQuery(SampleRow(), "t", new List<string> { "pwd", "note", "data" }));
    }

    [Fact]
    public void Insert_set_converts_to_values_and_gains_on_duplicate_key()
    {
        // The SET form is rewritten as a column list and a VALUES list with upper-case keywords
        // and a trailing semicolon. Any backticks on the table and column names are kept.
        Assert.Equal("INSERT INTO t (a, b) VALUES (1, 'x');", DataUtils.ConvertInsertSetToValues("INSERT INTO t SET a=1, b='x'"));
        Assert.Equal("INSERT INTO `t` (`id`, `name`) VALUES (7, 'pump');", DataUtils.ConvertInsertSetToValues("insert into `t` set `id`=7,`name`='pump'"));
        Assert.Equal("INSERT INTO `settings` (`k`) VALUES ('v');", DataUtils.ConvertInsertSetToValues("insert into `settings` set `k`='v'"));
        // Input that is not an insert, or a SET pair without "=", gives an empty string.
        Assert.Equal(string.Empty, DataUtils.ConvertInsertSetToValues("update t set a=1"));
        Assert.Equal(string.Empty, DataUtils.ConvertInsertSetToValues("INSERT INTO t SET a"));
        // The set list is repeated after ON DUPLICATE KEY UPDATE, so a key clash overwrites every
        // listed column. Empty input stays empty.
        Assert.Equal("insert into `t` set `a`=1 ON DUPLICATE KEY UPDATE `a`=1", DataUtils.AddOnDuplicateKey("insert into `t` set `a`=1"));
        Assert.Equal(string.Empty, DataUtils.AddOnDuplicateKey(""));
        Assert.Equal("insert into `assets` set `a`=1 ON DUPLICATE KEY UPDATE `a`=1", DataUtils.AddOnDuplicateKey("insert into `assets` set `a`=1"));
    }

    [Fact]
    public void Numbers_keep_a_decimal_point_under_a_comma_culture()
    {
        var t = new DataTable();
        t.Columns.Add("price", typeof(decimal));
        t.Columns.Add("rate", typeof(double));
        DataRow r = t.Rows.Add(3.459m, 0.5);
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German formatting uses a comma as the decimal separator. The builders must still write a
        // point so the SQL parses.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("insert into `t` set `price`=3.459,`rate`=0.5", DataUtils.BuildInsertQuery(r, "t"));
            Assert.Equal("update `t` set price=3.459,rate=0.5", DataUtils.BuildUpdateQuery(r, "t"));
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave the culture changed for
            // later code on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Escaping()
    {
        // A quote and a backslash each get a backslash before them; null becomes empty.
        Assert.Equal(@"it\'s a \\ path", DataUtils.EscapeString(@"it's a \ path"));
        Assert.Equal(string.Empty, DataUtils.EscapeString(null));
        // escapeText also trims the surrounding spaces before escaping.
        Assert.Equal(@"a\'b", DataUtils.escapeText(" a'b "));
        Assert.Equal(string.Empty, DataUtils.escapeText(null));
        DataRow r = DataUtils.EscapeDataRow(SampleRow());
        r["name"] = "o'neil";
        Assert.Equal(@"o\'neil", DataUtils.EscapeDataRow(r)["name"]);
        // Non-string columns pass through the row escaper unchanged.
        Assert.Equal(7, r["id"]);
    }

    [Fact]
    public void Date_and_time_formats()
    {
        var dt = new DateTime(2024, 12, 31, 23, 59, 58);
        Assert.Equal("2024-12-31", DataUtils.FMySQLDate(dt));
        // The time format stops at minutes, while the TimeSpan variant keeps seconds.
        Assert.Equal("23:59", DataUtils.FMySQLTime(dt));
        Assert.Equal("2024-12-31 23:59:58", DataUtils.FMySQLDateTime(dt));
        Assert.Equal(string.Empty, DataUtils.FMySQLDateTime(null));
        Assert.Equal("01:02:03", DataUtils.FMySQLTimeFromTimeSpan(new TimeSpan(1, 2, 3)));
    }

    [Fact]
    public void GetDataTableDifferences_gives_source_rows_missing_from_the_target()
    {
        DataTable Table(params int[] ids)
        {
            var t = new DataTable();
            t.Columns.Add("id", typeof(int));
            foreach (int id in ids) t.Rows.Add(id);
            return t;
        }

        // Source ids 1, 2 and 3 against target id 2 leave 1 and 3, returned in source order.
        List<DataRow> diff = DataUtils.GetDataTableDifferences(Table(1, 2, 3), Table(2), "id");
        Assert.Equal(new[] { 1, 3 }, diff.Select(r => (int)r["id"]));
        // A key column that does not exist gives null, not an empty list.
        Assert.Null(DataUtils.GetDataTableDifferences(Table(1), Table(1), "nope"));
    }

    /// <summary>
    /// Nullable members let the test check how missing values map to DBNull and back.
    /// </summary>
    public class Model
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? Score { get; set; }
        public DateTime? Seen { get; set; }
    }

    [Fact]
    public void A_model_goes_to_a_data_row_and_back()
    {
        DataRow row = new Model { Id = 3, Name = "x", Score = 9 }.ToDataRow();
        // An int? property becomes a plain int column, and a null DateTime? is stored as DBNull.
        Assert.Equal(typeof(int), row.Table.Columns["Score"].DataType);
        Assert.Equal(DBNull.Value, row["Seen"]);

        Model back = row.ToModel<Model>();
        Assert.Equal(3, back.Id);
        Assert.Equal("x", back.Name);
        Assert.Equal(9, back.Score);
        // DBNull in the row comes back as a null property.
        Assert.Null(back.Seen);
    }

    [Fact]
    public async Task A_built_query_runs_on_MariaDB_and_its_values_form_on_SQLite()
    {
        // A random 12-character suffix keeps concurrent runs from sharing a table or a SQLite
        // file.
        string table = "built_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        string sqlite = "Data Source=" + Path.Combine(Path.GetTempPath(), table + ".db");
        try
        {
            await DataAccess.ExecuteSQL($"create table {table} (id int primary key, name varchar(20), note varchar(20), at datetime)", TestSupport.MariaDb);
            await DataAccess.ExecuteSQL($"create table {table} (id int primary key, name text, note text, at text)", sqlite, null, DBTypes.SQLite);
            // pwd and data are ignored because neither test table has those columns.
            var ignored = new List<string> { "pwd", "data" };
            string insert = DataUtils.BuildInsertQuery(SampleRow(), table, ignored);

            // ExecuteSQL returns the affected row count, so a single inserted row gives 1.
            Assert.Equal(1, await DataAccess.ExecuteSQL(insert, TestSupport.MariaDb));
            DataRow changed = SampleRow();
            changed["name"] = "renamed";
            // Re-running the same key with the duplicate-key clause updates the row instead of
            // failing on the primary key. Only one row remains, carrying the new name.
            await DataAccess.ExecuteSQL(DataUtils.AddOnDuplicateKey(DataUtils.BuildInsertQuery(changed, table, ignored)), TestSupport.MariaDb);
            DataTable dt = await DataAccess.FillDataTable($"select name, at from {table}", TestSupport.MariaDb, DBTypes.MariaDB);
            Assert.Equal("renamed", Assert.Single(dt.AsEnumerable())["name"]);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), dt.Rows[0]["at"]);

            // SQLite does not accept the INSERT ... SET form, so the statement goes through
            // ConvertInsertSetToValues first.
            Assert.Equal(1, await DataAccess.ExecuteSQL(DataUtils.ConvertInsertSetToValues(insert), sqlite, null, DBTypes.SQLite));
            Assert.Equal("pump", await DataAccess.ExecuteScalarSQL($"select name from {table}", sqlite, DBTypes.SQLite));
        }
        finally
        {
            // Only the MariaDB table needs dropping from the server.
            await DataAccess.ExecuteSQL($"drop table if exists {table}", TestSupport.MariaDb);
        }
    }
}
