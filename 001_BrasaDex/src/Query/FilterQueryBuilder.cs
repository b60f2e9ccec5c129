/*
 * Turns a report's comma-separated filter settings into a list of Filter objects that hold the
 * pieces needed for one query condition each. GetFilterQuery splits the report's WHERE_STRING,
 * OPERATOR_STRING and VALUE_STRING into arrays matched by position. It expands each T.A(104045)
 * entry into two entries and URL-decodes the values. Then, by field name, it decides whether the
 * value is parsed as a long, whether the filter is a subquery, and which select, where, column and
 * join fragments it gets. Filter's constructor rewrites values for fields whose name ends with
 * T.A(142971), and its IsFieldType properties classify a field by looking its name up in
 * FIELD_MAP.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BrasaDex.Query
{ 
    /// <summary>
    /// Holds no instance state; callers use the static IsDateField and GetFilterQuery, which
    /// produce the Filter objects.
    /// </summary>
    public class FilterQueryBuilder
    {
        /// <summary>
        /// One condition of a report filter: the field name in Where, the operator in Op, the typed
        /// Value, and the query fragments that GetFilterQuery fills in after construction depending
        /// on the field.
        /// </summary>
        public class Filter
        {
            /// <summary>
            /// Maps a field name to its value type and is read only by the IsFieldType properties.
            /// Lookup uses the default case-sensitive string comparer, so a name that differs only
            /// in case from a key counts as unknown, and an unknown name reports false for string,
            /// bool and numeric alike.
            /// </summary>
            private static readonly Dictionary<string, Type> FIELD_MAP = new Dictionary<string, Type>
            {
                {T.A(5799),typeof(long) },
                {T.A(6032),typeof(long) },
                {T.A(6116),typeof(string) },
                {T.A(5590),typeof(string) },
                {T.A(5615),typeof(string) },
                {T.A(6276),typeof(long) },
                {T.A(6049),typeof(long) },
                {T.A(5696),typeof(string) },
                {T.A(5715),typeof(string) },
                {T.A(5906),typeof(bool) },
                {T.A(5769),typeof(string) },
                {T.A(5517),typeof(string) },
                {T.A(5540),typeof(string) },
                {T.A(5669),typeof(long) },
                {T.A(5790),typeof(string) },
                {T.A(6158),typeof(long) },
                {T.A(5422),typeof(long) },
                {T.A(104045),typeof(long) }
            };

            private string where;
            private string op;
            private object value;
            /// <summary>
            /// Holds the full, unsplit value of the T.A(104045) entry for filters built from that
            /// entry, and is empty for all others.
            /// </summary>
            private string multiUserId;
            private bool isDate;
            /// <summary>
            /// Set by GetFilterQuery when the operator equals T.A(112436); the constructor always
            /// starts it as false.
            /// </summary>
            private bool orClause;
            private string subSelectField;
            private string selectField;
            private string columnName;
            /// <summary>
            /// For non-subquery filters GetFilterQuery gives this the same text as selectField,
            /// while subquery filters get a separate value prefixed by T.A(112889).
            /// </summary>
            private string whereField;
            private string joinClause;
            /// <summary>
            /// Set by the branches that also fill SubSelectField; every such branch but the
            /// string-field group also sets JoinClause.
            /// </summary>
            private bool subQuery;

            public string Where
            {
                get { return where; }
                set { where = value; }
            }

            public string Op
            {
                get { return op; }
                set { op = value; }
            }

            public object Value
            {
                get { return value; }
                set { this.value = value; }
            }

            public string MultiUserId
            {
                get { return multiUserId; }
                set { multiUserId = value; }
            }

            public bool IsDate
            {
                get { return isDate; }
                set { isDate = value; }
            }

            public bool OrClause
            {
                get { return orClause; }
                set { orClause = value; }
            }

            public string SubSelectField
            {
                get { return subSelectField; }
                set { subSelectField = value; }
            }

            public string SelectField
            {
                get { return selectField; }
                set { selectField = value; }
            }

            public string ColumnName
            {
                get { return columnName; }
                set { columnName = value; }
            }

            public string WhereField
            {
                get { return whereField; }
                set { whereField = value; }
            }

            public string JoinClause
            {
                get { return joinClause; }
                set { joinClause = value; }
            }

            public bool SubQuery
            {
                get { return subQuery; }
                set { subQuery = value; }
            }

            /// <summary>
            /// value must not be null, because its runtime type is read first and a null value
            /// throws NullReferenceException. Strings are kept as given except for MAC address
            /// fields, and non-strings such as the longs parsed by GetFilterQuery are stored
            /// unchanged.
            /// </summary>
            public Filter(string where, string op, object value, bool isDate, string multiuserid = "")
            {
                // Where has to be assigned before the MAC check below, because IsMACAddresField
                // reads it.
                this.Where = where;
                this.Op = op;
                if (value.GetType() == typeof(string))
                {
                    if(this.IsMACAddresField)
                    {
                        // An empty string skips the rewrite and is stored as it is.
                        if(!string.IsNullOrEmpty((string)value))
                        {
                            // Example: "AA:BB:CC" becomes "aa-bb-cc" before the two CheckForPrefix
                            // calls, so "AA:BB:CC" and "aa-bb-cc" reach those calls as the same
                            // text.
                            this.Value = ((string)value).Replace(':', '-').ToLower().CheckForPrefix(T.A(142986)).CheckForPrefix(T.A(142995));
                        }
                        else
                        {
                            this.Value = value;
                        }
                    }
                    else
                    {
                        this.Value = value;
                    }
                }
                else
                {
                    this.Value = value;
                }

                // Everything from here on is reset to a default; GetFilterQuery overwrites
                // OrClause and the query fragments per field after construction.
                this.IsDate = isDate;
                this.OrClause = false;
                this.MultiUserId = multiuserid;
                this.SubSelectField = null;
                this.SelectField = null;
                this.ColumnName = null;
                this.WhereField = null;
                this.JoinClause = null;
                this.SubQuery = false;
            }

            /// <summary>
            /// True only when Where is a FIELD_MAP key mapped to string; an empty or unlisted name
            /// gives false.
            /// </summary>
            public bool IsFieldTypeString
            {
                get
                {
                    Type type = null;
                    if (string.IsNullOrEmpty(this.Where))
                        return false;

                    if (FIELD_MAP.TryGetValue(this.Where, out type))
                    {
                        if (type == null)
                            return false;
                        else
                            return type == typeof(string);
                    }

                    return false;
                }
            }

            /// <summary>
            /// Compares the lowercased Where with the T.A(142971) ending, without consulting
            /// FIELD_MAP, so any name with that ending qualifies. A null Where gives false.
            /// </summary>
            public bool IsMACAddresField
            {
                get 
                {
                    if(this.Where != null)
                        return this.Where.ToLower().EndsWith(T.A(142971));
                    else
                        return false;
                }
            }

            /// <summary>
            /// True only when Where is a FIELD_MAP key mapped to bool.
            /// </summary>
            public bool IsFieldTypeBool
            {
                get
                {
                    Type type = null;
                    if (string.IsNullOrEmpty(this.Where))
                        return false;

                    if (FIELD_MAP.TryGetValue(this.Where, out type))
                    {
                        if (type == null)
                            return false;
                        else
                            return type == typeof(bool);
                    }

                    return false;
                }
            }

            /// <summary>
            /// True only when Where is a FIELD_MAP key mapped to long; numeric here means long
            /// only.
            /// </summary>
            public bool IsFieldTypeNumeric
            {
                get
                {
                    Type type = null;
                    if (string.IsNullOrEmpty(this.Where))
                        return false;

                    if(FIELD_MAP.TryGetValue(this.Where, out type))
                    {
                        if (type == null)
                            return false;
                        else
                            return type == typeof(long);
                    }

                    return false;
                }
            }
        }

        public FilterQueryBuilder()
        {

        }

        /// <summary>
        /// Lowercases where and looks for either of two substrings anywhere in it, so the match is
        /// case-insensitive and partial. where must not be null, or ToLower throws.
        /// </summary>
        public static bool IsDateField(string where)
        {
            if (where.ToLower().Contains(T.A(142057)) || where.ToLower().Contains(T.A(142066)))
                 return true;

            return false;
        }

        /// <summary>
        /// Returns one Filter per non-empty, non-skipped entry. The field name selects the branch,
        /// altFilter changes the select prefix for two fields, and a value that a branch parses as
        /// a long must be numeric.
        /// </summary>
        public static List<Filter> GetFilterQuery(REPORT report, bool altFilter = false)
        {
            List<Filter> filterList = new List<Filter>();

            // The three strings are split separately and paired by index, so OPERATOR_STRING and
            // VALUE_STRING need at least as many entries as WHERE_STRING, or furtherOps[i] or
            // furtherValues[i] throws IndexOutOfRangeException.
            string[] furtherFilters = report.WHERE_STRING.Split(',');
            string[] furtherOps = report.OPERATOR_STRING.Split(',');
            string[] furtherValues = report.VALUE_STRING.Split(',');
            string multiuserid = "";

            // Each T.A(104045) entry is rewritten in place under the name T.A(142075), and a copy
            // named T.A(142106) is appended. The arrays are rebuilt from lists because arrays
            // cannot grow. Example: a raw value "12:34" sets multiuserid to "12:34" and both
            // entries' values to "12". The loop repeats while the search still finds a match.
            int emptyFieldPos = 0;
            while ((emptyFieldPos = Array.FindIndex(furtherFilters, x => x == T.A(104045))) >= 0)
            {
                string[] temp = furtherValues[emptyFieldPos].Split(':');
                // With several matches, multiuserid ends up holding the last one's value, and
                // every filter built from a T.A(142075) or T.A(142106) entry shares it.
                multiuserid = furtherValues[emptyFieldPos];
                furtherFilters[emptyFieldPos] = T.A(142075);
                furtherValues[emptyFieldPos] = temp[0];
                List<string> OpList = furtherFilters.ToList<string>();
                List<string> OpVal = furtherOps.ToList<string>();
                List<string> Valchange = furtherValues.ToList<string>();

                // The appended entry reuses this entry's operator and the same value, so each
                // match yields two filters: one at its original position and one at the end.
                OpList.Add(T.A(142106));
                OpVal.Add(furtherOps[emptyFieldPos]);
                Valchange.Add(temp[0]);

                furtherFilters = OpList.ToArray();
                furtherOps = OpVal.ToArray();
                furtherValues = Valchange.ToArray();
            }

            // Decoding runs after the comma split, so an encoded comma stays inside its value. The
            // ':' split above ran on the raw text, and multiuserid keeps the undecoded form.
            for (int j = 0; j < furtherValues.Length; j++)
                furtherValues[j] = HttpUtility.UrlDecode(furtherValues[j]);



            for (int i = 0; i < furtherFilters.Length; i++)
            {
                // Empty names, such as those from a trailing comma, produce no filter, and the
                // T.A(142135) name is skipped as well.
                if (furtherFilters[i] != string.Empty)
                {                  
                    Filter filters = null;
                    string field = furtherFilters[i];
                    if (field == T.A(142135))
                    {
                        continue;
                    }
                    else if (field == T.A(142075))
                    {
                        // long.Parse throws FormatException for a non-numeric value, here and in
                        // every other branch that parses.
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, multiuserid);
                        // OrClause is raised only when the operator is exactly T.A(112436); all
                        // other operators leave it false.
                        if (furtherOps[i] == T.A(112436))
                            filters.OrClause = true;
                        // A non-subquery filter selects and filters on the same prefixed column,
                        // so WhereField copies SelectField.
                        filters.SelectField = T.A(112907) + filters.Where;
                        filters.WhereField = filters.SelectField;
                    }
                    else if (field == T.A(142106))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, multiuserid);
                        // Subquery branches share one pattern: SubSelectField and WhereField carry
                        // the field name behind their own prefixes, while SelectField, ColumnName
                        // and JoinClause are fixed for the field.
                        filters.SubQuery = true;
                        if (furtherOps[i] == T.A(112436))
                            filters.OrClause = true;
                        filters.SubSelectField = T.A(112880) + filters.Where;
                        filters.SelectField = T.A(142148);
                        filters.ColumnName = T.A(5567);
                        filters.WhereField = T.A(112889) + filters.Where;
                        filters.JoinClause = T.A(142217);
                    }
                    else if (field == T.A(5906) || field == T.A(5799))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        filters.SelectField = T.A(112907) + filters.Where;
                        filters.WhereField = filters.SelectField;
                    }
                    else if (field == T.A(6049))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        // altFilter affects only this field and the T.A(6276) field; with
                        // altFilter true both get the same T.A(112907) prefix as the default
                        // branch.
                        if (!altFilter)
                        {
                            filters.SelectField = T.A(142375) + filters.Where;
                            filters.WhereField = filters.SelectField;
                        }
                        else
                        {
                            filters.SelectField = T.A(112907) + filters.Where;
                            filters.WhereField = filters.SelectField;
                        }
                    }
                    else if (field == T.A(6276))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        if (!altFilter)
                        {
                            filters.SelectField = T.A(142382) + filters.Where;
                            filters.WhereField = filters.SelectField;
                        }
                        else
                        {
                            filters.SelectField = T.A(112907) + filters.Where;
                            filters.WhereField = filters.SelectField;
                        }
                    }
                    else if (field == T.A(5422))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        filters.SubQuery = true;
                        filters.SubSelectField = T.A(112880) + filters.Where;
                        filters.SelectField = T.A(142401);
                        filters.ColumnName = T.A(134004);
                        filters.WhereField = T.A(112889) + filters.Where;
                        filters.JoinClause = T.A(142464);
                    }
                    else if (field == T.A(6158))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        filters.SubQuery = true;
                        filters.SubSelectField = T.A(112880) + filters.Where;
                        filters.SelectField = T.A(142622);
                        filters.ColumnName = T.A(134023);
                        filters.WhereField = T.A(112889) + filters.Where;
                        filters.JoinClause = T.A(142679);
                    }
                    else if (field == T.A(6032))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        filters.SubQuery = true;
                        filters.SubSelectField = T.A(112880) + filters.Where;
                        filters.SelectField = T.A(142778);
                        filters.ColumnName = T.A(6021);
                        filters.WhereField = T.A(112889) + filters.Where;
                        filters.JoinClause = T.A(142833);
                    }
                    else if (field == T.A(5769) || field == T.A(5738) || field == T.A(5517) ||
                             field == T.A(5540) || field == T.A(5669) || field == T.A(5790))
                    {
                        // Values stay strings here, and IsDate comes from the name through
                        // IsDateField. SelectField embeds the name twice around T.A(142937),
                        // ColumnName is the name itself, and JoinClause stays null from the
                        // constructor.
                        filters = new Filter(furtherFilters[i], furtherOps[i], furtherValues[i], IsDateField(furtherFilters[i]), "");
                        filters.SubQuery = true;
                        filters.SubSelectField = T.A(112880) + filters.Where;
                        filters.SelectField = T.A(142928) + filters.Where + T.A(142937) + filters.Where;
                        filters.ColumnName =  filters.Where;
                        filters.WhereField = T.A(112889) + filters.Where;
                    }
                    else if (field == T.A(6480))
                    {
                        filters = new Filter(furtherFilters[i], furtherOps[i], long.Parse(furtherValues[i]), false, "");
                        // Not a subquery: SelectField is a fixed value without the name, while
                        // ColumnName keeps the raw name.
                        filters.SubQuery = false;
                        filters.SelectField = T.A(142948);
                        filters.ColumnName = furtherFilters[i];
                        filters.WhereField = filters.SelectField;
                    }
                    else
                    {
                        // Any other name keeps its value as a string, with date detection by name
                        // and the common T.A(112907) prefix.
                        filters = new Filter(furtherFilters[i], furtherOps[i], furtherValues[i], IsDateField(furtherFilters[i]), "");
                        filters.SelectField = T.A(112907) + filters.Where;
                        filters.WhereField = filters.SelectField;
                    }
                    // Filters follow the entry order, so those appended by the expansion loop come
                    // last.
                    filterList.Add(filters);
                }
            }
            return filterList;
        }
    }
}
