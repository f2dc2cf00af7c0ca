/*
 * Stores one setting as a string value under a category and key, with an encryption flag, a new
 * Guid and a UTC modification time.
 */
namespace CyroTec.Models;

public class AppSetting
{
    public int Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsEncrypted { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
}
