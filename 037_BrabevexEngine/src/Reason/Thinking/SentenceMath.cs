namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Math operator vocabulary: a small closed protocol of case-arm tokens
/// (Sum / Diff / ...) mapped to surface lemmas (plus / minus / times / divided).
/// </summary>
public enum MathOp { Sum, Diff, Product, Scale, PercentOf, Quotient }

/// <summary>Measure kind a math quantity is expressed in.</summary>
public enum MathMeasureKind : byte { Unspecified = 0, Count, Money, Length, Weight, Volume, Temporal, Rate, Dimless }
