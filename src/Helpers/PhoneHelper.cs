namespace CyroTec.Helpers;

/// <summary>UK-first phone number handling for SMS and WhatsApp (E.164: +447700900123).</summary>
public static class PhoneHelper
{
    /// <summary>
    /// The number in E.164 form: UK national numbers (07700 900123), 0044 and 44 prefixes and
    /// +-numbers are read; null when the number can't be read.
    /// </summary>
    public static string? NormaliseToE164(string? number)
    {
        if (string.IsNullOrWhiteSpace(number)) return null;
        var trimmed = number.Trim();
        var plus = trimmed.StartsWith('+');
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (trimmed.Any(c => !char.IsDigit(c) && c is not (' ' or '-' or '(' or ')' or '.' or '+'))) return null;

        if (!plus && digits.StartsWith("00")) { digits = digits[2..]; plus = true; }
        if (!plus && digits.StartsWith('0'))
        {
            // UK national: 0 and ten digits (or nine for a few old numbers).
            if (digits.Length is < 10 or > 11) return null;
            digits = "44" + digits[1..];
            plus = true;
        }
        if (!plus && digits.StartsWith("44")) plus = true;
        if (!plus) return null;

        // +44 (0)7700 ...: the trunk 0 is dropped.
        if (digits.StartsWith("440")) digits = "44" + digits[3..];
        // No country code starts with 0 (a mistyped +07700 ...).
        if (digits.StartsWith('0')) return null;
        if (digits.StartsWith("44") && digits.Length is < 11 or > 12) return null;
        return digits.Length is >= 8 and <= 15 ? "+" + digits : null;
    }

    /// <summary>A UK mobile: +447 and nine more digits.</summary>
    public static bool IsMobile(string e164) =>
        e164.StartsWith("+447") && e164.Length == 13 && e164.Skip(1).All(char.IsDigit);

    /// <summary>UK numbers in their national form (07700 900123, 020 7946 0018); others as given.</summary>
    public static string FormatForDisplay(string e164)
    {
        if (!e164.StartsWith("+44") || e164.Length != 13) return e164;
        var national = "0" + e164[3..];
        return national.StartsWith("02")
            ? $"{national[..3]} {national[3..7]} {national[7..]}"
            : $"{national[..5]} {national[5..]}";
    }
}
