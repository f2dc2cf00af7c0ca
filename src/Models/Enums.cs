namespace CyroTec.Models;

/// <summary>
/// Artiste performance rating, from Dire (lowest) to Recommended (highest).
/// </summary>
public enum ArtisteRating
{
    /// <summary>
    /// Declaration order is the ranking, so Dire has the underlying value 0 and each later member
    /// ranks higher; inserting or reordering members changes stored ratings.
    /// </summary>
    Dire,
    IfNothingElse,
    Average,
    OK,
    Good,
    Recommended
}

public enum ArtisteType { Solo, Duo, Group }
/// <summary>
/// Members carry implicit values 0 to 5, so new statuses belong at the end to keep stored values
/// meaning the same.
/// </summary>
public enum BookingStatus { Enquiry, Provisional, Confirmed, Completed, Cancelled, Rescheduled }
public enum ContactPreference { Email, SMS, WhatsApp }
public enum DocumentCategory { Contract, Rider, Insurance, TaxForm, PressKit, Photo, Other, Poster }
public enum EnquirySource { Venue, Artiste }
public enum CancelledBy { Unknown, Venue, Artiste, Agency }
public enum AccountCategory { Income, Expense }
/// <summary>
/// How an account's balance moves: assets and expenses grow with debits, the others with credits.
/// Income and Expense keep AccountCategory's values.
/// </summary>
public enum AccountType { Income, Expense, Asset, Liability }
public enum MessageChannel { SMS, WhatsApp }
public enum MessageStatus { Queued, Sent, Delivered, Failed, Undelivered }

public enum PerformanceRating
{
    /// <summary>
    /// Explicit values 1 to 5 keep this scale independent of ArtisteRating and make zero an invalid
    /// value, not a rating.
    /// </summary>
    Poor = 1,
    BelowAverage = 2,
    Average = 3,
    Good = 4,
    Excellent = 5
}
