/// <summary>
/// Lists two database kinds with fixed integer values, MariaDB first.
/// </summary>
public enum DBTypes
{
    MariaDB = 0,
    SQLite = 1,
}
