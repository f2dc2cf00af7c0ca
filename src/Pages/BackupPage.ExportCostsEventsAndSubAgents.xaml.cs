/*
 * Exports three tables (cost entries, events and sub-agents) to CSV files the user picks, as click
 * handlers of the backup page. Each handler takes the same path: open a database context, load
 * every row plus any related record needed for name columns, stop with an info dialog when there
 * are none, ask for a save file, build the whole CSV in memory and write it in one call, then
 * report the row count. Any exception along the way, from the query or the write, ends in an error
 * dialog inside the async void handler instead of propagating.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CyroTec.Data;
using Microsoft.EntityFrameworkCore;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Text;

namespace CyroTec.Pages;

public sealed partial class BackupPage : Page
{
    /// <summary>
    /// Writes one header line and one line per cost entry, newest date first. Text columns are
    /// wrapped in quotes and passed through EscapeCsv, while ids, the amount and the dates are
    /// written bare.
    /// </summary>
    private async void ExportCostEntriesCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using (var context = Services.DatabaseService.Instance.GetContext())
            {
                // When no context is returned the handler ends with no dialog at all.
                if (context != null)
                {
                    // Include loads each entry's nominal account so its code and name can fill the
                    // AccountCode and AccountName columns. An entry whose account is not loaded
                    // gets empty quoted strings there.
                    var entries = await context.CostEntries
                        .Include(c => c.NominalAccount)
                        .OrderByDescending(c => c.Date)
                        .ToListAsync();

                    // Checked before the file picker, so an empty table never asks the user for a
                    // file.
                    if (entries.Count == 0)
                    {
                        await ShowInfoDialog("No Data", "There are no cost entries to export.");
                        return;
                    }

                    var file = await PickSaveFileAsync("CostEntries.csv");
                    // A null file means none was chosen, so nothing is written and no message is
                    // shown.
                    if (file != null)
                    {
                        var csv = new StringBuilder();
                        csv.AppendLine("Id,NominalAccountId,AccountCode,AccountName,Date,Description,Amount,Reference,Notes,CreatedDate");

                        foreach (var entry in entries)
                        {
                            // Column order must match the header line above. For example, an entry
                            // with Id 7 on account 3 coded 5000 and named Rent starts
                            // 7,3,"5000","Rent", followed by the yyyy-MM-dd date, the description
                            // and the amount formatted by the current culture.
                            csv.AppendLine($"{entry.Id}," +
                                $"{entry.NominalAccountId}," +
                                $"\"{EscapeCsv(entry.NominalAccount?.Code ?? "")}\"," +
                                $"\"{EscapeCsv(entry.NominalAccount?.Name ?? "")}\"," +
                                $"{entry.Date:yyyy-MM-dd}," +
                                $"\"{EscapeCsv(entry.Description)}\"," +
                                $"{entry.Amount}," +
                                $"\"{EscapeCsv(entry.Reference)}\"," +
                                $"\"{EscapeCsv(entry.Notes)}\"," +
                                $"{entry.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                        }

                        // The whole text is written in one call, replacing whatever the chosen
                        // file held.
                        await FileIO.WriteTextAsync(file, csv.ToString());
                        await ShowSuccessDialog("Export Complete", $"Exported {entries.Count} cost entries to {file.Name}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the user, and the handler then returns normally.
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Same flow as the cost export, for events ordered by event date with the newest first. The
    /// venue is included so its name can be written beside VenueId.
    /// </summary>
    private async void ExportEventsCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using (var context = Services.DatabaseService.Instance.GetContext())
            {
                if (context != null)
                {
                    var events = await context.Events
                        .Include(ev => ev.Venue)
                        .OrderByDescending(ev => ev.EventDate)
                        .ToListAsync();

                    if (events.Count == 0)
                    {
                        await ShowInfoDialog("No Data", "There are no events to export.");
                        return;
                    }

                    var file = await PickSaveFileAsync("Events.csv");
                    if (file != null)
                    {
                        var csv = new StringBuilder();
                        csv.AppendLine("Id,EventName,VenueId,VenueName,EventDate,Notes,AgentCollectsPayment,CreatedDate");

                        foreach (var eventItem in events)
                        {
                            // AgentCollectsPayment is a bool, so it is written unquoted as True or
                            // False.
                            csv.AppendLine($"{eventItem.Id}," +
                                $"\"{EscapeCsv(eventItem.EventName)}\"," +
                                $"{eventItem.VenueId}," +
                                $"\"{EscapeCsv(eventItem.Venue?.Name ?? "")}\"," +
                                $"{eventItem.EventDate:yyyy-MM-dd}," +
                                $"\"{EscapeCsv(eventItem.Notes)}\"," +
                                $"{eventItem.AgentCollectsPayment}," +
                                $"{eventItem.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                        }

                        await FileIO.WriteTextAsync(file, csv.ToString());
                        await ShowSuccessDialog("Export Complete", $"Exported {events.Count} events to {file.Name}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }

    /// <summary>
    /// Same flow again for sub-agents, but sorted by name and with no related data loaded, since
    /// every column comes from the sub-agent row itself.
    /// </summary>
    private async void ExportSubAgentsCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using (var context = Services.DatabaseService.Instance.GetContext())
            {
                if (context != null)
                {
                    var subAgents = await context.SubAgents
                        .OrderBy(s => s.Name)
                        .ToListAsync();

                    if (subAgents.Count == 0)
                    {
                        await ShowInfoDialog("No Data", "There are no sub-agents to export.");
                        return;
                    }

                    var file = await PickSaveFileAsync("SubAgents.csv");
                    if (file != null)
                    {
                        var csv = new StringBuilder();
                        csv.AppendLine("Id,Name,ContactPerson,Email,Phone,Address,Notes,IsActive,CreatedDate");

                        foreach (var agent in subAgents)
                        {
                            // The contact fields are all quoted text, IsActive is written as True
                            // or False, and CreatedDate is written to the second.
                            csv.AppendLine($"{agent.Id}," +
                                $"\"{EscapeCsv(agent.Name)}\"," +
                                $"\"{EscapeCsv(agent.ContactPerson)}\"," +
                                $"\"{EscapeCsv(agent.Email)}\"," +
                                $"\"{EscapeCsv(agent.Phone)}\"," +
                                $"\"{EscapeCsv(agent.Address)}\"," +
                                $"\"{EscapeCsv(agent.Notes)}\"," +
                                $"{agent.IsActive}," +
                                $"{agent.CreatedDate:yyyy-MM-dd HH:mm:ss}");
                        }

                        await FileIO.WriteTextAsync(file, csv.ToString());
                        await ShowSuccessDialog("Export Complete", $"Exported {subAgents.Count} sub-agents to {file.Name}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await ShowErrorDialog("Export Failed", ex.Message);
        }
    }
}
