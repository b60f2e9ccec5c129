// Stand-in for the SQL generation of the EntityFramework.Firebird package (the EF6 provider for
// Firebird is not to be had). Writes Firebird 3 SQL for the command-tree kinds the BrasaDex code
// produces: scan, filter, project, sort, limit, exists, inner (and left outer) join, group-by with
// aggregates, ToLower/ToUpper, case, comparisons and logic; inserts with RETURNING of generated
// columns, updates and deletes by key; calls of selectable stored procedures. Every relational node
// becomes its own SELECT over derived tables "T1", "T2", ...; values become parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace EntityFramework.Firebird
{
    internal sealed class SqlGenerator
    {
        /// <summary>
        /// A relational result: either a table name or a whole SELECT, and for each member path of
        /// its rows ("" for a scalar row, "Var.COLUMN" below a join) the column that holds it.
        /// </summary>
        private sealed class Relation
        {
            public string Sql;
            public bool IsTable;
            public List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();
        }

        private sealed class Source
        {
            public string Alias;
            public Relation Relation;
        }

        private readonly FbCommand command;
        private readonly Dictionary<string, Source> variables = new Dictionary<string, Source>();
        private int aliasCount;
        private bool valuesAsParameters;

        public SqlGenerator(FbCommand command)
        {
            this.command = command;
        }

        public string Generate(DbCommandTree tree)
        {
            foreach (var parameter in tree.Parameters)
            {
                var fbParameter = command.CreateParameter();
                fbParameter.ParameterName = parameter.Key;
                fbParameter.DbType = DbTypeOf(parameter.Value);
                command.Parameters.Add(fbParameter);
            }

            if (tree is DbQueryCommandTree query)
            {
                return Select(Rel(query.Query));
            }
            if (tree is DbFunctionCommandTree function)
            {
                var name = function.EdmFunction.MetadataProperties.Where(p => p.Name.EndsWith("StoreFunctionNameAttribute")).Select(p => p.Value as string).FirstOrDefault()
                    ?? function.EdmFunction.Name;
                command.CommandType = CommandType.Text;
                return "SELECT * FROM " + Quote(name) + "(" + string.Join(", ", function.Parameters.Select(p => "@" + p.Key)) + ")";
            }

            valuesAsParameters = true;
            if (tree is DbInsertCommandTree insert)
            {
                var table = Table((DbScanExpression)insert.Target.Expression);
                variables[insert.Target.VariableName] = new Source();
                var sql = "INSERT INTO " + table;
                if (insert.SetClauses.Count == 0)
                {
                    sql += " DEFAULT VALUES";
                }
                else
                {
                    sql += " (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Property))) + ")"
                        + " VALUES (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Value))) + ")";
                }
                return sql + Returning(insert.Returning);
            }
            if (tree is DbUpdateCommandTree update)
            {
                var scan = (DbScanExpression)update.Target.Expression;
                variables[update.Target.VariableName] = new Source();
                var sets = update.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Property) + " = " + Sql(c.Value)).ToList();
                if (sets.Count == 0)
                {
                    // Nothing to change but the row must be matched (server-generated values to
                    // read back): set the first key column to itself.
                    var key = Quote(scan.Target.ElementType.KeyMembers[0].Name);
                    sets.Add(key + " = " + key);
                }
                return "UPDATE " + Table(scan) + " SET " + string.Join(", ", sets) + " WHERE " + Sql(update.Predicate) + Returning(update.Returning);
            }
            if (tree is DbDeleteCommandTree delete)
            {
                variables[delete.Target.VariableName] = new Source();
                return "DELETE FROM " + Table((DbScanExpression)delete.Target.Expression) + " WHERE " + Sql(delete.Predicate);
            }
            throw new NotSupportedException("Command tree " + tree.GetType().Name);
        }

        private string Returning(DbExpression returning)
        {
            if (returning == null)
            {
                return string.Empty;
            }
            var row = (DbNewInstanceExpression)returning;
            return " RETURNING " + string.Join(", ", row.Arguments.Select(Sql));
        }

        // ---------- relational nodes ----------

        private Relation Rel(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression scan:
                {
                    var relation = new Relation { Sql = Table(scan), IsTable = true };
                    foreach (var member in scan.Target.ElementType.Members)
                    {
                        relation.Columns.Add(new KeyValuePair<string, string>(member.Name, member.Name));
                    }
                    return relation;
                }
                case DbFilterExpression filter:
                {
                    var source = Bind(filter.Input);
                    return new Relation
                    {
                        Sql = "SELECT " + Quote(source.Alias) + ".* FROM " + From(source) + " WHERE " + Sql(filter.Predicate),
                        Columns = source.Relation.Columns
                    };
                }
                case DbProjectExpression project:
                {
                    string orderBy;
                    var source = BindSorted(project.Input, out orderBy);
                    var relation = new Relation();
                    var columns = new List<string>();
                    if (project.Projection is DbNewInstanceExpression row && row.ResultType.EdmType is RowType rowType)
                    {
                        for (int i = 0; i < row.Arguments.Count; i++)
                        {
                            var alias = ColumnAlias(rowType.Properties[i].Name, i);
                            columns.Add(Sql(row.Arguments[i]) + " AS " + Quote(alias));
                            relation.Columns.Add(new KeyValuePair<string, string>(rowType.Properties[i].Name, alias));
                        }
                    }
                    else
                    {
                        columns.Add(Sql(project.Projection) + " AS \"C1\"");
                        relation.Columns.Add(new KeyValuePair<string, string>(string.Empty, "C1"));
                    }
                    relation.Sql = "SELECT " + string.Join(", ", columns) + " FROM " + From(source) + orderBy;
                    return relation;
                }
                case DbSortExpression sort:
                {
                    var source = Bind(sort.Input);
                    return new Relation
                    {
                        Sql = "SELECT " + Quote(source.Alias) + ".* FROM " + From(source) + OrderBy(sort.SortOrder),
                        Columns = source.Relation.Columns
                    };
                }
                case DbLimitExpression limit:
                {
                    string orderBy = string.Empty;
                    Source source;
                    if (limit.Argument is DbSortExpression sort)
                    {
                        source = Bind(sort.Input);
                        orderBy = OrderBy(sort.SortOrder);
                    }
                    else
                    {
                        source = new Source { Alias = NextAlias(), Relation = Rel(limit.Argument) };
                    }
                    return new Relation
                    {
                        Sql = "SELECT FIRST (" + Sql(limit.Limit) + ") " + Quote(source.Alias) + ".* FROM " + From(source) + orderBy,
                        Columns = source.Relation.Columns
                    };
                }
                case DbGroupByExpression groupBy:
                {
                    var source = new Source { Alias = NextAlias(), Relation = Rel(groupBy.Input.Expression) };
                    variables[groupBy.Input.VariableName] = source;
                    variables[groupBy.Input.GroupVariableName] = source;
                    var rowType = (RowType)((CollectionType)groupBy.ResultType.EdmType).TypeUsage.EdmType;
                    var relation = new Relation();
                    var columns = new List<string>();
                    var keys = groupBy.Keys.Select(Sql).ToList();
                    for (int i = 0; i < rowType.Properties.Count; i++)
                    {
                        var value = i < keys.Count ? keys[i] : Aggregate(groupBy.Aggregates[i - keys.Count]);
                        var alias = ColumnAlias(rowType.Properties[i].Name, i);
                        columns.Add(value + " AS " + Quote(alias));
                        relation.Columns.Add(new KeyValuePair<string, string>(rowType.Properties[i].Name, alias));
                    }
                    relation.Sql = "SELECT " + string.Join(", ", columns) + " FROM " + From(source)
                        + (keys.Count > 0 ? " GROUP BY " + string.Join(", ", keys) : string.Empty);
                    return relation;
                }
                case DbJoinExpression join:
                {
                    string kind;
                    switch (join.ExpressionKind)
                    {
                        case DbExpressionKind.InnerJoin: kind = " INNER JOIN "; break;
                        case DbExpressionKind.LeftOuterJoin: kind = " LEFT OUTER JOIN "; break;
                        // A full outer join throws in this stub, though Firebird and the
                        // EntityFramework.Firebird generator support it.
                        default: throw new NotSupportedException("Join kind " + join.ExpressionKind);
                    }
                    var left = Bind(join.Left);
                    var right = Bind(join.Right);
                    var relation = new Relation();
                    var columns = new List<string>();
                    foreach (var side in new[] { Tuple.Create(join.Left.VariableName, left), Tuple.Create(join.Right.VariableName, right) })
                    {
                        foreach (var column in side.Item2.Relation.Columns)
                        {
                            var alias = "C" + (relation.Columns.Count + 1);
                            columns.Add(Quote(side.Item2.Alias) + "." + Quote(column.Value) + " AS " + Quote(alias));
                            var path = column.Key.Length == 0 ? side.Item1 : side.Item1 + "." + column.Key;
                            relation.Columns.Add(new KeyValuePair<string, string>(path, alias));
                        }
                    }
                    relation.Sql = "SELECT " + string.Join(", ", columns) + " FROM " + From(left) + kind + From(right) + " ON " + Sql(join.JoinCondition);
                    return relation;
                }
                case DbNewInstanceExpression collection when collection.ResultType.EdmType is CollectionType:
                {
                    // A collection written out in the tree ({1}, or the single row under a scalar
                    // query): one row per element from the one-row system table.
                    var relation = new Relation();
                    relation.Columns.Add(new KeyValuePair<string, string>(string.Empty, "X"));
                    relation.Sql = collection.Arguments.Count == 0
                        ? "SELECT CAST(NULL AS INTEGER) AS \"X\" FROM RDB$DATABASE WHERE 1 = 0"
                        : string.Join(" UNION ALL ", collection.Arguments.Select(a => "SELECT " + Sql(a) + " AS \"X\" FROM RDB$DATABASE"));
                    return relation;
                }
                default:
                    // Other relational nodes throw in this stub, among them skip, distinct, union
                    // all and cross join, which the EntityFramework.Firebird generator translates.
                    throw new NotSupportedException("Relational expression " + e.ExpressionKind);
            }
        }

        private Source Bind(DbExpressionBinding binding)
        {
            var source = new Source { Alias = NextAlias(), Relation = Rel(binding.Expression) };
            variables[binding.VariableName] = source;
            return source;
        }

        /// <summary>
        /// Binds the input of a projection; a sorted input is not wrapped but its order is applied
        /// to the projection itself, so the order reaches the result.
        /// </summary>
        private Source BindSorted(DbExpressionBinding binding, out string orderBy)
        {
            if (binding.Expression is DbSortExpression sort)
            {
                var source = Bind(sort.Input);
                variables[binding.VariableName] = source;
                orderBy = OrderBy(sort.SortOrder);
                return source;
            }
            orderBy = string.Empty;
            return Bind(binding);
        }

        private static string From(Source source)
        {
            return (source.Relation.IsTable ? source.Relation.Sql : "(" + source.Relation.Sql + ")") + " AS " + Quote(source.Alias);
        }

        private static string Select(Relation relation)
        {
            return relation.IsTable ? "SELECT * FROM " + relation.Sql : relation.Sql;
        }

        private string OrderBy(IList<DbSortClause> clauses)
        {
            return " ORDER BY " + string.Join(", ", clauses.Select(c => Sql(c.Expression) + (c.Ascending ? " ASC" : " DESC")));
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = aggregate as DbFunctionAggregate;
            if (function == null)
            {
                throw new NotSupportedException("Aggregate " + aggregate.GetType().Name);
            }
            string name;
            switch (function.Function.Name)
            {
                case "Count":
                case "BigCount": name = "COUNT"; break;
                case "Max": name = "MAX"; break;
                case "Min": name = "MIN"; break;
                case "Sum": name = "SUM"; break;
                case "Avg": name = "AVG"; break;
                default: throw new NotSupportedException("Aggregate function " + function.Function.Name);
            }
            return name + "(" + (function.Distinct ? "DISTINCT " : string.Empty) + Sql(function.Arguments[0]) + ")";
        }

        // ---------- scalar expressions ----------

        private string Sql(DbExpression e)
        {
            switch (e)
            {
                case DbPropertyExpression property:
                    return Column(property);
                case DbVariableReferenceExpression variable:
                    return Column(variable);
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbConstantExpression constant:
                    return Constant(constant);
                case DbNullExpression nullExpression:
                    return valuesAsParameters ? "NULL" : "CAST(NULL AS " + StoreTypeName(nullExpression.ResultType) + ")";
                case DbComparisonExpression comparison:
                    return "(" + Sql(comparison.Left) + " " + ComparisonOperator(comparison.ExpressionKind) + " " + Sql(comparison.Right) + ")";
                case DbAndExpression and:
                    return "(" + Sql(and.Left) + " AND " + Sql(and.Right) + ")";
                case DbOrExpression or:
                    return "(" + Sql(or.Left) + " OR " + Sql(or.Right) + ")";
                case DbNotExpression not:
                    return "(NOT " + Sql(not.Argument) + ")";
                case DbIsNullExpression isNull:
                    return "(" + Sql(isNull.Argument) + " IS NULL)";
                case DbIsEmptyExpression isEmpty:
                    return "(NOT EXISTS (" + Select(Rel(isEmpty.Argument)) + "))";
                case DbCaseExpression caseExpression:
                {
                    var sql = "CASE";
                    for (int i = 0; i < caseExpression.When.Count; i++)
                    {
                        sql += " WHEN " + Sql(caseExpression.When[i]) + " THEN " + Sql(caseExpression.Then[i]);
                    }
                    return sql + " ELSE " + Sql(caseExpression.Else) + " END";
                }
                case DbFunctionExpression function:
                    return Function(function);
                case DbArithmeticExpression arithmetic:
                    return Arithmetic(arithmetic);
                case DbCastExpression cast:
                    return "CAST(" + Sql(cast.Argument) + " AS " + StoreTypeName(cast.ResultType) + ")";
                default:
                    // Every other scalar expression kind throws in this stub, LIKE among them,
                    // which the EntityFramework.Firebird generator writes.
                    throw new NotSupportedException("Expression " + e.ExpressionKind);
            }
        }

        private string Column(DbExpression e)
        {
            var path = new List<string>();
            while (e is DbPropertyExpression property)
            {
                path.Insert(0, property.Property.Name);
                e = property.Instance;
            }
            var variable = e as DbVariableReferenceExpression;
            if (variable == null)
            {
                throw new NotSupportedException("Property of " + e.ExpressionKind);
            }
            var source = variables[variable.VariableName];
            if (source.Relation == null)
            {
                // The target row of an insert, update or delete: plain column names.
                return Quote(path[0]);
            }
            var key = string.Join(".", path);
            var column = source.Relation.Columns.FirstOrDefault(c => c.Key == key);
            if (column.Value == null)
            {
                throw new NotSupportedException("Member " + variable.VariableName + "." + key + " is not a column");
            }
            return Quote(source.Alias) + "." + Quote(column.Value);
        }

        private string Constant(DbConstantExpression constant)
        {
            var value = constant.Value;
            if (valuesAsParameters || value is string || value is DateTime || value is byte[] || value is Guid || value is DateTimeOffset || value is TimeSpan)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "fb" + command.Parameters.Count;
                parameter.DbType = DbTypeOf(constant.ResultType);
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
                return "@" + parameter.ParameterName;
            }
            if (value is bool b)
            {
                return b ? "TRUE" : "FALSE";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private string Function(DbFunctionExpression function)
        {
            if (function.Function.NamespaceName == "Edm")
            {
                switch (function.Function.Name)
                {
                    case "ToLower": return "LOWER(" + Sql(function.Arguments[0]) + ")";
                    case "ToUpper": return "UPPER(" + Sql(function.Arguments[0]) + ")";
                }
            }
            // Only ToLower and ToUpper are written in this stub. Other canonical functions, such
            // as Trim, Substring and Length, throw here, while the EntityFramework.Firebird
            // generator translates them.
            throw new NotSupportedException("Function " + function.Function.FullName);
        }

        private string Arithmetic(DbArithmeticExpression arithmetic)
        {
            var args = arithmetic.Arguments.Select(Sql).ToList();
            switch (arithmetic.ExpressionKind)
            {
                case DbExpressionKind.Plus: return "(" + args[0] + " + " + args[1] + ")";
                case DbExpressionKind.Minus: return "(" + args[0] + " - " + args[1] + ")";
                case DbExpressionKind.Multiply: return "(" + args[0] + " * " + args[1] + ")";
                case DbExpressionKind.Divide: return "(" + args[0] + " / " + args[1] + ")";
                case DbExpressionKind.Modulo: return "MOD(" + args[0] + ", " + args[1] + ")";
                case DbExpressionKind.UnaryMinus: return "(-" + args[0] + ")";
                default: throw new NotSupportedException("Arithmetic " + arithmetic.ExpressionKind);
            }
        }

        private static string ComparisonOperator(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return "=";
                case DbExpressionKind.NotEquals: return "<>";
                case DbExpressionKind.LessThan: return "<";
                case DbExpressionKind.LessThanOrEquals: return "<=";
                case DbExpressionKind.GreaterThan: return ">";
                case DbExpressionKind.GreaterThanOrEquals: return ">=";
                default: throw new NotSupportedException("Comparison " + kind);
            }
        }

        // ---------- names and types ----------

        private string NextAlias()
        {
            return "T" + (++aliasCount);
        }

        private static string ColumnAlias(string name, int index)
        {
            // Firebird 3 names hold at most 31 bytes.
            return name.Length <= 31 ? name : "C" + (index + 1);
        }

        private static string Table(DbScanExpression scan)
        {
            var table = scan.Target.MetadataProperties.Where(p => p.Name == "Table").Select(p => p.Value as string).FirstOrDefault();
            return Quote(string.IsNullOrEmpty(table) ? scan.Target.Name : table);
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string StoreTypeName(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return "BOOLEAN";
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return "SMALLINT";
                case PrimitiveTypeKind.Int32: return "INTEGER";
                case PrimitiveTypeKind.Int64: return "BIGINT";
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double: return "DOUBLE PRECISION";
                case PrimitiveTypeKind.Decimal: return "DECIMAL(18, 4)";
                case PrimitiveTypeKind.DateTime: return "TIMESTAMP";
                case PrimitiveTypeKind.Binary: return "BLOB";
                case PrimitiveTypeKind.String:
                    Facet maxLength;
                    return type.Facets.TryGetValue("MaxLength", false, out maxLength) && maxLength.Value is int && (int)maxLength.Value <= 8191
                        ? "VARCHAR(" + (int)maxLength.Value + ")" : "BLOB SUB_TYPE TEXT";
                default: throw new NotSupportedException("Type " + type.EdmType.Name);
            }
        }

        private static DbType DbTypeOf(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                case PrimitiveTypeKind.Guid: return DbType.Guid;
                default: return DbType.String;
            }
        }
    }
}
