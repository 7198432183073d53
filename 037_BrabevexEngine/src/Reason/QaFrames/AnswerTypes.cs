/*
 * Declares a classifier from QTypeFeatures to QTypeIdResult, plus a two-value clarify-need enum.
 */
namespace Brabevex.Engine.Reason.QaFrames;

public interface IQTypeClassifier
{
    QTypeIdResult Classify(QTypeFeatures features);
}
public enum ClarifyNeedClass
{
    UserAsymmetric = 0,
    Researchable = 1,
}
