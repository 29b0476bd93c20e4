using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace NorsaRo.API.Data;

/// <summary>
/// Collation customizada para SQLite, case-insensitive usando InvariantCulture.
///
/// Solucao: registrar collation MZ_CI que faz string.Compare com CultureInfo.InvariantCulture +
/// CompareOptions.IgnoreCase.
///
/// Uso: registrada via SqliteCollationInterceptor toda vez que o app abre uma conexao SQLite.
/// </summary>
public static class SqliteCollation
{
 /// <summary>
 /// Nome da collation usada em colunas + queries SQL.
 /// </summary>
 public const string CaseInsensitive = "MZ_CI";

 /// <summary>
 /// Registra a collation MZ_CI em uma conexao SQLite especifica.
 /// Chamada automatica pelo SqliteCollationInterceptor em toda abertura de conexao.
 /// </summary>
 public static void Register (SqliteConnection connection)
 {
 // Culture-invariant ignoring case, so "ABC" and "abc" compare equal (0) regardless of the
 // server's locale.
 connection.CreateCollation (CaseInsensitive, (x, y) =>
 string.Compare (x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
 }
}

/// <summary>
/// Interceptor EF Core que registra a collation MZ_CI a cada abertura de conexao SQLite.
/// Sem isso, queries EF Core com COLLATE MZ_CI nas colunas falhariam ("no such collation").
/// </summary>
public sealed class SqliteCollationInterceptor :Microsoft.EntityFrameworkCore.Diagnostics.DbConnectionInterceptor
{
 /// <summary>
 /// Collations live only on the open connection, so they must be registered again on every open,
 /// including pooled reopens.
 /// </summary>
 public override void ConnectionOpened (DbConnection connection, ConnectionEndEventData eventData)
 {
 // Non-SQLite providers are passed through untouched.
 if (connection is SqliteConnection sqliteConn)
 SqliteCollation.Register (sqliteConn);
 base.ConnectionOpened (connection, eventData);
 }

 /// <summary>
 /// Async opens bypass ConnectionOpened, so registration is repeated here as well.
 /// </summary>
 public override System.Threading.Tasks.Task ConnectionOpenedAsync (DbConnection connection,
 ConnectionEndEventData eventData,
 System.Threading.CancellationToken cancellationToken = default)
 {
 if (connection is SqliteConnection sqliteConn)
 SqliteCollation.Register (sqliteConn);
 return base.ConnectionOpenedAsync (connection, eventData, cancellationToken);
 }
}
