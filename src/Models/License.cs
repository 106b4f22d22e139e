/*
 * A license record and the result of checking one. The record has optional end date, empty-string
 * defaults and version "1.0". The status carries validity and category flags, days remaining, the
 * license if any, and an error message.
 */
using System;

namespace Code.Models;

public class License
{
    public string LicenseVersion { get; set; } = "1.0";
    public string LicenseType { get; set; } = "";
    public string Description { get; set; } = "";
    public string LicensedTo { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class LicenseStatus
{
    public bool IsValid { get; set; }
    public License? License { get; set; }
    public int DaysRemaining { get; set; }
    public bool IsTrial { get; set; }
    public bool IsExpired { get; set; }
    public bool IsPerpetual { get; set; }
    public bool IsService { get; set; }
    public bool IsCompany { get; set; }
    public string ErrorMessage { get; set; } = "";
}
