namespace Brabevex.Engine.Reason.Pipeline
{
    /// <summary>
    /// Being a record, each query compares by value and prints its parts.
    /// </summary>
    public abstract record ActionQuery
    {
        /// <summary>
        /// The private constructor means only the nested records can derive from ActionQuery, so
        /// the four query kinds form a closed set that a switch over them can cover completely.
        /// </summary>
        private ActionQuery() { }

        // Polar: Verb(Subject, Object)? -> "Does Emily EAT Apple?"
        // Enforces strict triadic structure [Subject] --(Verb)-> [Object]
        public sealed record Polar(string Subject, string Verb, string Object) : ActionQuery;

        // ObjectFor: Verb(Subject, ?)? -> "What does Emily EAT?" -> Find Edges [Subject]--[Verb]-->?
        public sealed record ObjectFor(string Subject, string Verb) : ActionQuery;

        // ObjectForType: Verb(Subject, ?Type)? -> "What does Emily EAT?" restricted to Type -> Find Edges [Subject]--[Verb]-->?
        public sealed record ObjectForType(string Subject, string Verb, string TypeFilter) : ActionQuery;

        // SubjectFor: Verb(?, Object)? -> "Who EATS Apple?" -> Find Edges ?--[Verb]-->[Object]
        public sealed record SubjectFor(string Verb, string Object) : ActionQuery;
    }
}
