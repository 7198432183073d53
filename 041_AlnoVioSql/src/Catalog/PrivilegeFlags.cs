/*
 * Bit flags for privileges checked at bind time, where each base privilege takes one bit and Read,
 * Write, Admin and All are named unions of those bits.
 */
namespace AlnoVio.Sql.Catalog;

/// <summary>
/// Privilege flags checked at bind time.
/// </summary>
[Flags]
public enum PrivilegeFlags
{
    None = 0,
    Select = 0b0000_0001,
    Insert = 0b0000_0010,
    Update = 0b0000_0100,
    Delete = 0b0000_1000,
    Execute = 0b0001_0000,
    Alter = 0b0010_0000,
    Grant = 0b0100_0000,

    Read = Select,
    Write = Select | Insert | Update | Delete,
    /// <summary>
    /// Admin and All hold identical bits, so a flag test cannot distinguish them.
    /// </summary>
    Admin = Select | Insert | Update | Delete | Execute | Alter | Grant,
    All = Select | Insert | Update | Delete | Execute | Alter | Grant,
}
