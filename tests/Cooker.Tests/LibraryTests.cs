/*
 * These tests check the libraries that a .cook script can use: datetime, encoder, directory, file,
 * json, reader, writer, regex and uri. Each test builds a script body, runs it through Script.Run
 * as the start() method, and unwraps the returned Rtype with Script's helpers to assert on it.
 * Most tests gather several results into a script dictionary so that one run covers many members.
 * Tests that touch files first get a fresh temporary folder from Dir(), so no two runs share
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rice;
using Xunit;
using static Cooker.Tests.Script;

namespace Cooker.Tests
{
    // The embedded-class libraries, loaded from dlls/ and used from a .cook script.
    public class LibraryTests
    {
        [Fact]
        public void DatetimeReadsItsParts()
        {
            // The sum packs the parts into one number: 2020*100 + 1*10 + 2 = 202012.
            var r = Run("int", "datetime d = new datetime(2020, 1, 2, 3, 4, 5);\nreturn d.Year * 100 + d.Month * 10 + d.Day;");
            Assert.Equal(202012, Int(r));
        }

        [Fact]
        public void DatetimeArithmeticAndDifferences()
        {
            // Start on 31 January so that AddMonths has to clamp the day, and set c to one and a
            // half days after a.
            var d = Entries(Run("dictionary", @"
datetime a = new datetime(2020, 1, 31, 0, 0, 0);
datetime c = a.AddDays(1).AddHours(12);
dictionary d = new dictionary();
d.month = a.AddMonths(1).ToString(""yyyy-MM-dd"");
d.days = c.DayDiff(a);
d.minutes = c.MinDiff(a);
d.ticks = c.TicksDiff(a);
d.less = a.Less(c);
d.greater = a.Greater(c);
d.parsed = new datetime(""2020-03-01 10:20:30"").Minute;
return d;"));
            // 2020 is a leap year, so 31 January plus one month clamps to 29 February rather than
            // overflowing into March.
            Assert.Equal("2020-02-29", Text(d["month"]));
            // c is a + 1 day + 12 hours, so DayDiff returns the fractional 1.5 rather than a
            // whole-day count.
            Assert.Equal(1.5, Real(d["days"]));
            // 1.5 days × 1440 minutes per day = 2160.
            Assert.Equal(2160.0, Real(d["minutes"]));
            // TicksDiff comes back as an Rlong, which is cast to long and compared with the .NET
            // tick count for 1.5 days.
            Assert.Equal(TimeSpan.FromDays(1.5).Ticks, (long)(Rlong)d["ticks"]);
            Assert.True(Bool(d["less"]));
            Assert.False(Bool(d["greater"]));
            // The string constructor parses "2020-03-01 10:20:30", so Minute is 20.
            Assert.Equal(20, Int(d["parsed"]));
        }

        [Fact]
        public void EncoderEncodesUrls()
        {
            // Form-style URL encoding turns the spaces into '+' and the '&' into %26.
            Assert.Equal("curry+%26+rice", Text(Run("string", "encoder e;\nreturn e.UrlEncode(\"curry & rice\");")));
        }

        [Fact]
        public void EncoderRoundTripsAndQueryStrings()
        {
            var d = Entries(Run("dictionary", @"
encoder e;
dictionary d = new dictionary();
d.html = e.HtmlEncode(""<a href=\""x\"">&</a>"");
d.htmlBack = e.HtmlDecode(d.html);
d.sjis = e.UrlEncode(""日本"", ""shift_jis"");
d.sjisBack = e.UrlDecode(d.sjis, ""shift_jis"");
d.js = e.JavaScriptStringEncode(""say \""hi\"""", true);
dictionary{string} q = e.ParseQueryString(""a=1&b=x%20y"");
d.q = q;
d.flag = e.ParseQueryString(""q=miso&debug"");
return d;"));
            // All four of the HTML special characters <, >, " and & are escaped, and HtmlDecode
            // turns them back.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&lt;/a&gt;", Text(d["html"]));
            Assert.Equal("<a href=\"x\">&</a>", Text(d["htmlBack"]));
            // With the shift_jis encoding each of the two characters becomes two bytes, written
            // here as lowercase percent escapes. The next line decodes them back with the same
            // encoding.
            Assert.Equal("%93%fa%96%7b", Text(d["sjis"]));
            Assert.Equal("日本", Text(d["sjisBack"]));
            // Passing true to JavaScriptStringEncode wraps the result in double quotes as well as
            // escaping the inner ones.
            Assert.Equal("\"say \\\"hi\\\"\"", Text(d["js"]));
            // ParseQueryString returns a typed dictionary{string}, and "x%20y" is decoded to "x
            // y".
            Assert.Equal("dictionary{string}", d["q"].TypeName);
            Assert.Equal("x y", Text(Entries(d["q"])["b"]));
            Assert.Equal("debug", Text(Entries(d["flag"])[""]));
        }

        [Fact]
        public void DirectoryListsFilesAndFolders()
        {
            // Dir() makes a new GUID-named folder, so the files and folders listed below are the
            // only ones present.
            string dir = Dir();
            var d = Entries(Run("dictionary", @"
directory top = new directory(""" + dir + @""");
top.CreateSubdirectory(""sub"");
file f = new file(""" + dir + @"/a.txt"");
f.Create();
dictionary d = new dictionary();
d.files = top.GetFiles();
d.folders = top.GetDirectories();
return d;"));
            Assert.Equal("list{file}", d["files"].TypeName);
            // _getter("Name", null) reads the Name property of a returned script object from the
            // C# side.
            Assert.Equal("a.txt", Text(List(d["files"]).Single()._getter("Name", null)));
            Assert.Equal("list{directory}", d["folders"].TypeName);
            Assert.Equal("sub", Text(List(d["folders"]).Single()._getter("Name", null)));
        }

        [Fact]
        public void FileCopyMoveDeleteAndPatterns()
        {
            string dir = Dir();
            // b.txt already exists, so the CopyTo call passes true to overwrite it. The copy then
            // has the 5 bytes of a.txt.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "old");
            var d = Entries(Run("dictionary", @"
file a = new file(""" + dir + @"/a.txt"");
dictionary d = new dictionary();
d.length = a.Length;
file copy = a.CopyTo(""" + dir + @"/b.txt"", true);
d.copyLength = copy.Length;
a.MoveTo(""" + dir + @"/c.log"");
d.moved = a.Name;
copy.Delete();
copy.Refresh();
d.copyExists = copy.Exists;
directory top = new directory(""" + dir + @""");
d.logs = top.GetFiles(""*.log"");
return d;"));
            // A file's Length comes back as an Rlong, not an Rint.
            Assert.Equal(5L, (long)(Rlong)d["length"]);
            Assert.Equal(5L, (long)(Rlong)d["copyLength"]);
            // MoveTo updates the same file object, so its Name becomes c.log.
            Assert.Equal("c.log", Text(d["moved"]));
            // Refresh runs before Exists is read, and Exists is then false after Delete.
            Assert.False(Bool(d["copyExists"]));
            // a.txt was moved and b.txt deleted, so c.log is the only file that matches "*.log".
            Assert.Equal("c.log", Text(List(d["logs"]).Single()._getter("Name", null)));
        }

        [Fact]
        public void JsonReadsObjectsAndArrays()
        {
            var d = Entries(Run("dictionary", @"
json j = new json(""{\""name\"": \""rice\"", \""n\"": 2, \""tags\"": [\""a\"", \""b\"", \""c\""]}"");
dictionary d = new dictionary();
d.name = j.name;
d.n = j.Get(""n"");
d.count = j.Get(""tags"").Count;
d.second = j.Get(""tags"").Get(1);
return d;"));
            Assert.Equal("rice", Text(d["name"]));
            // JSON numbers come back as reals, so 2 reads as 2.0.
            Assert.Equal(2.0, Real(d["n"]));
            Assert.Equal(3, Int(d["count"]));
            Assert.Equal("b", Text(d["second"]));
        }

        [Fact]
        public void JsonObjectAgainstArrayAccessAndNull()
        {
            var d = Entries(Run("dictionary", @"
json j = new json(""{\""a\"": null, \""b\"": true}"");
dictionary d = new dictionary();
d.isNull = j.IsNull(""a"");
d.nullClass = j.Get(""a"").TypeName;
d.defined = j.IsDefined(""b"");
d.missing = j.IsDefined(""c"");
d.keys = j.Keys();
d.isArray = new json(""[1]"").IsArray;
return d;"));
            // A JSON null counts as defined-but-null, and Get returns an object of type jsonnull
            // for it. A key that is not there makes IsDefined false.
            Assert.True(Bool(d["isNull"]));
            Assert.Equal("jsonnull", Text(d["nullClass"]));
            Assert.True(Bool(d["defined"]));
            Assert.False(Bool(d["missing"]));
            // Keys() keeps the order the keys have in the document.
            Assert.Equal(new[] { "a", "b" }, List(d["keys"]).Select(Text));
            Assert.True(Bool(d["isArray"]));

            // Getting by name from an array and getting by index from an object each throw an
            // UnknownException, whose message is read from the RiceManager message table.
            var byName = Fails<UnknownException>("json j = new json(\"[1, 2]\");\nj.Get(\"a\");");
            Assert.Equal(RiceManager.GetMessage("Rjson-array"), byName.Message);
            var byIndex = Fails<UnknownException>("json j = new json(\"{}\");\nj.Get(0);");
            Assert.Equal(RiceManager.GetMessage("Rjson-noarray"), byIndex.Message);
        }

        [Fact]
        public void ReaderReadsWhatWriterWrote()
        {
            string path = Path.Combine(Dir(), "t.txt");
            var d = Entries(Run("dictionary", @"
writer w = new writer(""" + path + @""");
w.WriteLine(""one"");
w.Write(""two"");
w.Release();
reader r = new reader(""" + path + @""");
dictionary d = new dictionary();
d.first = r.ReadLine();
d.rest = r.ReadToEnd();
d.end = r.EOF;
r.Release();
return d;"));
            Assert.Equal("one", Text(d["first"]));
            Assert.Equal("two", Text(d["rest"]));
            Assert.True(Bool(d["end"]));
        }

        [Fact]
        public void ReaderAtEndOfFileAndWriterAppendAndEncodings()
        {
            string dir = Dir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "x\n");
            File.WriteAllText(Path.Combine(dir, "eof.txt"), "x\n");
            // The file holds one line, so the second ReadLine reads past the end and throws an
            // RtypeException.
            var end = Fails<RtypeException>("reader r = new reader(\"" + dir + "/eof.txt\");\nr.ReadLine();\nr.ReadLine();");
            Assert.Equal("End of file.", end.Message);
            // At end of file, Peek returns an empty string instead of throwing.
            Assert.Equal("", Text(Run("string", "reader r = new reader(\"" + dir + "/eof.txt\");\nr.ReadLine();\nreturn r.Peek();")));
            File.WriteAllText(Path.Combine(dir, "rice.txt"), "\U0001F35A!");
            var rice = Entries(Run("dictionary", "reader r = new reader(\"" + dir + "/rice.txt\");\ndictionary d = new dictionary();\nd.peek = r.Peek();\nd.read = r.Read();\nd.next = r.Read();\nreturn d;"));
            // The rice emoji lies outside the BMP. Peek yields only its high surrogate, while Read
            // returns the whole surrogate pair. The following Read then returns "!".
            Assert.Equal("\uD83C", Text(rice["peek"]));
            Assert.Equal("\U0001F35A", Text(rice["read"]));
            Assert.Equal("!", Text(rice["next"]));

            var d = Entries(Run("dictionary", @"
writer w = new writer(""" + dir + @"/a.txt"", true);
w.Write(""y"");
w.Release();
writer bom = new writer(""" + dir + @"/bom.txt"", false, true);
bom.Write(""b"");
bom.Release();
writer plain = new writer(""" + dir + @"/plain.txt"", false, false);
plain.Write(""p"");
plain.Release();
writer wide = new writer(""" + dir + @"/wide.txt"", ""utf-16"");
wide.Write(""日本"");
wide.Release();
reader r = new reader(""" + dir + @"/wide.txt"", ""utf-16"");
dictionary d = new dictionary();
d.wide = r.ReadToEnd();
r.Release();
return d;"));
            // The second constructor argument true opens a.txt in append mode, so "y" follows the
            // existing "x\n".
            Assert.Equal("x\ny", File.ReadAllText(Path.Combine(dir, "a.txt")));
            // The third argument chooses whether a UTF-8 byte order mark is written: true adds EF
            // BB BF, false writes only the text.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'b' }, File.ReadAllBytes(Path.Combine(dir, "bom.txt")));
            Assert.Equal(new byte[] { (byte)'p' }, File.ReadAllBytes(Path.Combine(dir, "plain.txt")));
            // Text written as utf-16 reads back intact only when the reader is given the same
            // encoding.
            Assert.Equal("日本", Text(d["wide"]));
        }

        [Fact]
        public void RegexFindsMatches()
        {
            var r = Run("list{string}", "regex re = new regex(\"[0-9]+\");\nreturn re.Matches(\"a1 b22 c333\");");
            Assert.Equal(new[] { "1", "22", "333" }, List(r).Select(Text));
        }

        [Fact]
        public void RegexGroupsByNumberAndNameAndEdits()
        {
            var d = Entries(Run("dictionary", @"
regex re = new regex(""(?<year>\\d+)-(\\d+)-(\\d+)"");
match m = re.MatchM(""on 2020-01-02"");
dictionary d = new dictionary();
d.year = m.Group(""year"");
d.first = m.Group(1);
d.count = m.GroupCount;
d.index = m.Index;
d.missed = re.MatchM(""none"").Success;
d.replaced = re.Replace(""2020-01-02!"", ""date"");
d.parts = new regex("","").Split(""a,b"");
d.deleted = new regex(""[aeiou]"").Delete(""rice"");
return d;"));
            Assert.Equal("2020", Text(d["year"]));
            // .NET numbers unnamed groups before named ones, so Group(1) is the month "01", not
            // the year.
            Assert.Equal("01", Text(d["first"]));
            // GroupCount counts the whole match as well as the three groups, giving 4.
            Assert.Equal(4, Int(d["count"]));
            // Index is the position of the match in the input: "on " takes positions 0 to 2, so
            // the match starts at 3.
            Assert.Equal(3, Int(d["index"]));
            Assert.False(Bool(d["missed"]));
            Assert.Equal("date!", Text(d["replaced"]));
            Assert.Equal(new[] { "a", "b" }, List(d["parts"]).Select(Text));
            // Delete removes every vowel from "rice", leaving "rc".
            Assert.Equal("rc", Text(d["deleted"]));
        }

        [Fact]
        public void UriGivesItsParts()
        {
            var d = Entries(Run("dictionary", @"
uri u = new uri(""https://cook@example.org:8080/a/b.html?q=1#top"");
dictionary d = new dictionary();
d.host = u.Host;
d.port = u.Port;
d.query = u.Query;
d.fragment = u.Fragment;
d.user = u.UserInfo;
d.segments = u.Segments;
return d;"));
            Assert.Equal("example.org", Text(d["host"]));
            Assert.Equal(8080, Int(d["port"]));
            Assert.Equal("?q=1", Text(d["query"]));
            Assert.Equal("#top", Text(d["fragment"]));
            Assert.Equal("cook", Text(d["user"]));
            // Segments keeps the trailing slash on each directory segment.
            Assert.Equal(new[] { "/", "a/", "b.html" }, List(d["segments"]).Select(Text));
        }

        [Fact]
        public void UriBaseDefaultPortFileAndLoopback()
        {
            var d = Entries(Run("dictionary", @"
uri site = new uri(""https://example.org/docs/"");
dictionary d = new dictionary();
d.base = site.IsBaseOf(new uri(""https://example.org/docs/a.html""));
d.notBase = site.IsBaseOf(new uri(""https://example.org/other/""));
d.defaultPort = site.IsDefaultPort;
d.file = new uri(""file:///tmp/a.cook"").IsFile;
d.loopback = new uri(""http://localhost/"").IsLoopback;
return d;"));
            Assert.True(Bool(d["base"]));
            Assert.False(Bool(d["notBase"]));
            // https with no port given uses its default port, 443.
            Assert.True(Bool(d["defaultPort"]));
            Assert.True(Bool(d["file"]));
            Assert.True(Bool(d["loopback"]));
        }
    }
}
