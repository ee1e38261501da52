using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Drarino.Data;

/// <summary>
/// System.Data.SQLite binds to a native library named e_sqlite3. The question set is encrypted, so
/// that name is served by SQLite3 Multiple Ciphers (sqlite3mc), which understands Password=.
/// </summary>
internal static class SqliteNativeLibrary
{
#pragma warning disable CA2255 // the library itself must set the resolver before any connection opens
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Register() =>
        NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, Resolve);

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) =>
        libraryName == "e_sqlite3" ? NativeLibrary.Load("sqlite3mc", assembly, searchPath) : IntPtr.Zero;
}
