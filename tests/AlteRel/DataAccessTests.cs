/*
 * Runs DataAccess against SQLite and MariaDB, mostly as theories that repeat each check on both
 * engines. Each test gets its own table name and SQLite file, and Dispose drops the table on
 * MariaDB and deletes the file. The tests check affected-row counts, row mapping onto Item,
 * all-or-nothing transactions, blob binding, and null or 0 results with a logged error for an
 * empty connection string or bad SQL.
 */
using System.Data;
using AlteRel;
using AlteRel.Models;
using Xunit;

namespace Tests.AlteRel;

public class DataAccessTests : IDisposable
{
    public class Item
    {
        public long id { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
    }

    /// <summary>
    /// Twelve hex digits of a GUID keep the name short and unique per test, so runs sharing the
    /// MariaDB server never meet each other's rows.
    /// </summary>
    private readonly string table = "items_" + Guid.NewGuid().ToString("N").Substring(0, 12);
    private readonly string sqliteFile = Path.Combine(Path.GetTempPath(), "alterel-" + Guid.NewGuid().ToString("N") + ".db");

    private string Conn(DBTypes db) => db == DBTypes.SQLite ? "Data Source=" + sqliteFile : TestSupport.MariaDb;

    private async Task CreateTable(DBTypes db)
    {
        string key = db == DBTypes.SQLite ? "integer primary key autoincrement" : "int primary key auto_increment";
        await DataAccess.ExecuteSQL($"create table {table} (id {key}, name varchar(40), price decimal(10,3))", Conn(db), null, db);
    }

    public void Dispose()
    {
        // Dispose cannot await, so it blocks; "if exists" lets it succeed after a SQLite case that
        // never made the MariaDB table.
        DataAccess.ExecuteSQL($"drop table if exists {table}", TestSupport.MariaDb).GetAwaiter().GetResult();
        File.Delete(sqliteFile);
    }

    [Theory]
    [InlineData(DBTypes.SQLite)]
    [InlineData(DBTypes.MariaDB)]
    public async Task Statements_and_queries_with_and_without_parameters(DBTypes db)
    {
        await CreateTable(db);
        string cs = Conn(db);

        Assert.Equal(1, await DataAccess.ExecuteSQL($"insert into {table} (name, price) values (@name, @price)", cs, new { name = "diesel", price = 3.459m }, db));
        Assert.Equal(1, await DataAccess.ExecuteSQL($"insert into {table} (name, price) values (@name, @price)", cs, new { name = "super", price = 4.1m }, db));

        List<Item> one = await DataAccess.LoadData<Item, object>($"select id, name, price from {table} where name = @name", new { name = "super" }, cs, db);
        // Decimal equality ignores scale, so 4.1m matches a 4.100 read back from the decimal(10,3)
        // column.
        Assert.Equal(4.1m, Assert.Single(one).price);
        List<Item> all = await DataAccess.LoadData<Item, object>($"select id, name, price from {table} order by id", null, cs, db);
        Assert.Equal(new[] { "diesel", "super" }, all.Select(i => i.name));
        Assert.Equal(2, (await DataAccess.LoadData<Item>($"select id, name, price from {table}", cs, db)).Count);

        // The count comes back as an object whose integer type depends on the provider, so it is
        // widened to long before comparing.
        Assert.Equal(2L, Convert.ToInt64(await DataAccess.ExecuteScalarSQL($"select count(*) from {table}", cs, db)));

        DataTable dt = await DataAccess.FillDataTable($"select name from {table} order by id", cs, db);
        Assert.Equal("diesel", dt.Rows[0]["name"]);
        Assert.Equal(2, dt.Rows.Count);

        // The list is ordered by id, so its first item is the diesel row.
        Item single = await DataAccess.QuerySingleAsync<Item>($"select id, name, price from {table} where id = @id", new { id = all[0].id }, cs, db);
        Assert.Equal("diesel", single.name);
        // More than one row is an error, logged, and gives the default.
        Assert.Null(await DataAccess.QuerySingleAsync<Item>($"select id, name, price from {table}", null, cs, db));
    }

    [Theory]
    [InlineData(DBTypes.SQLite)]
    [InlineData(DBTypes.MariaDB)]
    public async Task Transaction_commits_with_the_inserted_id_or_rolls_back_as_a_whole(DBTypes db)
    {
        await CreateTable(db);
        string cs = Conn(db);

        // Only the step with uidparam gets LastInsertedId: the first stays null and the second
        // gets 2, the second row of the new table.
        var good = new List<SqlTransactionParams>
        {
            new() { query = $"insert into {table} (name, price) values ('a', 1)" },
            new() { query = $"insert into {table} (name, price) values ('b', 2)", uidparam = "id" },
        };
        Assert.True(await DataAccess.ExecuteSQLTransactionAsync(good, cs, db));
        Assert.Null(good[0].LastInsertedId);
        Assert.Equal(2L, Convert.ToInt64(good[1].LastInsertedId));

        // The second statement fails on a missing table, so the whole transaction rolls back and
        // the 'c' row is not kept: the count stays at 2.
        var bad = new List<SqlTransactionParams>
        {
            new() { query = $"insert into {table} (name, price) values ('c', 3)" },
            new() { query = $"insert into no_such_table_{table} (name) values ('d')" },
        };
        Assert.False(await DataAccess.ExecuteSQLTransactionAsync(bad, cs, db));
        Assert.Equal(2L, Convert.ToInt64(await DataAccess.ExecuteScalarSQL($"select count(*) from {table}", cs, db)));

        // An empty list counts as a failure, not as a committed no-op.
        Assert.False(await DataAccess.ExecuteSQLTransactionAsync(new List<SqlTransactionParams>(), cs, db));
    }

    [Fact]
    public async Task Transaction_binds_blob_parameters()
    {
        string cs = Conn(DBTypes.SQLite);
        await DataAccess.ExecuteSQL("create table blobs (data blob)", cs, null, DBTypes.SQLite);
        // Blobs are keyed by the parameter name as written in the query, with its @.
        var p = new SqlTransactionParams { query = "insert into blobs (data) values (@data)", blobs = new() { ["@data"] = new byte[] { 1, 2, 3 } } };

        Assert.True(await DataAccess.ExecuteSQLTransactionAsync(new List<SqlTransactionParams> { p }, cs, DBTypes.SQLite));
        DataTable dt = await DataAccess.FillDataTable("select data from blobs", cs);
        Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])dt.Rows[0]["data"]);
    }

    [Fact]
    public async Task An_empty_connection_string_or_bad_sql_gives_empty_results()
    {
        // An empty or whitespace-only connection string gives null from the readers and 0 from
        // ExecuteSQL.
        Assert.Null(await DataAccess.LoadData<Item, object>("select 1", null, ""));
        Assert.Null(await DataAccess.LoadData<Item>("select 1", " "));
        Assert.Null(await DataAccess.ExecuteScalarSQL("select 1", ""));
        Assert.Null(await DataAccess.FillDataTable("select 1", ""));
        Assert.Equal(0, await DataAccess.ExecuteSQL("select 1", ""));
        Assert.Null(await DataAccess.QuerySingleAsync<Item>("select 1", null, ""));

        string cs = Conn(DBTypes.SQLite);
        // A fresh table name makes the logged message unique to this run, so the log check below
        // cannot match an older line.
        string missing = "nowhere_" + Guid.NewGuid().ToString("N");
        Assert.Equal(0, await DataAccess.ExecuteSQL($"insert into {missing} values (1)", cs, null, DBTypes.SQLite));
        // The failure is logged, not lost.
        string log = Path.Combine(Utils.LOG_DIRECTORY_NAME, "dataaccess.log");
        // The log is written by a queue thread, so the line may appear only after ExecuteSQL
        // returns and is waited for rather than read at once.
        Assert.True(TestSupport.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("no such table: " + missing)));
        Assert.Null(await DataAccess.LoadData<Item>("select * from nowhere", cs, DBTypes.SQLite));
        Assert.Null(await DataAccess.FillDataTable("select * from nowhere", cs));
    }
}
