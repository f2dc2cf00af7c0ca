/*
 * Makes the database look as if it came from before journals, by dropping the journal tables and
 * the Type and Balance columns of NominalAccounts in raw SQL. It then migrates again and checks
 * that journals can be saved and read, and that Type has been filled in from Category.
 */
using CyroTec.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Tests;

public class JournalsTests
{
    [Fact]
    public async Task Migrating_a_database_made_before_journals_adds_them()
    {
        _ = TestDatabase.Db;
        // Pooling=False means closing the connection really releases the file before EF migrates
        // it.
        await using (var conn = new SqliteConnection($"Data Source={Helpers.AppPaths.DatabasePath};Pooling=False"))
        {
            await conn.OpenAsync();
            await using var drop = new SqliteCommand(
                "DROP TABLE JournalLines; DROP TABLE Journals; " +
                "ALTER TABLE NominalAccounts DROP COLUMN Type; ALTER TABLE NominalAccounts DROP COLUMN Balance;", conn);
            await drop.ExecuteNonQueryAsync();
        }

        // The migration must create the dropped tables and columns again.
        await TestDatabase.Db.MigrateAsync();

        int journalId;
        using (var ctx = TestDatabase.Context())
        {
            var expenseAccount = ctx.NominalAccounts.First(a => a.Category == AccountCategory.Expense);
            // An Expense category gives AccountType.Expense, so the migration fills Type from
            // Category.
            Assert.Equal(AccountType.Expense, expenseAccount.Type);
            var journal = new Journal
            {
                Reference = "JRN-T1", Date = DateTime.Today,
                Lines = { new JournalLine { NominalAccountId = expenseAccount.Id, DebitAmount = 40m, Description = "Fuel" } }
            };
            ctx.Journals.Add(journal);
            ctx.SaveChanges();
            journalId = journal.Id;
        }

        using var read = TestDatabase.Context();
        var saved = read.Journals.Include(j => j.Lines).ThenInclude(l => l.NominalAccount).Single(j => j.Id == journalId);
        Assert.Equal(40m, saved.Lines.Single().DebitAmount);
        Assert.Equal(AccountType.Expense, saved.Lines.Single().NominalAccount.Type);
    }
}
