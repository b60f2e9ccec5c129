using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrasaDex;
using BrasaDex.BusinessLogic;
using BrasaDex.DataAccess;
using BrasaDex.Query;

namespace ReportQuery
{
    /// <summary>
    /// What the web front end does for one saved report: reads the REPORT row, turns it into its
    /// view, makes the query for its type, prints the grid (columns and rows) and writes the CSV.
    /// Usage: ReportQuery.exe REPORT_ID [file.csv]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ReportQuery.exe REPORT_ID [file.csv]");
                return 2;
            }

            REPORT report;
            using (var db = UnitTestAware.FBEntities())
            {
                report = db.REPORT.Find(Convert.ToInt64(args[0]));
            }
            if (report == null)
            {
                Console.Error.WriteLine("no REPORT row with id " + args[0]);
                return 1;
            }

            BaseQuery query = QueryFactory.MakeQuery(report, ReportViewQuery.GetReportView(report));
            Console.WriteLine("{0} ({1})", report.REPORT_NAME, query.GetType().Name);

            IEnumerable<object> rows = query.Execute();
            List<ColumnDetail> columns = query.GetColumns().Where(c => !c.hidden).ToList();
            Console.WriteLine(string.Join("\t", columns.Select(c => c.title)));
            foreach (IDictionary<string, object> row in rows)
            {
                Console.WriteLine(string.Join("\t", columns.Select(c => row.ContainsKey(c.field) ? Convert.ToString(row[c.field]) : "")));
            }

            string csvPath = args.Length > 1 ? args[1] : "report.csv";
            using (var writer = new StreamWriter(csvPath))
            {
                query.WriteCSV(writer);
            }
            Console.WriteLine("CSV written to " + csvPath);
            return 0;
        }
    }
}
