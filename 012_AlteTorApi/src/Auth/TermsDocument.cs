/*
 * Names the two legal documents: terms of use and privacy policy.
 */
namespace AlteTor.Api.Auth;

public enum TermsDocument { TermsOfUse, PrivacyPolicy }
