/*
 * Builds a Bank of English sentence templates keyed by Shape: relation, whether an object is
 * present, a modifier bucket, and a fourth flag that is false for every shape here. Each Add call
 * registers several alternative templates for one shape. A template is a sequence of literal text
 * and slots (subject, verb forms, object, a numbered modifier, or all modifiers) that are filled
 * elsewhere. Past-tense variants use "was", "had" or the Verb slot, and present-tense variants use
 * "is", "has" or VerbPres. Higher modifier buckets switch from numbered modifier slots to a single
 * ModAll slot after a comma.
 */
using System;
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Compose.Shape;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// English template bank, built in code: past and present tense templates
/// per relation shape and modifier count.
/// </summary>
public static class EnglishTemplateBank
{
    public static Bank Build()
    {
        var bank = new Bank();

        // Literals carry their own spacing and final period, so parts concatenate directly:
        // subject "Paris" and object "a city" give "Paris was a city." or "Paris is a city."
        Add(bank, Shape(Engine.Substrate.TripleRelation.IsA, true, 0),
            T(Sub(), L(" was "), Obj(), L(".")),
            T(Sub(), L(" is "), Obj(), L(".")));

        // The middle variant fronts the modifier between commas after the subject, so this shape
        // has two past forms and one present form.
        Add(bank, Shape(Engine.Substrate.TripleRelation.IsA, true, 1),
            T(Sub(), L(" was "), Obj(), L(" "), Mod(0), L(".")),
            T(Sub(), L(", "), Mod(0), L(", was "), Obj(), L(".")),
            T(Sub(), L(" is "), Obj(), L(" "), Mod(0), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.IsA, true, 2),
            T(Sub(), L(" was "), Obj(), L(" "), Mod(0), L(" "), Mod(1), L(".")),
            T(Sub(), L(", "), Mod(0), L(", was "), Obj(), L(" "), Mod(1), L(".")),
            T(Sub(), L(" is "), Obj(), L(" "), Mod(0), L(" "), Mod(1), L(".")));

        // At bucket 3 the modifiers are not addressed one by one; ModAll places them all after a
        // comma.
        Add(bank, Shape(Engine.Substrate.TripleRelation.IsA, true, 3),
            T(Sub(), L(" was "), Obj(), L(", "), ModAll(), L(".")),
            T(Sub(), L(" is "), Obj(), L(", "), ModAll(), L(".")));

        // IsA without an object has a single template with no tense variant.
        Add(bank, Shape(Engine.Substrate.TripleRelation.IsA, false, 0),
            T(Sub(), L(" exists.")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Attr, true, 0),
            T(Sub(), L(" was "), Obj(), L(".")),
            T(Sub(), L(" is "), Obj(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Attr, true, 1),
            T(Sub(), L(" was "), Obj(), L(" "), Mod(0), L(".")),
            T(Sub(), L(" is "), Obj(), L(" "), Mod(0), L(".")));

        // Attr moves to ModAll already at bucket 2, unlike IsA and Did, which still use Mod(0) and
        // Mod(1) there. Attr has no bucket 3 entry.
        Add(bank, Shape(Engine.Substrate.TripleRelation.Attr, true, 2),
            T(Sub(), L(" was "), Obj(), L(", "), ModAll(), L(".")),
            T(Sub(), L(" is "), Obj(), L(", "), ModAll(), L(".")));

        // AtLoc and About get bucket 0 templates only, with VerbBare placed after "was" or "is".
        Add(bank, Shape(Engine.Substrate.TripleRelation.AtLoc, true, 0),
            T(Sub(), L(" was "), VerbBare(), L(" "), Obj(), L(".")),
            T(Sub(), L(" is "), VerbBare(), L(" "), Obj(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.About, true, 0),
            T(Sub(), L(" was "), VerbBare(), L(" "), Obj(), L(".")),
            T(Sub(), L(" is "), VerbBare(), L(" "), Obj(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Has, true, 0),
            T(Sub(), L(" had "), Obj(), L(".")),
            T(Sub(), L(" has "), Obj(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Has, true, 1),
            T(Sub(), L(" had "), Obj(), L(" "), Mod(0), L(".")),
            T(Sub(), L(" has "), Obj(), L(" "), Mod(0), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Has, true, 2),
            T(Sub(), L(" had "), Obj(), L(", "), ModAll(), L(".")),
            T(Sub(), L(" has "), Obj(), L(", "), ModAll(), L(".")));

        // Did has no auxiliary: the past form uses the Verb slot and the present form uses
        // VerbPres.
        Add(bank, Shape(Engine.Substrate.TripleRelation.Did, true, 0),
            T(Sub(), L(" "), Verb(), L(" "), Obj(), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Obj(), L(".")));

        // The third variant moves modifier 0 in front of the subject, followed by a comma, and has
        // a past form only.
        Add(bank, Shape(Engine.Substrate.TripleRelation.Did, true, 1),
            T(Sub(), L(" "), Verb(), L(" "), Obj(), L(" "), Mod(0), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Obj(), L(" "), Mod(0), L(".")),
            T(Mod(0), L(", "), Sub(), L(" "), Verb(), L(" "), Obj(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Did, true, 2),
            T(Sub(), L(" "), Verb(), L(" "), Obj(), L(" "), Mod(0), L(" "), Mod(1), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Obj(), L(" "), Mod(0), L(" "), Mod(1), L(".")),
            T(Mod(0), L(", "), Sub(), L(" "), Verb(), L(" "), Obj(), L(" "), Mod(1), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.Did, true, 3),
            T(Sub(), L(" "), Verb(), L(" "), Obj(), L(", "), ModAll(), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Obj(), L(", "), ModAll(), L(".")));

        // Intransitive shapes are keyed with hasObject false, and none of their templates contain
        // an Object slot.
        Add(bank, Shape(Engine.Substrate.TripleRelation.DidIntrans, false, 0),
            T(Sub(), L(" "), Verb(), L(".")),
            T(Sub(), L(" "), VerbPres(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.DidIntrans, false, 1),
            T(Sub(), L(" "), Verb(), L(" "), Mod(0), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Mod(0), L(".")),
            T(Mod(0), L(", "), Sub(), L(" "), Verb(), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.DidIntrans, false, 2),
            T(Sub(), L(" "), Verb(), L(" "), Mod(0), L(" "), Mod(1), L(".")),
            T(Sub(), L(" "), VerbPres(), L(" "), Mod(0), L(" "), Mod(1), L(".")));

        Add(bank, Shape(Engine.Substrate.TripleRelation.DidIntrans, false, 3),
            T(Sub(), L(" "), Verb(), L(", "), ModAll(), L(".")),
            T(Sub(), L(" "), VerbPres(), L(", "), ModAll(), L(".")));

        return bank;
    }

    /// <summary>
    /// Every shape built here passes false as the fourth Shape argument.
    /// </summary>
    private static Engine.Compose.Shape.Shape Shape(Engine.Substrate.TripleRelation rel, bool hasObject, byte modBucket)
        => new(rel, hasObject, modBucket, false);

    private static Template T(params Part[] parts) => new(parts);

    private static Part L(string text) => new Part.Literal(text);
    private static Part Sub() => new Part.SlotPart(Slot.Subject);
    private static Part Verb() => new Part.SlotPart(Slot.Verb);
    private static Part VerbPres() => new Part.SlotPart(Slot.VerbPresent);
    private static Part VerbBare() => new Part.SlotPart(Slot.VerbBare);
    private static Part Obj() => new Part.SlotPart(Slot.Object);
    /// <summary>
    /// The index selects one modifier through Slot.Mod, and templates here use only 0 and 1.
    /// </summary>
    private static Part Mod(byte index) => new Part.SlotPart(Slot.Mod(index));
    private static Part ModAll() => new Part.SlotPart(Slot.ModAll);

    /// <summary>
    /// Each template is added to the bank separately under the same shape, in the order it is
    /// listed.
    /// </summary>
    private static void Add(Bank bank, Engine.Compose.Shape.Shape shape, params Template[] templates)
    {
        foreach (var t in templates)
            bank.Add(shape, t);
    }
}
