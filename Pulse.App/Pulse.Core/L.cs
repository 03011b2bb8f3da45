/*
 * The interface language. Every text is written in English and looked up by that English; the
 * Russian text ships as data (Data/ru.json, embedded). A text with no entry stays English.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pulse.Core;

public static class L
{
    private static readonly Lazy<Dictionary<string, string>> Russian = new(() => Read("ru.json"));
    private static string _language = "en";

    /// <summary>{N|one|few|many} in a translation picks a word by the number in slot N.</summary>
    private static readonly Regex Forms = new(@"\{(\d+)\|([^|{}]*)\|([^|{}]*)\|([^|{}]*)\}");

    /// <summary>A trailing context such as "@dial" or "@kind": a single word, so "name@example.com." keeps its ending.</summary>
    private static readonly Regex Context = new(@"@[A-Za-z]+$");

    /// <summary>"en" or "ru": the language the texts are shown in.</summary>
    public static string Language
    {
        get => _language;
        set => _language = value == "ru" ? "ru" : "en";
    }

    public static bool IsRussian => _language == "ru";

    /// <summary>
    /// The language to show: the setting when it names one, else Windows' own language, where
    /// Russian, Belarusian and Kazakh read as Russian.
    /// </summary>
    public static string Pick(string? setting, string uiTwoLetter) =>
        setting is "en" or "ru" ? setting : uiTwoLetter is "ru" or "be" or "kk" ? "ru" : "en";

    /// <summary>The translation of <paramref name="english"/>, or the English without its context.</summary>
    public static string T(string english)
    {
        if (IsRussian && Lookup(english) is { } text) return text;
        return Context.Replace(english, "");
    }

    public static bool Has(string english) => IsRussian && Lookup(english) is not null;

    /// <summary>Looks up the template ("Apply {0}"), then formats it with the holes' values.</summary>
    public static string F(ref Template text) => Format(text.Text, text.Args);

    public static string F(string format, params object?[] args) => Format(format, args);

    private static string Format(string english, object?[] args)
    {
        string template = Forms.Replace(T(english), m => m.Groups[2 + Form(args[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)])].Value);
        return string.Format(CultureInfo.CurrentCulture, template, args);
    }

    /// <summary>0, 1 or 2 for the one, few and many words: 1 and 21 one, 3 few, 5 and 11 many.</summary>
    private static int Form(object? number)
    {
        long value = Math.Abs(Convert.ToInt64(number, CultureInfo.InvariantCulture));
        return value % 100 is >= 11 and <= 14 ? 2 : (value % 10) switch { 1 => 0, 2 or 3 or 4 => 1, _ => 2 };
    }

    private static string? Lookup(string english)
    {
        var table = Russian.Value;
        if (table.TryGetValue(english, out var text)) return text;
        string bare = Context.Replace(english, "");
        return bare != english && table.TryGetValue(bare, out text) ? text : null;
    }

    private static Dictionary<string, string> Read(string name)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pulse.Core." + name);
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }

    /// <summary>Builds "Apply {0}" and its values from $"Apply {n}", keeping format specifiers.</summary>
    [InterpolatedStringHandler]
    public ref struct Template
    {
        private readonly StringBuilder _text;
        private readonly List<object?> _args;

        public Template(int literalLength, int formattedCount)
        {
            _text = new StringBuilder(literalLength + formattedCount * 4);
            _args = new List<object?>(formattedCount);
        }

        public string Text => _text.ToString();
        public object?[] Args => _args.ToArray();

        public void AppendLiteral(string value) => _text.Append(value.Replace("{", "{{").Replace("}", "}}"));

        public void AppendFormatted<T>(T value) => AppendFormatted(value, 0, null);

        public void AppendFormatted<T>(T value, string? format) => AppendFormatted(value, 0, format);

        public void AppendFormatted<T>(T value, int alignment) => AppendFormatted(value, alignment, null);

        public void AppendFormatted<T>(T value, int alignment, string? format)
        {
            _text.Append('{').Append(_args.Count);
            if (alignment != 0) _text.Append(',').Append(alignment);
            if (format is not null) _text.Append(':').Append(format);
            _text.Append('}');
            _args.Add(value);
        }
    }
}
