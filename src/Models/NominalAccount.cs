namespace CyroTec.Models;

/// <summary>An account of the chart of accounts that costs are posted to.</summary>
public class NominalAccount
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountCategory Category { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public AccountType Type { get; set; }
    /// <summary>Kept by the journals: moved by each line posted to the account.</summary>
    public decimal Balance { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    public List<CostEntry> CostEntries { get; set; } = new();
}
