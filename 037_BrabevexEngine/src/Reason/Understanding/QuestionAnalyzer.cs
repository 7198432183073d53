using System.Globalization;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// Reads a question through the universal parser and fills a <see cref="QuestionFrame"/> by
/// <i>syntactic role</i>. There is no argument-priority table here: the shape of the answer
/// (how-much vs how-long, what is asked of what) comes from the question's dependency relations.
/// Domain-free: this names no measure, no unit and no course.
/// </summary>
public static class QuestionAnalyzer
{
    /// <summary>
    /// Returns QuestionFrame.Empty both for a question with no words and for one whose parse yields
    /// no root, so callers cannot tell the two apart.
    /// </summary>
    public static QuestionFrame Analyze(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        // Sentence terminators are stripped before splitting, so "?" or "." never reaches the
        // parser as a token.
        IReadOnlyList<string> words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        if (words.Count == 0)
        {
            return QuestionFrame.Empty;
        }

        var tree = new DependencyTree(DependencyPipeline.Parse(words));
        // Token indices are 1-based, and 0 means "none" throughout: a root of 0 means no token
        // lacked a governor.
        int root = Root(tree);
        if (root == 0)
        {
            return QuestionFrame.Empty;
        }

        (QuestionKind kind, string? degree) = DetectKind(tree);
        // The verb is found before the frame is built because Subject, Agent and Items all key off
        // it rather than off the root.
        int verbIdx = MainVerb(tree, root);

        return new QuestionFrame(
            kind,
            degree,
            Verb: verbIdx == 0 ? null : tree.Surface(verbIdx),
            Subject: Subject(tree, root, verbIdx),
            Agent: Agent(tree, root, verbIdx),
            Args: Args(tree),
            Items: Items(tree, verbIdx));
    }

    /// <summary>The predicate token (the only one with no governor). 0 when the question is unparseable.</summary>
    private static int Root(DependencyTree t)
    {
        // Only the first governor-less token counts; if the parse has several, the later ones are
        // ignored.
        for (int i = 1; i <= t.Count; i++)
        {
            if (t.HeadOf(i) == 0)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// "how" plus its head names the degree, a bare "what/which" asks for an item, anything else is
    /// <see cref="QuestionKind.Unknown"/>.
    /// </summary>
    private static (QuestionKind kind, string? degree) DetectKind(DependencyTree t)
    {
        for (int i = 1; i <= t.Count; i++)
        {
            if (t.Surface(i) != "how")
            {
                continue;
            }
            int head = t.HeadOf(i);
            // The range check guards against a "how" attached to the root (head 0); the degree is
            // then null and the kind Unknown.
            string? degree = head > 0 && head <= t.Count ? t.Surface(head) : null;
            QuestionKind kind = degree switch
            {
                "long" => QuestionKind.HowLong,
                "far" => QuestionKind.HowFar,
                "fast" => QuestionKind.HowFast,
                "many" => QuestionKind.HowMany,
                "much" => QuestionKind.HowMuch,
                _ => QuestionKind.Unknown,
            };
            // The first "how" decides the kind even when its head is no known degree word, so a
            // later "what" is never consulted.
            return (kind, degree);
        }
        for (int i = 1; i <= t.Count; i++)
        {
            string s = t.Surface(i);
            if (s is "what" or "which")
            {
                // Matching is ordinal and case-sensitive, so a capitalised "What" falls through
                // unless the surface forms are already lower-cased.
                return (QuestionKind.WhatIs, null);
            }
        }
        return (QuestionKind.Unknown, null);
    }

    private static readonly HashSet<string> LightVerbs = new(StringComparer.Ordinal)
    {
        "take", "takes", "took", "taking",
    };

    /// <summary>
    /// The lexical verb whose subject and arguments the question asks about. For a wh-ask headed by a
    /// light verb ("how many hours does it <i>take</i> for the sun to travel…"), that is the infinitive
    /// or embedded-clause verb ("travel"); otherwise it is the root.
    /// </summary>
    private static int MainVerb(DependencyTree t, int root)
    {
        // Only forms of "take" are treated as light verbs; every other root is its own main verb.
        if (!LightVerbs.Contains(t.Surface(root)))
        {
            return root;
        }
        // xcomp is tried before advcl, and either wins over an object's acl, so "take ... to
        // travel" resolves to "travel".
        foreach (string rel in new[] { "xcomp", "advcl" })
        {
            int? c = t.FirstChild(root, rel);
            if (c is int ci) { return ci; }
        }
        int? obj = t.FirstChild(root, "obj");
        if (obj is int o)
        {
            int? acl = t.FirstChild(o, "acl");
            // The acl is accepted only when tagged VERB, so a noun or adjective clause on the
            // object leaves the root as the main verb.
            if (acl is int a && t.Upos(a) == "VERB") { return a; }
        }
        return root;
    }

    /// <summary>The thing being asked about: the root's or verb's <c>nsubj</c> phrase; null without one.</summary>
    private static string? Subject(DependencyTree t, int root, int verbIdx)
    {
        // The root's nsubj is preferred; the embedded verb's nsubj is a fallback, which matters
        // when the root is a light verb with an expletive "it".
        int subject = t.FirstChild(root, "nsubj")
            ?? t.FirstChild(verbIdx, "nsubj")
            ?? 0;
        return subject == 0 ? null : t.Phrase(subject);
    }

    /// <summary>
    /// Who acts: the root's direct object when the main verb is embedded under a light verb
    /// ("how long does it take <i>you</i> to …"). A question whose main verb is the root has none.
    /// </summary>
    private static string? Agent(DependencyTree t, int root, int verbIdx)
    {
        // With no light-verb redirect there is no separate agent; any object of the root is then
        // an item, not an agent.
        if (verbIdx == root)
        {
            return null;
        }
        int agent = t.FirstChild(root, "obj") ?? 0;
        return agent == 0 ? null : t.Phrase(agent);
    }

    /// <summary>
    /// Domain slots from adverbial modifiers — each <c>obl</c>/<c>nmod</c> with a <c>case</c> marker,
    /// keyed by that marker ("<i>at the equator</i> … <i>to cover 40,000 km</i>").
    /// </summary>
    private static List<QArg> Args(DependencyTree t)
    {
        var args = new List<QArg>();
        for (int i = 1; i <= t.Count; i++)
        {
            // Every obl/nmod in the whole tree is scanned, not just the main verb's, so slots from
            // embedded clauses are collected too.
            if (t.RelationOf(i) is not ("obl" or "nmod"))
            {
                continue;
            }
            // Modifiers without a case marker are dropped because the marker is the only key a
            // slot can be looked up by; duplicate markers are all kept.
            if (t.FirstChild(i, "case") is int role)
            {
                args.Add(new QArg(t.Surface(role), t.Phrase(i), t.PhraseWithDeterminer(i)));
            }
        }
        return args;
    }

    /// <summary>
    /// Enumerated nouns — the conjuncts of the main verb's direct object ("the <i>volume</i>, the
    /// <i>mass</i> and the <i>density</i>"); an item with a numeric <c>nummod</c> also carries its
    /// count. For a how-many ask the counted noun joins the list too ("<i>how many stars</i>").
    /// </summary>
    private static List<QItem> Items(DependencyTree t, int verb)
    {
        var items = new List<QItem>();
        if (t.FirstChild(verb, "obj") is int obj)
        {
            foreach (int conjunct in t.Conjuncts(obj))
            {
                // Numbers are parsed with the invariant culture, so "40.5" reads as 40.5 whatever
                // the host locale; a word numeral such as "three" fails and leaves the count null.
                double? count = t.FirstChild(conjunct, "nummod") is int n
                    && double.TryParse(t.Surface(n), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                        ? v
                        : null;
                items.Add(new QItem(t.Phrase(conjunct), count));
            }
        }
        if (HowManyAsk.Counted(t) is int counted)
        {
            string phrase = t.Phrase(counted);
            if (!string.IsNullOrWhiteSpace(phrase)
                && items.TrueForAll(it => !string.Equals(it.Noun, phrase, StringComparison.OrdinalIgnoreCase)))
            {
                // Inserted at the front so the counted noun comes ahead of any object conjuncts.
                items.Insert(0, new QItem(phrase, null));
            }
        }
        return items;
    }
}
