namespace AlteTor.App.Premium;

/// <summary>Why the account page is opened.</summary>
public enum AccountPageReason { Buy, Renewal, Refund }

/// <summary>Where reading the plan stands.</summary>
public enum PremiumLoad { Idle, Loading, Ready, Failed }
