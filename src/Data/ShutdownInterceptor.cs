/*
 * Blocks new database connections once the app is shutting down. The sync and async
 * connection-opening hooks both call one check that reads DatabaseService.Instance.IsShuttingDown
 * and throws InvalidOperationException when it is set. Otherwise the interception result passes
 * through unchanged, so EF Core opens the connection as usual.
 */
using System.Data.Common;
using CyroTec.Services;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace CyroTec.Data;

/// <summary>
/// Registered on every EventsDbContext: once the app is shutting down, no new database
/// connection is opened.
/// </summary>
public sealed class ShutdownInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// One shared instance; the private constructor stops any other being made.
    /// </summary>
    public static readonly ShutdownInterceptor Instance = new();

    private ShutdownInterceptor() { }

    public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    {
        ThrowIfShuttingDown();
        return result;
    }

    public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData,
        InterceptionResult result, CancellationToken cancellationToken = default)
    {
        ThrowIfShuttingDown();
        return ValueTask.FromResult(result);
    }

    private static void ThrowIfShuttingDown()
    {
        if (DatabaseService.Instance.IsShuttingDown)
            throw new InvalidOperationException("The database is closed: the app is shutting down.");
    }
}
