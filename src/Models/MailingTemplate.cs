/*
 * An entity for a saved mailing-list email: a name to pick it by, a subject, a body and sync
 * fields.
 */
namespace CyroTec.Models;

/// <summary>A saved mailing-list email.</summary>
public class MailingTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// Each new template gets a fresh Guid; LastModifiedUtc starts at creation.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
