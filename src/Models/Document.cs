namespace CyroTec.Models;

/// <summary>A file attached to an artiste or a venue; FilePath is relative to the documents folder.</summary>
public class Document
{
    public int Id { get; set; }
    public int? BandId { get; set; }
    public Band? Band { get; set; }
    public int? VenueId { get; set; }
    public Venue? Venue { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DocumentCategory Category { get; set; }
    public long FileSize { get; set; }
    public DateTime UploadDate { get; set; }

    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
