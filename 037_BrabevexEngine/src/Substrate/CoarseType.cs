namespace Brabevex.Engine.Substrate;

/// <summary>Coarse semantic type of an entity.</summary>
public enum CoarseType
{
    /// <summary>
    /// Zero is Unknown, so an unset type never passes for Person.
    /// </summary>
    Unknown = 0,
    Person = 1,
    Place = 2,
    Thing = 3,
    Idea = 4,
    Time = 5,
}
