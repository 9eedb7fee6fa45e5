/*
 * Marks a monthly summary as either a draft or published.
 */
namespace AlteTor.Api.Admin;

public enum SummaryStatus { Draft, Published }
