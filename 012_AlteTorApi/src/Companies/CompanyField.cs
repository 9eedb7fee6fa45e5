namespace AlteTor.Api.Companies;

/// <summary>
/// Name is the zero value, so a default field reads as Name.
/// Ceo is CeoName.
/// </summary>
public enum CompanyField { Name, Ticker, CeoName, Ceo = CeoName }
