/*
 * Scans the desktop project's source for every string key the window can show and checks that
 * Strings translates each one in all of its languages. Desktop locates that folder from this test
 * file's compile-time path, so the test depends on the repository layout rather than on the output
 * directory. Keys come from literals in T(...) calls, from codes in ClientFailure, ServiceReply
 * and ded_ constructors, from two slices of ConnectionDiagnostics.cs, and from a fixed list.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jaldatra.Desktop.Localization;

namespace DradaTo.Tests;

public class StringsTests
{
    static string Desktop([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "src", "Jaldatra.Desktop");
    static IEnumerable<string> Literals(string text) => Regex.Matches(text, "\"([a-z][a-z0-9_-]*)\"").Select(m => m.Groups[1].Value);
    /// <summary>
    /// Returns the text after the first start up to the next end, and assumes both markers are
    /// present.
    /// </summary>
    static string Between(string text, string start, string end) { var from = text.IndexOf(start) + start.Length; return text[from..text.IndexOf(end, from)]; }

    [Fact]
    public void EveryKeyTheWindowShowsHasAllThreeLanguages()
    {
        var keys = new HashSet<string>();
        foreach (var file in Directory.GetFiles(Desktop(), "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            // Literals inside T(...), with nested parentheses.
            foreach (Match call in Regex.Matches(text, @"\bT\(((?:[^()]|\((?<d>)|\)(?<-d>))*)\)"))
                keys.UnionWith(Literals(call.Groups[1].Value));
            // In each match only one of the two groups is non-empty, so concatenating them yields
            // whichever one matched.
            foreach (Match code in Regex.Matches(text, "(?:ClientFailure|ServiceReply)\\((?:\"error\", )?\"([a-z_]+)\"|new\\(\"(ded_[a-z_]+)\"")) keys.Add(code.Groups[1].Value + code.Groups[2].Value);
        }
        var diagnostics = File.ReadAllText(Path.Combine(Desktop(), "ConnectionDiagnostics.cs"));
        keys.UnionWith(Literals(Between(diagnostics, "Result(string code) =>", "? code")));
        keys.UnionWith(Literals(Between(diagnostics, "if (state is not (", "state = ")));
        keys.UnionWith(["tokyo", "singapore", "los-angeles", "frankfurt", "london", "country_JP", "country_SG", "country_US", "country_DE", "country_GB",
            "weekly", "monthly", "quarterly", "yearly", "dedicated_ip", "private_ip", "active", "inactive", "account", "network", "storage", "missing", "auth",
            "retry_later", "device_limit", "update_current", "update_disabled", "update_available", "ok", "observed", "ip_unavailable", "ipv4_unavailable", "ipv6_unavailable", "ip_unverified"]);
        // Empty keys and keys ending in an underscore are excluded from the check.
        keys.RemoveWhere(key => key.Length == 0 || key.EndsWith('_'));
        // Strings.Get returns the key unchanged when it has no translation, as the last assertion
        // shows, so an unchanged result marks a missing key and language pair.
        var missing = keys.SelectMany(key => Strings.Languages.Where(language => Strings.Get(key, language) == key).Select(language => key + "/" + language)).ToArray();
        Assert.Empty(missing);
        Assert.Equal("not-a-key", Strings.Get("not-a-key", "en"));
    }
}
