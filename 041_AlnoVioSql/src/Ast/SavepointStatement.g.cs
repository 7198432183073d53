namespace AlnoVio.Sql.Ast
{
    /// <summary>The SAVEPOINT batch statement: `SAVEPOINT name`.</summary>
    public sealed record SavepointStatement : Statement
    {
        private readonly AlnoVio.Sql.Ast.NamePart _Name;
        public SavepointStatement(AlnoVio.Sql.Syntax.SourceSpan Span, AlnoVio.Sql.Ast.NamePart Name) : base(Span)
        {
            this._Name = Name;
        }
        /// <summary>The savepoint name.</summary>
        public AlnoVio.Sql.Ast.NamePart Name { get => _Name; init { _Name = value; } }
    }
    /// <summary>The RELEASE SAVEPOINT batch statement: `RELEASE SAVEPOINT name` (or `RELEASE name`).</summary>
    public sealed record ReleaseSavepointStatement : Statement
    {
        private readonly AlnoVio.Sql.Ast.NamePart _Name;
        public ReleaseSavepointStatement(AlnoVio.Sql.Syntax.SourceSpan Span, AlnoVio.Sql.Ast.NamePart Name) : base(Span)
        {
            this._Name = Name;
        }
        /// <summary>The savepoint name.</summary>
        public AlnoVio.Sql.Ast.NamePart Name { get => _Name; init { _Name = value; } }
    }
    /// <summary>Arithmetic, bitwise, comparison and logical binary operators.</summary>
    public enum BinaryOperator
    {
        Add = 0,
        Subtract = 1,
        Multiply = 2,
        Divide = 3,
        Modulo = 4,
        BitwiseAnd = 5,
        BitwiseOr = 6,
        BitwiseXor = 7,
        Equal = 8,
        NotEqual = 9,
        Less = 10,
        LessOrEqual = 11,
        Greater = 12,
        GreaterOrEqual = 13,
        And = 14,
        Or = 15,
    }
    /// <summary>The kind of a table constraint (primary/unique/check/foreign).</summary>
    public enum ConstraintKind
    {
        PrimaryKey = 0,
        Unique = 1,
        Check = 2,
        ForeignKey = 3,
    }
    /// <summary>Join types.</summary>
    public enum JoinKind
    {
        Inner = 0,
        Left = 1,
        Right = 2,
        Full = 3,
        Cross = 4,
    }
    /// <summary>How a path access materializes its result.</summary>
    public enum JsonAccessMode
    {
        /// <summary>Returns the selected node serialized as JSON.</summary>
        Json = 0,
        /// <summary>Converts the selected scalar node to its SQL value.</summary>
        Scalar = 1,
    }
    /// <summary>JSON extension predicates.</summary>
    public enum JsonPredicate
    {
        /// <summary>Returns whether a JSON path selects at least one node.</summary>
        PathExists = 0,
        /// <summary>Returns whether the left document value JSON-contains the right document value.</summary>
        Contains = 1,
        /// <summary>Returns whether the left document value is JSON-contained by the right document value.</summary>
        ContainedBy = 2,
    }
    /// <summary>A MERGE clause action.</summary>
    public enum MergeActionKind
    {
        Update = 0,
        Delete = 1,
        Insert = 2,
    }
    /// <summary>The pairing a MERGE clause applies to.</summary>
    public enum MergeMatch
    {
        Matched = 0,
        NotMatchedByTarget = 1,
        NotMatchedBySource = 2,
    }
    /// <summary>The kind of object a permission statement targets.</summary>
    public enum ObjectKind
    {
        Database = 0,
        Schema = 1,
        Table = 2,
        Collection = 3,
        View = 4,
        Index = 5,
        Function = 6,
        Procedure = 7,
        Sequence = 8,
    }
    /// <summary>A permission action: grant a privilege, revoke a previous grant, or deny it explicitly.</summary>
    public enum PermissionAction
    {
        Grant = 0,
        Revoke = 1,
        Deny = 2,
    }
    /// <summary>A privilege in a GRANT/REVOKE.</summary>
    public enum Privilege
    {
        Read = 0,
        Write = 1,
        Admin = 2,
        Select = 3,
        Insert = 4,
        Update = 5,
        Delete = 6,
        Execute = 7,
        Alter = 8,
        All = 9,
    }
    /// <summary>The `ALL`/`ANY`/`SOME` prefix of a quantified comparison.</summary>
    public enum Quantifier
    {
        All = 0,
        Any = 1,
    }
    /// <summary>Action taken on delete or update of a referenced row: `NO ACTION`, `CASCADE`, `SET NULL` or `SET DEFAULT`.</summary>
    public enum ReferentialAction
    {
        NoAction = 0,
        Cascade = 1,
        SetNull = 2,
        SetDefault = 3,
    }
    /// <summary>Operators of a set operation.</summary>
    public enum SetOperator
    {
        Union = 0,
        Except = 1,
        Intersect = 2,
    }
    /// <summary>Ordering direction of an `ORDER BY` item.</summary>
    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1,
    }
    /// <summary>Temporal clause applied to a system-versioned table reference.</summary>
    public enum TemporalKind
    {
        AsOf = 0,
        FromTo = 1,
        Between = 2,
        ContainedIn = 3,
        All = 4,
    }
    public enum UnaryOperator
    {
        Negate = 0,
        Identity = 1,
        BitwiseNot = 2,
        Not = 3,
    }
    /// <summary>A window frame bound's kind.</summary>
    public enum WindowFrameBoundKind
    {
        UnboundedPreceding = 0,
        Preceding = 1,
        CurrentRow = 2,
        Following = 3,
        UnboundedFollowing = 4,
    }
    /// <summary>The frame mode.</summary>
    public enum WindowFrameMode
    {
        Rows = 0,
        Range = 1,
    }
}
