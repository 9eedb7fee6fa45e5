/*
 * Lists four availability outcomes: available, invalid, taken or reserved.
 */
namespace AlteTor.Api.Companies;

public enum Availability { Available, Invalid, Taken, Reserved }
