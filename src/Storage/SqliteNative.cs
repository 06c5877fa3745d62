using System.Runtime.InteropServices;
using System.Text;

namespace Rhythm.Core.Storage;

// ---- The thin layer over sqlite3. Everything is UTF-8 in, UTF-8 out. ------------------------------------------
// Kept to the handful of entry points a player-history database needs; if the app ever wants the full API, this
// is the one file to grow. Thread safety is the library's job (the connection is opened SQLITE_OPEN_FULLMUTEX),
// so a PlayerDb instance can be used from any thread.

internal static class SqliteNative
{
    private const string Lib = "sqlite3";   // libsqlite3 ships with every OS here — no native file for us to carry

    public const int OK = 0, ROW = 100, DONE = 101;
    public const int OPEN_READWRITE = 0x02, OPEN_CREATE = 0x04, OPEN_FULLMUTEX = 0x00010000;
    public const int INTEGER = 1, FLOAT = 2, TEXT = 3, BLOB = 4, NULL = 5;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_open_v2(byte[] filename, out nint db, int flags, nint vfs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_close_v2(nint db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_busy_timeout(nint db, int ms);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint sqlite3_errmsg(nint db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint sqlite3_libversion();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_changes(nint db);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long sqlite3_last_insert_rowid(nint db);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_prepare_v2(nint db, byte[] sql, int bytes, out nint stmt, nint tail);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_step(nint stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_reset(nint stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_clear_bindings(nint stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_finalize(nint stmt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_parameter_count(nint stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_null(nint stmt, int index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_int64(nint stmt, int index, long value);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_double(nint stmt, int index, double value);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_text(nint stmt, int index, byte[] utf8, int bytes, nint destructor);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_blob(nint stmt, int index, byte[] data, int bytes, nint destructor);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_count(nint stmt);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_type(nint stmt, int column);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long sqlite3_column_int64(nint stmt, int column);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern double sqlite3_column_double(nint stmt, int column);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint sqlite3_column_text(nint stmt, int column);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint sqlite3_column_blob(nint stmt, int column);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_bytes(nint stmt, int column);     // text/blob length in BYTES, utf-8 safe
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint sqlite3_column_name(nint stmt, int column);

    /// <summary>SQLITE_TRANSIENT: the library copies bound data before we return, so pooled/temporary buffers are safe.</summary>
    public static readonly nint TRANSIENT = new(-1);

    /// <summary>
    /// The array is one byte longer than the encoded text and that byte stays zero, giving the NUL
    /// terminator the native calls expect.
    /// </summary>
    public static byte[] Utf8Z(string s)
    {
        // GetByteCount, not s.Length: non-ASCII characters take more than one UTF-8 byte, so "é"
        // needs 2 bytes plus 1 for the NUL.
        var utf8 = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, utf8, 0);
        return utf8;
    }

    /// <summary>Decodes a NUL-terminated utf-8 string the library handed us. Pass the byte length when known.</summary>
    public static string? FromUtf8(nint p, int bytes = -1)
    {
        if (p == 0) return null;
        // Without a length, scan for the NUL; with one (from sqlite3_column_bytes), embedded NULs
        // and the scan are both avoided.
        if (bytes < 0) { bytes = 0; while (Marshal.ReadByte(p, bytes) != 0) bytes++; }
        // An empty but non-null pointer gives "", kept distinct from null for SQL NULL.
        if (bytes == 0) return "";
        var buffer = new byte[bytes];
        Marshal.Copy(p, buffer, 0, bytes);
        return Encoding.UTF8.GetString(buffer);
    }
}

/// <summary>A SQL error from libsqlite3 (bad SQL, constraint violations, a locked or corrupt file, ...).</summary>
public sealed class SqliteException : Exception
{
    public int Code { get; }
    public SqliteException(int code, string message) : base($"SQLite error {code}: {message}") { Code = code; }
}

/// <summary>
/// One open database. Connection-scoped state matters a little: SQLITE_OPEN_FULLMUTEX serialises all calls on the
/// connection (so a <see cref="PlayerDb"/> is safe to touch from the game thread AND the parse thread), a busy
/// timeout turns "database is locked" into a short wait rather than a failure, and user_version carries the schema
/// revision (see <see cref="PlayerDb"/>). Statements and readers must be disposed before the connection.
/// </summary>
public sealed class SqliteConnection : IDisposable
{
    internal nint Handle { get; private set; }
    public string Path { get; }

    public static string LibraryVersion => SqliteNative.FromUtf8(SqliteNative.sqlite3_libversion())!;

    public SqliteConnection(string path)
    {
        Path = path;
        var rc = SqliteNative.sqlite3_open_v2(SqliteNative.Utf8Z(path),
            out var db, SqliteNative.OPEN_READWRITE | SqliteNative.OPEN_CREATE | SqliteNative.OPEN_FULLMUTEX, 0);
        // The handle is stored even on failure, because the library can hand back a handle that
        // still needs closing and holds the error text.
        Handle = db;
        if (rc != SqliteNative.OK)
        {
            // Read the message before Dispose, since closing the handle frees the error string.
            var message = Handle != 0 ? SqliteNative.FromUtf8(SqliteNative.sqlite3_errmsg(Handle)) : "can't open";
            Dispose();
            throw new SqliteException(rc, message + " (" + path + ")");
        }
        // 5000 ms: a writer blocked by another connection waits up to five seconds before
        // SQLITE_BUSY surfaces as an exception.
        SqliteNative.sqlite3_busy_timeout(Handle, 5000);
    }

    internal void Check(int rc)
    {
        // ROW and DONE are normal step results, not errors, so they pass along with OK.
        if (rc is not (SqliteNative.OK or SqliteNative.ROW or SqliteNative.DONE))
            throw new SqliteException(rc, SqliteNative.FromUtf8(SqliteNative.sqlite3_errmsg(Handle))!);
    }

    public SqliteStatement Prepare(string sql) => new(this, sql);

    /// <summary>Runs one statement (binding <paramref name="args"/> positionally) and returns the change count.</summary>
    public int Execute(string sql, params object?[] args)
    {
        using var statement = Prepare(sql);
        return statement.Execute(args);
    }

    /// <summary>Runs a batch of statements separated by semicolons (used for the schema).</summary>
    public void ExecuteScript(string sql)
    {
        foreach (var part in SplitStatements(sql))
        {
            using var statement = Prepare(part);
            statement.Execute();
        }
    }

    /// <summary>
    /// Runs a query and returns rows lazily — the reader owns the statement, so dispose it (or iterate to the end)
    /// before the connection. Values read back as <see cref="long"/>/<see cref="double"/>/string/<c>byte[]</c>, null.
    /// </summary>
    public SqliteReader Query(string sql, params object?[] args)
    {
        var statement = Prepare(sql);
        // Until the reader owns the statement, a failed bind must finalize it here.
        try { statement.Bind(args); }
        catch { statement.Dispose(); throw; }
        return new SqliteReader(statement, ownsStatement: true);
    }

    /// <summary>First column of the first row, or the type's default when the query is empty / the value is NULL.</summary>
    public T? Scalar<T>(string sql, params object?[] args)
    {
        using var reader = Query(sql, args);
        // Both an empty result and a SQL NULL give default(T), so the caller can't tell them
        // apart.
        if (!reader.Read() || reader.IsNull(0)) return default;
        var value = reader.GetValue(0)!;                // never DATABASE null here — IsNull(0) checked above
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Integers come back as long and reals as double; ChangeType narrows them, e.g. a long 3
        // to an int 3, and may throw on overflow.
        return value is T t ? t : (T)Convert.ChangeType(value, target);
    }

    public SqliteTransaction BeginTransaction() => new(this);

    public long LastInsertRowId => SqliteNative.sqlite3_last_insert_rowid(Handle);

    public int UserVersion
    {
        get => (int)Scalar<long>("PRAGMA user_version");
        // The value is interpolated into the SQL; as an int it can only format as digits.
        set => Execute($"PRAGMA user_version = {value}");     // a numeric literal — can't be a bind parameter
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op and keeps the constructor's failure
        // path from closing twice.
        if (Handle != 0) { SqliteNative.sqlite3_close_v2(Handle); Handle = 0; }
    }

    /// <summary>
    /// Splits a SQL script into statements on (unquoted) semicolons, dropping blanks and -- comments. Good enough
    /// for the schema and migrations in this project; string literals with an embedded semicolon are the documented
    /// gap ("';'") — keep those out of multi-statement scripts.
    /// </summary>
    internal static IEnumerable<string> SplitStatements(string sql)
    {
        var current = new StringBuilder();
        char quote = '\0';                      // a ' or " we're inside of
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // Inside quotes everything is copied verbatim, including semicolons and "--", until
            // the matching quote character.
            if (quote != 0) { current.Append(c); if (c == quote) quote = '\0'; continue; }
            // The loop stops on the newline, then the for-loop increments past it, so the newline
            // itself is dropped too.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')    // a comment runs to end of line
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            // A doubled quote ('') closes and reopens the literal, which leaves the text intact.
            if (c == '\'' || c == '"') { quote = c; current.Append(c); continue; }
            if (c == ';')
            {
                var statement = current.ToString().Trim();
                if (statement.Length > 0) yield return statement;   // skip a blank gap
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // A script ending without ';' still yields its last statement; one ending with ';' yields
        // nothing more.
        var tail = current.ToString().Trim();                       // a last statement without a trailing ';' still runs
        if (tail.Length > 0) yield return tail;
    }
}

/// <summary>A prepared statement with positional parameters (? or ?NNN). Dispose when done.</summary>
public sealed class SqliteStatement : IDisposable
{
    private readonly SqliteConnection _connection;
    internal nint Handle { get; private set; }

    internal SqliteStatement(SqliteConnection connection, string sql)
    {
        _connection = connection;
        var utf8 = SqliteNative.Utf8Z(sql);
        // The length passed includes the trailing NUL byte; only the first statement is compiled
        // and any tail is ignored.
        connection.Check(SqliteNative.sqlite3_prepare_v2(connection.Handle, utf8, utf8.Length, out var stmt, 0));
        Handle = stmt;
    }

    /// <summary>Resets the statement and binds <paramref name="args"/> from position 1 in order. Types supported:
    /// null, bool, int, long, float, double, string, byte[], and any enum (bound by value).</summary>
    public void Bind(params object?[]? args)
    {
        // Reset and clear first so a reused statement starts from row one with no leftover
        // bindings; unbound parameters read as NULL.
        SqliteNative.sqlite3_reset(Handle);
        SqliteNative.sqlite3_clear_bindings(Handle);
        if (args is null) return;
        for (var i = 0; i < args.Length; i++)
        {
            // SQLite parameter indices start at 1, so args[0] binds to the first ? placeholder.
            var index = i + 1;
            switch (args[i])
            {
                case null:
                    _connection.Check(SqliteNative.sqlite3_bind_null(Handle, index)); break;
                case bool b:
                    _connection.Check(SqliteNative.sqlite3_bind_int64(Handle, index, b ? 1 : 0)); break;
                case int n:
                    _connection.Check(SqliteNative.sqlite3_bind_int64(Handle, index, n)); break;
                case long n:
                    _connection.Check(SqliteNative.sqlite3_bind_int64(Handle, index, n)); break;
                case float f:
                    _connection.Check(SqliteNative.sqlite3_bind_double(Handle, index, f)); break;
                case double d:
                    _connection.Check(SqliteNative.sqlite3_bind_double(Handle, index, d)); break;
                case string s:
                    var utf8 = Encoding.UTF8.GetBytes(s);
                    _connection.Check(SqliteNative.sqlite3_bind_text(Handle, index, utf8, utf8.Length, SqliteNative.TRANSIENT));
                    break;
                case byte[] blob:
                    _connection.Check(SqliteNative.sqlite3_bind_blob(Handle, index, blob, blob.Length, SqliteNative.TRANSIENT));
                    break;
                case Enum e:
                    // Enums are stored by numeric value, so renumbering an enum changes the
                    // meaning of rows already stored.
                    _connection.Check(SqliteNative.sqlite3_bind_int64(Handle, index, Convert.ToInt64(e))); break;
                default:
                    // An unsupported type fails here, after earlier parameters have already been
                    // bound.
                    throw new ArgumentException($"Can't store a {args[i]!.GetType().Name} in SQLite (parameter {index}).");
            }
        }
    }

    /// <summary>Binds <paramref name="args"/>, steps to completion, returns rows changed (UPDATE/DELETE/INSERT).</summary>
    public int Execute(params object?[]? args)
    {
        Bind(args);
        int rc;
        // Rows produced by the statement are stepped past and discarded; only the final code is
        // checked.
        do { rc = SqliteNative.sqlite3_step(Handle); }
        while (rc == SqliteNative.ROW);
        _connection.Check(rc);
        // sqlite3_changes reports the most recent INSERT/UPDATE/DELETE on the connection, so for
        // other statements it can be a leftover count.
        return SqliteNative.sqlite3_changes(_connection.Handle);
    }

    internal int Step() => SqliteNative.sqlite3_step(Handle);      // ROW, DONE or an error code

    internal void Check(int rc) => _connection.Check(rc);

    public void Dispose()
    {
        if (Handle != 0) { SqliteNative.sqlite3_finalize(Handle); Handle = 0; }
    }
}

/// <summary>
/// Forward-only rows from a statement. Read values by index (column names via <see cref="GetName"/>); the blob and
/// string getters copy. A <see cref="SqliteReader"/> also disposes the statement it owns — dispose it always.
/// </summary>
public sealed class SqliteReader : IDisposable
{
    private readonly SqliteStatement _statement;
    private readonly bool _owns;

    internal SqliteReader(SqliteStatement statement, bool ownsStatement)
    {
        _statement = statement;
        _owns = ownsStatement;
    }

    /// <summary>Advances to the next row; false when the result set is done.</summary>
    public bool Read()
    {
        var rc = _statement.Step();
        if (rc == SqliteNative.ROW) return true;
        // Check throws for any code other than OK, ROW or DONE, so a false return means only that
        // the result set ended.
        _statement.Check(rc);       // DONE is fine; anything else (busy, corrupt, ...) throws
        return false;
    }

    public int FieldCount => SqliteNative.sqlite3_column_count(_statement.Handle);
    public string GetName(int column) => SqliteNative.FromUtf8(SqliteNative.sqlite3_column_name(_statement.Handle, column))!;
    public bool IsNull(int column) => SqliteNative.sqlite3_column_type(_statement.Handle, column) == SqliteNative.NULL;

    public long GetInt64(int column) => SqliteNative.sqlite3_column_int64(_statement.Handle, column);
    /// <summary>
    /// Truncating cast: values outside the int range wrap rather than throw.
    /// </summary>
    public int  GetInt32(int column) => (int)GetInt64(column);
    public bool GetBoolean(int column) => GetInt64(column) != 0;
    public double GetDouble(int column) => SqliteNative.sqlite3_column_double(_statement.Handle, column);

    public string? GetString(int column)
    {
        if (IsNull(column)) return null;
        return SqliteNative.FromUtf8(SqliteNative.sqlite3_column_text(_statement.Handle, column),
                                     SqliteNative.sqlite3_column_bytes(_statement.Handle, column));
    }

    public byte[]? GetBlob(int column)
    {
        if (IsNull(column)) return null;
        var ptr = SqliteNative.sqlite3_column_blob(_statement.Handle, column);
        var length = SqliteNative.sqlite3_column_bytes(_statement.Handle, column);
        var buffer = new byte[length];
        // A zero-length blob may come back as a null pointer, so the copy is skipped and an empty
        // array returned.
        if (length > 0) Marshal.Copy(ptr, buffer, 0, length);
        return buffer;
    }

    /// <summary>The column as its natural type: <see cref="long"/>, <see cref="double"/>, <see cref="string"/>,
    /// <c>byte[]</c>, or null.</summary>
    public object? GetValue(int column) => SqliteNative.sqlite3_column_type(_statement.Handle, column) switch
    {
        SqliteNative.INTEGER => GetInt64(column),
        SqliteNative.FLOAT => GetDouble(column),
        SqliteNative.TEXT => GetString(column),
        SqliteNative.BLOB => GetBlob(column),
        _ => null,
    };

    public void Dispose()
    {
        // A reader that doesn't own its statement leaves it open for the owner to finalize.
        if (_owns) _statement.Dispose();
    }
}

/// <summary>
/// A BEGIN IMMEDIATE — taken for writes so a busy game and the parse thread can't interleave badly. Dispose without
/// calling <see cref="Commit"/> to roll back; a failed rollback is ignored.
/// </summary>
public sealed class SqliteTransaction : IDisposable
{
    private readonly SqliteConnection _connection;
    private bool _done;

    internal SqliteTransaction(SqliteConnection connection)
    {
        _connection = connection;
        // IMMEDIATE takes the write lock at BEGIN, so a conflict shows up here (after the busy
        // timeout) rather than at the first write.
        _connection.Execute("BEGIN IMMEDIATE");
    }

    public void Commit()
    {
        // Once committed or rolled back, both Commit and Dispose do nothing.
        if (_done) return;
        _connection.Execute("COMMIT");
        _done = true;
    }

    public void Dispose()
    {
        if (_done) return;
        // Marked done before the ROLLBACK, so a failing rollback is swallowed and never retried.
        _done = true;
        try
        {
            _connection.Execute("ROLLBACK");
        }
        catch (SqliteException)
        {
        }
    }
}
