namespace Brabevex.Engine.Concepts;

/// <summary>
/// Kind axis taxonomy for <see cref="ConceptId"/>. Common-noun concepts and
/// named-entity concepts share the same ConceptMap surface but carry distinct
/// kind tags so downstream code (e.g. an alias gate requiring entity-head
/// compatibility) can distinguish them. Rare in the schema; multiple kinds
/// per id is unusual but the schema permits it via the kind mask.
/// </summary>
public enum ConceptKind : byte
{
    /// <summary>
    /// Common is zero, so an entry with no kind set is read as a common noun and not as a named
    /// entity.
    /// </summary>
    Common = 0,
    NamedEntity = 1,
}
