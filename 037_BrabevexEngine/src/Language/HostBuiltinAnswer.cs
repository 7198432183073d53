/*
 * Answer codes in which only CantCompute has an explicit value. Each later member takes the next
 * integer, so reordering the members changes their numeric values.
 */
namespace Brabevex.Engine.Language;

public enum HostBuiltinAnswer
{
    CantCompute = 0,
    CantAnswer,
    TheyWeighSame,
    NUnitWeighsMore,
    NUnitOfMaterialWeighsMore,
    NumberIsLarger,
    PlaceYouAreIn,
    DirtInHoleNone,
    DontBurySurvivors,
    MosesNotArk,
    CowsDrinkWater,
    WidowMarryNo,
    FourthSonIs,
    MontyNoAdvantage,
    RaceAllTogether,
    PolarYes,
    PolarNo,
}
