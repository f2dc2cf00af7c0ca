/*
 * Holds the agent's contact and bank details used for invoices and payment instructions, stored as
 * the "Agent" category of AppSettingsService. Load starts from the property defaults and copies
 * over each key that the stored category holds. Save writes every property back under the same key
 * names. Load and Save must therefore keep their key strings in step.
 */
using System;
using System.Collections.Generic;

namespace CyroTec.Services;

/// <summary>
/// Agent/company branding for invoices and payment instructions.
/// Backed directly by AppSettingsService.
/// </summary>
public class AgentSettings
{
    /// <summary>
    /// Each initializer is the value that Load keeps when its key is missing from the stored
    /// category.
    /// </summary>
    public string Name { get; set; } = "Events Management Database";
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    public string SignatureName { get; set; } = string.Empty;

    public string Tagline { get; set; } = string.Empty;
    /// <summary>
    /// These bank defaults stay in place until a saved value replaces them.
    /// </summary>
    public string BankName { get; set; } = "Barclays Bank";
    public string SortCode { get; set; } = "20-45-12";
    public string AccountNumber { get; set; } = "12345678";
    public string PaymentReference { get; set; } = "Please use your artist/band name as the payment reference.";

    /// <summary>
    /// A key that is present replaces its default even when the stored value is an empty string.
    /// Only an absent key keeps the initializer.
    /// </summary>
    public static AgentSettings Load()
    {
        var settings = new AgentSettings();
        // The returned dictionary is read only through TryGetValue, so a key spelled differently
        // from the one Save writes is silently ignored.
        var raw = AppSettingsService.Instance.GetCategory("Agent");

        if (raw.TryGetValue("Name", out var n)) settings.Name = n;
        if (raw.TryGetValue("Phone", out var p)) settings.Phone = p;
        if (raw.TryGetValue("Email", out var e)) settings.Email = e;
        if (raw.TryGetValue("Website", out var w)) settings.Website = w;
        if (raw.TryGetValue("LogoPath", out var l)) settings.LogoPath = l;
        if (raw.TryGetValue("SignatureName", out var s)) settings.SignatureName = s;
        if (raw.TryGetValue("Tagline", out var t)) settings.Tagline = t;
        if (raw.TryGetValue("BankName", out var b)) settings.BankName = b;
        if (raw.TryGetValue("SortCode", out var sc)) settings.SortCode = sc;
        if (raw.TryGetValue("AccountNumber", out var ac)) settings.AccountNumber = ac;
        if (raw.TryGetValue("PaymentReference", out var pr)) settings.PaymentReference = pr;

        return settings;
    }

    public void Save()
    {
        // All eleven keys are written on every save, so after the first save Load never falls
        // back to the defaults. A failed write is thrown to the caller.
        if (!AppSettingsService.Instance.TrySetCategory("Agent", new Dictionary<string, string>
        {
            ["Name"] = Name,
            ["Phone"] = Phone,
            ["Email"] = Email,
            ["Website"] = Website,
            ["LogoPath"] = LogoPath,
            ["SignatureName"] = SignatureName,
            ["Tagline"] = Tagline,
            ["BankName"] = BankName,
            ["SortCode"] = SortCode,
            ["AccountNumber"] = AccountNumber,
            ["PaymentReference"] = PaymentReference
        }))
            throw new InvalidOperationException("The agent details could not be saved.");
    }
}
