// A short tour of AlteRel: password hashing, DataAccess on SQLite, and the log writer.
using AlteRel;

string password = args.Length > 0 ? args[0] : "pump-attendant-1";

// 1. Hash a password and verify it.
string stored = PasswordHasher.HashPassword(password);
Console.WriteLine($"stored hash:      {stored.Substring(0, 24)}... ({stored.Length} chars)");
Console.WriteLine($"right password:   {PasswordHasher.VerifyPassword(password, stored)}");
Console.WriteLine($"wrong password:   {PasswordHasher.VerifyPassword(password + "x", stored)}");

// 2. A parameterised insert and select through DataAccess on a SQLite file.
string dbFile = Path.Combine(Path.GetTempPath(), "alterel-example.db");
File.Delete(dbFile);
string cs = "Data Source=" + dbFile;
await DataAccess.ExecuteSQL("create table users (id integer primary key autoincrement, name text, hash text)", cs, null, DBTypes.SQLite);
await DataAccess.ExecuteSQL("insert into users (name, hash) values (@name, @hash)", cs, new { name = "attendant", hash = stored }, DBTypes.SQLite);
var rows = await DataAccess.LoadData<User, object>("select id, name, hash from users where name = @name", new { name = "attendant" }, cs, DBTypes.SQLite);
User user = rows.Single();
Console.WriteLine($"selected user:    id={user.id} name={user.name} verifies={PasswordHasher.VerifyPassword(password, user.hash)}");

// 3. A log line, written by the queue thread under Utils.LOG_DIRECTORY_NAME.
string logFile = Path.Combine(Utils.LOG_DIRECTORY_NAME, "example.log");
string run = Guid.NewGuid().ToString("N").Substring(0, 8);
Utils.LogMsg($"example run {run} for user {user.name}", "example.log");
for (int i = 0; i < 50 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains(run)); i++)
    await Task.Delay(20);
Console.WriteLine($"log line:         {File.ReadLines(logFile).Last(l => l.Contains(run))}");
Console.WriteLine($"log file:         {logFile}");

File.Delete(dbFile);

public class User
{
    public long id { get; set; }
    public string name { get; set; }
    public string hash { get; set; }
}
