/*
 * Names three company fields: name, ticker and CEO name.
 */
namespace AlteTor.Api.Companies;

public enum CompanyField { Name, Ticker, CeoName }
