using CSVLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UTLib;
using Xunit;

namespace Tests
{
    public class CsvTests
    {
        [Fact]
        public void ExportedPosts_ReadBackAsTheSamePosts()
        {
            var posts = new List<(string Text, string Medias)>
            {
                ("plain", @"C:\images\a.jpg"),
                ("comma, \"quotes\"\nand a line break", "b.png"),
                ("日本語の投稿", null),
            };
            // Written the way PostManager.ExportPosts writes it.
            var lines = new List<string> { "テキスト,メディア" };
            lines.AddRange(posts.Select(p => string.Join(",", new List<string> { p.Text.ToCsvValue(), p.Medias.ToCsvValue() })));
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines, System.Text.Encoding.UTF8);

            var rows = CSV.ReadFromFile(file, true, "UTF-8");

            Assert.Equal(posts.Select(p => new[] { p.Text, p.Medias ?? "" }), rows);
            Assert.Equal(4, CSV.ReadFromFile(file, false).Count);
            Assert.Empty(CSV.ReadFromFile(file + ".missing"));
        }
    }
}
