/*
 * Builds small .docx templates with NPOI, runs each through DocxServ the way a client does, and
 * checks both the rewritten text and the callbacks made. Fill writes the template to a temporary
 * file, attaches a callback, then replaces, frees and reads the file back. Texts flattens the
 * result into paragraph texts followed by table cell texts. RecordingCallBack echoes each
 * expression in angle brackets and logs progress calls, so the assertions show which exp(...)
 * spans were found, in what order, and how progress was counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.XWPF.UserModel;
using Xunit;

namespace DocxServ.Tests
{
    public class DocxServTests
    {
        /// <summary>
        /// GetFieldValue and CheckInSameRegion throw if called; these tests expect every lookup to
        /// go through GetFieldValueByExp.
        /// </summary>
        private class RecordingCallBack : IDocxCallBackIntf
        {
            public readonly List<string> Exps = new List<string>();
            public readonly List<string> Calls = new List<string>();

            public string GetFieldValueByExp(string Exp)
            {
                Exps.Add(Exp);
                return "<" + Exp + ">";
            }

            public void UpdateProgress(int TaskMax, int Progress)
            {
                Calls.Add("Update " + TaskMax + " " + Progress);
            }

            public void AddProgress()
            {
                Calls.Add("Add");
            }

            public string[] GetFieldValue(string[] FieldList)
            {
                throw new NotSupportedException();
            }

            public bool CheckInSameRegion(string[] fieldList)
            {
                throw new NotSupportedException();
            }
        }

        // Writes the built document to a temp file, runs it through DocxServ the way a COM client
        // does, and reads the rewritten file back.
        private static XWPFDocument Fill(Action<XWPFDocument> build, IDocxCallBackIntf callBack)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            var template = new XWPFDocument();
            build(template);
            // The template stream is closed before DocxServ opens the same path.
            using (var file = File.Create(path))
                template.Write(file);
            try
            {
                var serv = new DocxServ();
                serv.CallBackIntf = callBack;
                serv.SetFilePath(path);
                serv.ReplaceDocx();
                serv.FreeObj();
                // FreeObj is expected to drop the callback reference.
                Assert.Null(serv.CallBackIntf);
                using (var file = File.OpenRead(path))
                    return new XWPFDocument(file);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string[] Texts(XWPFDocument doc)
        {
            return doc.Paragraphs.Select(p => p.ParagraphText)
                .Concat(doc.Tables.SelectMany(t => t.Rows).SelectMany(r => r.GetTableCells()).Select(c => c.GetText()))
                .ToArray();
        }

        private static void AddParagraph(XWPFDocument doc, params string[] runs)
        {
            // Each string becomes its own run, which lets a test split one exp(...) across runs.
            XWPFParagraph paragraph = doc.CreateParagraph();
            foreach (string run in runs)
                paragraph.CreateRun().SetText(run);
        }

        [Fact]
        public void FillsParagraphsSplitRunsAndTableCells()
        {
            var callBack = new RecordingCallBack();
            XWPFDocument result = Fill(doc =>
            {
                AddParagraph(doc, "Hello exp(name) and EXP(a+(b)) end");
                AddParagraph(doc, "split exp(", "x) done");
                XWPFTable table = doc.CreateTable(1, 2);
                table.GetRow(0).GetCell(0).SetText("exp(city)");
                table.GetRow(0).GetCell(1).SetText("Tel: exp(phone).");
            }, callBack);

            // Shows EXP matched regardless of case, nested parentheses kept inside the expression,
            // and exp( plus x) from separate runs joined into one replacement.
            Assert.Equal(new[] { "Hello <name> and <a+(b)> end", "split <x> done", "<city>", "Tel: <phone>." },
                Texts(result));
            // Table cells are looked up before body paragraphs, even though Texts lists paragraphs
            // first.
            Assert.Equal(new[] { "city", "phone", "name", "a+(b)", "x" }, callBack.Exps);
        }

        [Fact]
        public void ReportsProgressPerTableCellAndPerExpression()
        {
            var callBack = new RecordingCallBack();
            Fill(doc =>
            {
                doc.CreateTable(3, 4);
                AddParagraph(doc, "exp(a) exp(b)");
            }, callBack);

            // A 3x4 table has 12 cells: the total is 13 starting at 1, and one Add per cell
            // reaches 13; the paragraph pass with two expressions likewise starts at 1 of 3 and
            // ends at 3.
            var expected = new List<string> { "Update 13 1" };
            expected.AddRange(Enumerable.Repeat("Add", 12));
            expected.AddRange(new[] { "Update 3 1", "Add", "Add" });
            Assert.Equal(expected, callBack.Calls);
        }

        [Fact]
        public void WithoutCallBackExpressionsBecomeEmpty()
        {
            XWPFDocument result = Fill(doc =>
            {
                AddParagraph(doc, "A exp(x) B");
                doc.CreateTable(1, 1).GetRow(0).GetCell(0).SetText("exp(y)!");
            }, null);

            // With no callback each expression is replaced by nothing, leaving the two spaces in A
            // B.
            Assert.Equal(new[] { "A  B", "!" }, Texts(result));
        }

        [Fact]
        public void EmptyOrUnclosedExpressionEndsThePass()
        {
            foreach (string mistake in new[] { "bad exp() here", "bad exp(v here" })
            {
                XWPFDocument result = Fill(doc =>
                {
                    AddParagraph(doc, "before exp(v)");
                    AddParagraph(doc, mistake);
                    AddParagraph(doc, "after exp(w)");
                }, new RecordingCallBack());

                // An empty exp() or one never closed leaves its paragraph unchanged and stops the
                // pass, so the earlier paragraph is filled but the later exp(w) is not.
                Assert.Equal(new[] { "before <v>", mistake, "after exp(w)" }, Texts(result));
            }
        }
    }
}
