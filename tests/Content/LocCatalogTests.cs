/*
 * Checks LocCatalog: the JSON reader accepts comments and trailing commas, an argument starting
 * with @ is replaced by that key's text only when the key exists, a placeholder with no matching
 * argument stays literal, a missing key renders as ⟦key⟧, and PlaceholdersOf ignores an unclosed
 * brace.
 */
using Ralnoza.Content;

namespace Ralnoza.Tests.Content;

public class LocCatalogTests
{
    [Fact]
    public void Format_fills_placeholders_translates_at_keys_and_marks_a_missing_key()
    {
        var loc = LocCatalog.FromJson("en", """{ "greet": "Hi {name}, {role}!", "role.boss": "boss", /* note */ "plain": "no {args}", }""");
        Assert.Equal("Hi Ann, boss!", loc.Format("greet", ("name", "Ann"), ("role", "@role.boss")));
        Assert.Equal("Hi @nobody, 2.5!", loc.Format("greet", ("name", "@nobody"), ("role", 2.5)));
        Assert.Equal("no {args}", loc.Format("plain"));
        Assert.Equal("⟦gone⟧", loc.Format("gone", ("x", 1)));
        Assert.Equal(["greet", "plain"], loc.KeysMissingIn(LocCatalog.FromJson("de", """{ "role.boss": "Chefin" }""")));
        Assert.Equal(["name", "role"], LocCatalog.PlaceholdersOf("Hi {name}, {role}! {"));
    }
}
