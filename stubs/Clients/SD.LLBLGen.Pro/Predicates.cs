// Stand-in for the LLBLGen Pro runtime (SD.LLBLGen.Pro.ORMSupportClasses): relation predicate buckets, whose predicates are tested on the rows of a join.
namespace SD.LLBLGen.Pro.ORMSupportClasses
{
#pragma warning disable CS0660, CS0661
    public partial class EntityField2
    {
        public static EntityField2 Of<TEntity>(string name) where TEntity : EntityBase2 => EntityBase2.FieldsOf(typeof(TEntity)).First(f => f.Name == name);

        public static Predicate operator ==(EntityField2 field, object value) => new FieldCompareValuePredicate(field, value, false);

        public static Predicate operator !=(EntityField2 field, object value) => new FieldCompareValuePredicate(field, value, true);
    }
#pragma warning restore CS0660, CS0661

    public abstract class Predicate(EntityField2 column)
    {
        internal Type EntityType => column.Property.DeclaringType;

        internal bool Matches(object entity) => Accepts(column.Property.GetValue(entity));

        protected abstract bool Accepts(object value);
    }

    class FieldCompareValuePredicate(EntityField2 field, object value, bool negate) : Predicate(field)
    {
        protected override bool Accepts(object fieldValue) => Equals(fieldValue, value) != negate;
    }

    // As SQL's BETWEEN: a null bound or value matches nothing.
    public class FieldBetweenPredicate(IEntityField2 field, object persistenceInfo, object valueBegin, object valueEnd) : Predicate((EntityField2)field)
    {
        protected override bool Accepts(object value) => value is IComparable v && valueBegin != null && valueEnd != null && v.CompareTo(valueBegin) >= 0 && v.CompareTo(valueEnd) <= 0;
    }

    public class PredicateExpression : List<Predicate>
    {
        // The rows of a join match when, for each entity the predicates name, one of its rows meets all of them.
        public bool Matches(IEnumerable<object> rows) => this.GroupBy(p => p.EntityType).All(g => rows.Any(r => r.GetType() == g.Key && g.All(p => p.Matches(r))));
    }

    public enum JoinHint
    {
        Inner
    }

    public class EntityRelation
    {
    }

    public class RelationCollection : List<(EntityRelation Relation, JoinHint Hint)>
    {
        public void Add(EntityRelation relation, JoinHint hint) => Add((relation, hint));
    }

    public class RelationPredicateBucket
    {
        public RelationCollection Relations { get; } = new();
        public PredicateExpression PredicateExpression { get; } = new();
    }
}
