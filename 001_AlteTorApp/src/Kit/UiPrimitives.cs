/*
 * Small enums for dialog button roles, number-entry problems, and opening or closing menus on
 * hover.
 */
namespace AlteTor.App.Kit;

public enum DialogRole { Cancel, Secondary, Primary, Costly, Danger }

public enum NumberProblem { None, NotANumber, TooManyDecimals, BelowMinimum, AboveMaximum }

public enum MenuHoverKind { Open, Close }
