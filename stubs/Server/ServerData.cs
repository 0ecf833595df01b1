// Stand-in for the proofing server, which can't be had here: its users, profiles, rules and texts,
// read from the plain files beside the program (users.txt, rules.txt, texts.txt), and the text
// analysis that the text service runs against the rules and the user's dictionary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Ralmevik.Stubs.Server
{
    public class User
    {
        public string Id, Email, Password, FirstName, LastName;
        public readonly List<Profile> Profiles = new List<Profile>();
        /// <summary>The user's dictionary: words that are never flagged for this user.</summary>
        public readonly HashSet<string> Words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int TextsAnalysed, FindingsReported;
    }

    public class Profile
    {
        public string Id, Name, LangCode, ServiceId;
        public DateTime LicenceEnds;
        public bool LicenceEnded => DateTime.Today > LicenceEnds;
    }

    public class Rule
    {
        public string Find, Name, Description, Code;
        public string[] Suggestions;
        public int Type, Source;
        public Regex Pattern;
    }

    public class ServerData
    {
        /// <summary>Separates several suggestions in a finding's c (char 32002, as the client splits them).</summary>
        public const char SuggestionSeparator = '\u7D02';

        public readonly List<User> Users = new List<User>();
        public readonly List<Rule> Rules = new List<Rule>();
        /// <summary>Language strings: language code, then key under "client", then text.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Texts =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public Version LatestVersion;
        public string ReleaseTitle, ReleaseContent;

        public static ServerData Load(string directory)
        {
            var data = new ServerData();
            foreach (string[] f in Records(Path.Combine(directory, "users.txt")))
            {
                if (f[0] == "user")
                    data.Users.Add(new User { Id = f[1], Email = f[2], Password = f[3], FirstName = f[4], LastName = f[5] });
                else if (f[0] == "profile")
                    data.FindUser(f[1]).Profiles.Add(new Profile
                    {
                        Id = f[2], Name = f[3], LangCode = f[4], ServiceId = f[5],
                        LicenceEnds = DateTime.ParseExact(f[6], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    });
                else if (f[0] == "word")
                    data.FindUser(f[1]).Words.Add(f[2]);
            }
            foreach (string[] f in Records(Path.Combine(directory, "rules.txt")))
            {
                data.Rules.Add(new Rule
                {
                    Find = f[0],
                    Suggestions = f[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries),
                    Type = int.Parse(f[2]), Source = int.Parse(f[3]), Code = f[4], Name = f[5], Description = f[6],
                    // Whole words only: no letter or digit may touch the match on either side.
                    Pattern = new Regex(@"(?<![\p{L}\p{N}])" + Regex.Escape(f[0]).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])",
                                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                });
            }
            foreach (string[] f in Records(Path.Combine(directory, "texts.txt")))
            {
                if (f[0] == "release")
                {
                    data.LatestVersion = Version.Parse(f[1]);
                    data.ReleaseTitle = f[2];
                    data.ReleaseContent = f[3];
                }
                else if (f[0] == "text")
                {
                    if (!data.Texts.TryGetValue(f[1], out var texts))
                        data.Texts[f[1]] = texts = new Dictionary<string, string>();
                    texts[f[2]] = f[3];
                }
            }
            return data;
        }

        static IEnumerable<string[]> Records(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('|').Select(field => field.Trim()).ToArray());
        }

        public User FindUser(string id) => Users.FirstOrDefault(u => u.Id == id);

        public User FindUserByEmail(string email) =>
            Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Checks each text against every rule and returns the findings in the client's field names:
        /// one finding per rule and flagged text, with an occurrence (p = offset in the text, e = the
        /// text's id) for each place it was found. Text in the user's dictionary is left out.
        /// </summary>
        public JArray Analyse(User user, IEnumerable<KeyValuePair<int, string>> texts)
        {
            var findings = new Dictionary<string, JObject>();
            foreach (var text in texts)
            {
                foreach (Rule rule in Rules)
                {
                    foreach (Match m in rule.Pattern.Matches(text.Value ?? ""))
                    {
                        if (user.Words.Contains(m.Value))
                            continue;
                        string key = rule.Find + "\n" + m.Value;
                        if (!findings.TryGetValue(key, out JObject finding))
                        {
                            findings[key] = finding = new JObject
                            {
                                ["s"] = m.Value,
                                ["l"] = m.Length,
                                ["c"] = string.Join(SuggestionSeparator.ToString(), rule.Suggestions.Select(s => MatchCase(s, m.Value))),
                                ["t"] = rule.Type,
                                ["o"] = rule.Source,
                                ["b"] = rule.Code,
                                ["n"] = rule.Name,
                                ["i"] = rule.Description,
                                ["occurrences"] = new JArray()
                            };
                        }
                        ((JArray)finding["occurrences"]).Add(new JObject { ["p"] = m.Index, ["e"] = text.Key, ["l"] = m.Length });
                        user.FindingsReported++;
                    }
                }
                user.TextsAnalysed++;
            }
            return new JArray(findings.Values);
        }

        /// <summary>A suggestion takes the case of the text it replaces: "Teh" gives "The", "TEH" gives "THE".</summary>
        static string MatchCase(string suggestion, string found)
        {
            if (found.Length > 1 && found.Any(char.IsLetter) && found.ToUpperInvariant() == found)
                return suggestion.ToUpperInvariant();
            if (found.Length > 0 && char.IsUpper(found[0]) && suggestion.Length > 0)
                return char.ToUpperInvariant(suggestion[0]) + suggestion.Substring(1);
            return suggestion;
        }

        /// <summary>
        /// The language strings for a culture such as "nb-NO": English, overlaid by the strings of
        /// the language ("nb"), overlaid by those of the culture itself.
        /// </summary>
        public Dictionary<string, string> TextsFor(string culture)
        {
            var result = new Dictionary<string, string>();
            foreach (string lang in new[] { "en", culture.Split('-')[0], culture }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (Texts.TryGetValue(lang, out var texts))
                    foreach (var text in texts)
                        result[text.Key] = text.Value;
            }
            return result;
        }
    }
}
