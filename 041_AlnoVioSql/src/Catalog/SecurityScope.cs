namespace AlnoVio.Sql.Catalog;

/// <summary>The scope a grant covers.</summary>
public enum SecurityScope
{
    /// <summary>
    /// Values rise as the scope narrows, from the whole server to one object.
    /// </summary>
    Server = 0,
    Database = 1,
    Schema = 2,
    Object = 3,
    /// <summary>Every object, whatever the rule's target; added after Object so stored scopes keep their numbers.</summary>
    Public = 4,
    Collection = 5,
}
