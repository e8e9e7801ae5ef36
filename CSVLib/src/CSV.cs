/*
 * Reads a CSV file into a list of string arrays, one per record parsed by CsvHelper under the
 * en-US culture, and drops the first record as a header unless told not to.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using CsvHelper;

namespace CSVLib
{
    public class CSV
    {
        // 返回List<string[]>: 每个string[]都是一行文件的内容。
        public static List<string[]> ReadFromFile(string file, bool removeHeader = true, string encoding = "UTF-8")
        {
            List<string[]> rows = new List<string[]>();
            // A missing file returns an empty list instead of throwing.
            if (!File.Exists(file)) return rows;
            using (var reader = new StreamReader(file, Encoding.GetEncoding(encoding)))
            {
                var csv = new CsvParser(reader, new CultureInfo("en-US"), false);
                while (csv.Read())
                {
                    rows.Add(csv.Record);
                }
            }
            // The count check keeps an empty file from failing on RemoveAt.
            if (removeHeader && rows.Count > 0) rows.RemoveAt(0); // 首行（标题行）
            return rows;
        }
        
    }
}
