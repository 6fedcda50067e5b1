// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace DevExpress.Xpo
{
    /// <summary>LINQ over a table: its rows are read when the query runs, then the query is evaluated in memory.</summary>
    public class XPQuery<T> : IOrderedQueryable<T>, IQueryProvider, IXPQuery
    {
        readonly Session session;
        readonly bool root;

        public XPQuery(Session session) : this(session, null) { }

        XPQuery(Session session, Expression expression)
        {
            this.session = session;
            root = expression == null;
            Expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType => typeof(T);
        public Expression Expression { get; }
        public IQueryProvider Provider => this;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Run(Expression)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        IQueryable<E> IQueryProvider.CreateQuery<E>(Expression expression) => new XPQuery<E>(session, expression);

        IQueryable IQueryProvider.CreateQuery(Expression expression) =>
            (IQueryable)Activator.CreateInstance(typeof(XPQuery<>).MakeGenericType(expression.Type.GetGenericArguments()[0]),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { session, expression }, null);

        R IQueryProvider.Execute<R>(Expression expression) => (R)Run(expression);
        object IQueryProvider.Execute(Expression expression) => Run(expression);

        /// <summary>
        /// Each run of a query reads the whole table and then filters, sorts and projects the rows
        /// in memory through LINQ to Objects, unlike XPO, which translates the query into SQL and
        /// lets the database do that work.
        /// </summary>
        IQueryable IXPQuery.Rows() => session.LoadAll(typeof(T)).Cast<T>().ToList().AsQueryable();
        bool IXPQuery.IsRoot => root;

        static readonly IQueryProvider linq = Enumerable.Empty<object>().AsQueryable().Provider;

        static object Run(Expression expression)
        {
            var e = new Rewriter().Visit(expression);
            return typeof(IQueryable).IsAssignableFrom(e.Type) ? linq.CreateQuery(e) : linq.Execute(e);
        }
    }

    interface IXPQuery : IQueryable
    {
        bool IsRoot { get; }
        IQueryable Rows();
    }

    public static class XPQueryExtensions
    {
        /// <summary>
        /// Runs the query synchronously and hands back an already completed task in this stub,
        /// unlike XPO, whose ToListAsync runs the query asynchronously.
        /// </summary>
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> query) => Task.FromResult(query.ToList());
    }

    /// <summary>
    /// Puts the tables' rows in place of the queries, and gives the lambdas the database's semantics: a navigation
    /// or method call through null yields null (compared as false), and string equality ignores case.
    /// </summary>
    sealed class Rewriter : ExpressionVisitor
    {
        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Value is not IXPQuery q) return node;
            return q.IsRoot ? Expression.Constant(q.Rows()) : Visit(q.Expression);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            if (node.Expression == null) return node;
            var inner = Visit(node.Expression);
            if (Nullable.GetUnderlyingType(node.Expression.Type) != null && node.Member.Name == "Value" && HasParameter(inner)) return inner;
            if (Lifted(inner, node.Expression) || !node.Expression.Type.IsValueType && MayBeNull(inner))
                return Guard(inner, x => Expression.MakeMemberAccess(x, node.Member));
            return node.Update(inner);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var obj = node.Object == null ? null : Visit(node.Object);
            var args = node.Arguments.Select(Keep).ToList();
            if (obj != null && (Lifted(obj, node.Object) || !node.Object.Type.IsValueType && MayBeNull(obj)))
                return Guard(obj, x => Expression.Call(x, node.Method, args));
            return node.Update(obj, args);
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (node.NodeType == ExpressionType.Coalesce || node.NodeType == ExpressionType.ArrayIndex || node.Conversion != null)
                return node.Update(Keep(node.Left), node.Conversion, Keep(node.Right));
            if (node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse)
                return node.Update(Keep(node.Left), null, Keep(node.Right));
            var l = Visit(node.Left);
            var r = Visit(node.Right);
            if ((node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual)
                && l.Type == typeof(string) && r.Type == typeof(string) && (HasParameter(l) || HasParameter(r)))
            {
                Expression eq = Expression.Call(typeof(string).GetMethod(nameof(string.Equals), new[] { typeof(string), typeof(string), typeof(StringComparison) }),
                    l, r, Expression.Constant(StringComparison.OrdinalIgnoreCase));
                return node.NodeType == ExpressionType.Equal ? eq : Expression.Not(eq);
            }
            if ((node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual) && node.Method == null
                && typeof(XPBaseObject).IsAssignableFrom(l.Type) && typeof(XPBaseObject).IsAssignableFrom(r.Type))
            {
                Expression eq = Expression.Call(typeof(Rewriter).GetMethod(nameof(SameKey), BindingFlags.NonPublic | BindingFlags.Static), l, r);
                return node.NodeType == ExpressionType.Equal ? eq : Expression.Not(eq);
            }
            if (l.Type == node.Left.Type && r.Type == node.Right.Type) return node.Update(l, null, r);
            return Expression.MakeBinary(node.NodeType, ToNullable(l), ToNullable(r), false, node.Method);
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            if (node.NodeType == ExpressionType.Quote) return Expression.Quote(Visit(node.Operand));
            var o = Visit(node.Operand);
            if (o.Type == node.Operand.Type) return node.Update(o);
            if (node.NodeType == ExpressionType.Convert || node.NodeType == ExpressionType.ConvertChecked)
                return o.Type == node.Type ? o : Expression.Convert(o, ToNullableType(node.Type));
            return Expression.MakeUnary(node.NodeType, o, null, node.Method);
        }

        protected override Expression VisitConditional(ConditionalExpression node)
        {
            var test = Keep(node.Test);
            var a = Visit(node.IfTrue);
            var b = Visit(node.IfFalse);
            if (a.Type == node.IfTrue.Type && b.Type == node.IfFalse.Type) return node.Update(test, a, b);
            var t = ToNullableType(node.Type);
            return Expression.Condition(test, Convert(a, t), Convert(b, t));
        }

        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node) => node.Update(Keep(node.Body), node.Parameters);
        protected override Expression VisitNew(NewExpression node) => node.Update(node.Arguments.Select(Keep));
        protected override Expression VisitNewArray(NewArrayExpression node) => node.Update(node.Expressions.Select(Keep));
        protected override Expression VisitInvocation(InvocationExpression node) => node.Update(Visit(node.Expression), node.Arguments.Select(Keep));
        protected override MemberAssignment VisitMemberAssignment(MemberAssignment node) => node.Update(Keep(node.Expression));
        protected override ElementInit VisitElementInit(ElementInit node) => node.Update(node.Arguments.Select(Keep));

        // References compare by key, so objects of different sessions for the same row are equal.
        static bool SameKey(XPBaseObject a, XPBaseObject b) => a == b || a != null && b != null && a.GetType() == b.GetType()
            && Equals(ClassInfo.Get(a.GetType()).KeyOf(a), ClassInfo.Get(b.GetType()).KeyOf(b));

        // Visits a node and gives it back its original type (a null that was carried along becomes the type's default).
        Expression Keep(Expression node)
        {
            var e = Visit(node);
            return Nullable.GetUnderlyingType(e.Type) == node.Type ? Expression.Coalesce(e, Expression.Default(node.Type)) : e;
        }

        static bool Lifted(Expression visited, Expression original) => visited.Type != original.Type && Nullable.GetUnderlyingType(visited.Type) == original.Type;

        // Only values computed from the row can be null by the database's rules; captured values keep C# behaviour.
        static bool MayBeNull(Expression e) => !(e is ParameterExpression) && HasParameter(e);

        static Expression Guard(Expression inner, Func<Expression, Expression> access)
        {
            var target = Nullable.GetUnderlyingType(inner.Type) != null ? Expression.Property(inner, "Value") : inner;
            var body = access(target);
            var t = ToNullableType(body.Type);
            return Expression.Condition(Expression.Equal(inner, Expression.Constant(null, inner.Type)), Expression.Default(t), Convert(body, t));
        }

        static Expression Convert(Expression e, Type t) => e.Type == t ? e : Expression.Convert(e, t);
        static Expression ToNullable(Expression e) => Convert(e, ToNullableType(e.Type));
        static Type ToNullableType(Type t) => t.IsValueType && Nullable.GetUnderlyingType(t) == null && t != typeof(void) ? typeof(Nullable<>).MakeGenericType(t) : t;

        static bool HasParameter(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        sealed class ParameterFinder : ExpressionVisitor
        {
            public bool Found;
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}
