namespace CyroTec.Models;

/// <summary>A dated journal of debit and credit lines posted to nominal accounts.</summary>
public class Journal
{
    public int Id { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime Date { get; set; }

    public List<JournalLine> Lines { get; set; } = new();
}

/// <summary>One line of a journal: a debit and/or credit to one account.</summary>
public class JournalLine
{
    public int Id { get; set; }
    public int JournalId { get; set; }
    public Journal Journal { get; set; } = null!;
    public int NominalAccountId { get; set; }
    public NominalAccount NominalAccount { get; set; } = null!;
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string Description { get; set; } = string.Empty;
}
