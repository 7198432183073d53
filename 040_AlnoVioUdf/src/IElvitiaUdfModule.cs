/*
 * Names a module whose CreateFunctions yields the functions it provides.
 */
namespace AlnoVio.Udf;

public interface IElvitiaUdfModule
{
    string Name { get; }
    IEnumerable<IElvitiaUdf> CreateFunctions();
}
