/*
 * Uses reflection to walk every Msg that L and its nested classes expose and checks each one
 * against the embedded English catalog. The key must exist there. The argument names the pattern
 * asks for must equal, as sorted lists, the names the message sends. Formatting each message
 * through the localizer must report no missing key. The fixed count makes any added or removed
 * message fail the test until it is updated.
 */
using System.Reflection;
using AlteTor.Localization;
using Xunit;

namespace AlteTor.Tests.Localization;

public sealed class CatalogTests
{
    [Fact]
    public void Every_message_L_defines_is_in_the_English_catalog_with_the_arguments_it_sends()
    {
        var languages = Languages.Embedded();
        var en = languages.Single(language => language.Tag == "en");
        List<string> missing = [];
        // The localizer calls missing.Add for each key it cannot resolve, and the list must stay
        // empty.
        var localizer = new Localizer(languages, "en", missing.Add);
        List<string> wrong = [];
        var count = 0;

        foreach (var message in Messages(typeof(L)))
        {
            count++;
            Assert.True(en.Catalog.TryGet(message.Key, out var text), message.Key);
            // Both name lists are sorted, so argument order in the pattern and in Args does not
            // matter.
            var wanted = MessagePattern.Parse(text).Arguments.Select(argument => argument.Name).Order();
            var sent = (message.Args ?? []).Select(argument => argument.Name).Order();
            if (!wanted.SequenceEqual(sent)) wrong.Add(message.Key);
            // Formatting with sample values also runs the pattern's formatter, so a pattern that
            // throws fails the test here.
            _ = localizer.Text(message);
        }

        Assert.Equal(2131, count);
        Assert.Empty(wrong);
        Assert.Empty(missing);
    }

    /// <summary>Every Msg of a class and its nested classes, each method called with sample values.</summary>
    private static IEnumerable<Msg> Messages(Type type)
    {
        // DeclaredOnly keeps inherited statics out, and nested classes are walked recursively
        // below.
        const BindingFlags Members = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;
        foreach (var property in type.GetProperties(Members).Where(property => property.PropertyType == typeof(Msg)))
            yield return (Msg)property.GetValue(null)!;
        // IsSpecialName leaves out property getters, which were already yielded above, and each
        // parameter gets its value from Sample.
        foreach (var method in type.GetMethods(Members).Where(method => method.ReturnType == typeof(Msg) && !method.IsSpecialName))
            yield return (Msg)method.Invoke(null, [.. method.GetParameters().Select(parameter => Sample(parameter.ParameterType))])!;
        foreach (var nested in type.GetNestedTypes())
            foreach (var message in Messages(nested))
                yield return message;
    }

    /// <summary>
    /// Only string, double and DateTimeOffset parameters have samples, so a message method with any
    /// other parameter type throws here until a sample is added.
    /// </summary>
    private static object Sample(Type type) =>
        type == typeof(string) ? "text"
        : type == typeof(double) ? 2.0
        : type == typeof(DateTimeOffset) ? new DateTimeOffset(2025, 3, 4, 12, 0, 0, TimeSpan.Zero)
        : throw new InvalidOperationException($"No sample for {type}.");
}
