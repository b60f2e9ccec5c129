using System;
using System.Collections.Generic;

namespace BrasaDex.Query
{
    /// <summary>
    /// A pivot table that grows as values arrive: one row per row heading (in the order first
    /// seen), one column per column heading. Cells without a value stay default.
    /// </summary>
    public class ResizeableMatrix<R, C, V>
    {
        private readonly List<R> _rows = new List<R>();
        private readonly List<C> _columns = new List<C>();
        private readonly Dictionary<Tuple<int, int>, V> _values = new Dictionary<Tuple<int, int>, V>();

        public C[] ColumnHeadings
        {
            get { return _columns.ToArray(); }
            set
            {
                _columns.Clear();
                _columns.AddRange(value);
            }
        }

        public R[] RowHeadings
        {
            get { return _rows.ToArray(); }
        }

        public V[,] ValueArray
        {
            get
            {
                var grid = new V[_rows.Count, _columns.Count];
                foreach (var cell in _values)
                {
                    grid[cell.Key.Item1, cell.Key.Item2] = cell.Value;
                }
                return grid;
            }
        }

        public void AddColumnValue(R row, C column, V value)
        {
            _values[Tuple.Create(IndexOf(_rows, row), IndexOf(_columns, column))] = value;
        }

        /// <summary>
        /// Appends a column whose cell in each row is the sum of that row's values; a pair of
        /// counts is summed member by member.
        /// </summary>
        public void AddTotalsColumn()
        {
            int totalColumn = _columns.Count;
            _columns.Add(default(C));
            for (int row = 0; row < _rows.Count; row++)
            {
                dynamic total = null;
                for (int column = 0; column < totalColumn; column++)
                {
                    V value;
                    if (!_values.TryGetValue(Tuple.Create(row, column), out value) || value == null)
                    {
                        continue;
                    }
                    dynamic cell = value;
                    if (total == null)
                    {
                        total = cell;
                    }
                    else if (cell is Tuple<int, int>)
                    {
                        total = Tuple.Create(total.Item1 + cell.Item1, total.Item2 + cell.Item2);
                    }
                    else
                    {
                        total = total + cell;
                    }
                }
                if (total != null)
                {
                    _values[Tuple.Create(row, totalColumn)] = (V)total;
                }
            }
        }

        private static int IndexOf<T>(List<T> headings, T heading)
        {
            int index = headings.FindIndex(h => Equals(h, heading));
            if (index < 0)
            {
                headings.Add(heading);
                index = headings.Count - 1;
            }
            return index;
        }
    }
}
