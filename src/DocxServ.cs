/*
 * Rewrites a .docx file in place, replacing exp(...) expressions in table cells and body
 * paragraphs with text that a COM client supplies. A client sets CallBackIntf and the file path,
 * then calls ReplaceDocx. ReplaceDocx loads the file with NPOI's XWPFDocument, passes the table
 * cells through ReplaceTablesEx and the body paragraphs through ReplaceKeyWords, and writes the
 * result back over the same path. ReplaceKeyWords finds 'exp(' regardless of case, follows nested
 * parentheses to the matching close, and asks the callback for each expression's value while
 * reporting progress. With no callback set, scanning still runs, but each expression it replaces
 * becomes an empty string.
 */
using NPOI.HSSF.UserModel;
using NPOI.POIFS.Storage;
using NPOI.XWPF.UserModel;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Runtime.InteropServices;
using System.IO;

namespace DocxServ
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only the members of the implemented
    /// interfaces, and the Guid gives the class a fixed CLSID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("D7867855-F692-46A4-8501-8388150EC9A9")]
    public class DocxServ : IDocxServ, IDisposable
    {
        /// <summary>
        /// ReplaceTablesEx and ReplaceKeyWords check this for null before each use, so they run
        /// without it; ReplaceTables skips its value lookups, and ReplaceExpByValue needs it set.
        /// </summary>
        public IDocxCallBackIntf CallBackIntf { 
            get; 
            set; 
        }

        /// <summary>
        /// There is nothing to release here, because the file streams are opened and disposed
        /// inside WriteToPublicationOfResult and references are dropped through FreeObj.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// After this, a later ReplaceDocx still rewrites the file, but each expression is replaced
        /// with an empty string because no callback is left to supply values.
        /// </summary>
        public void FreeObj()
        {
            if(doc != null)
            {
                this.doc = null;
            }
            this.CallBackIntf = null;
            GC.Collect();
            GC.Collect();
        }

        /// <summary>
        /// Must be called before ReplaceDocx, and the same path is both read and overwritten, so
        /// the original content is gone once a rewrite completes.
        /// </summary>
        public void SetFilePath(string docFile)
        {
            this.docFile = docFile;
        }

        private string docFile;

        /// <summary>
        /// Matched against lower-cased text, so 'EXP(' or 'Exp(' in the document is found too.
        /// ReplaceKeyWords uses its length of 4 to skip past the prefix.
        /// </summary>
        private const string cExpBgn = @"exp(";
        /// <summary>
        /// Each opening bracket inside an expression raises the nesting depth and each closing one
        /// lowers it, and the expression ends where the depth reaches zero.
        /// </summary>
        private const char cExpMdl = '(';
        private const char cExpEnd = ')';

        /// <summary>
        /// Called from ReplaceKey with the text of one run. Both output lists are cleared first and
        /// then receive the same strings in the same order.
        /// </summary>
        private void GetExpList(string docText, ref List<string> oldExpList, ref List<string> expList)
        {
            expList.Clear();
            oldExpList.Clear();
            string srcDocText = docText;
            docText = docText.ToLower();
            string tempDocText = docText;

            int startIndex =0;
            while (true)
            {
                int findIndex = tempDocText.IndexOf(cExpBgn);
                int realIndex = findIndex + startIndex;
                tempDocText = tempDocText.Substring(0, findIndex + cExpBgn.Length - 2);
                srcDocText = srcDocText.Substring(0, findIndex + cExpBgn.Length - 2);
                startIndex = startIndex + findIndex + cExpBgn.Length - 2;
                int endIndex = 0;
                int tempDocLen = tempDocText.Length;
                int bracketCount = 0;
                while (endIndex <= tempDocLen)
                {
                    if (tempDocText[endIndex] == cExpMdl)
                    {
                        bracketCount++;
                    }
                    if (tempDocText[endIndex] == cExpEnd)
                    {
                        bracketCount--;
                    }
                    if (bracketCount == 0)
                    {
                        break;
                    }
                    endIndex++;
                }

                if (endIndex == 0)
                {
                    return;
                }

                string getExpStr = srcDocText.Substring(0, endIndex-2);

                if (string.IsNullOrEmpty(getExpStr))
                {
                    throw new Exception("公式Exp内容为空！");
                }

                expList.Add(getExpStr);
                oldExpList.Add(getExpStr);
                tempDocText = tempDocText.Substring(0, endIndex-1);
                srcDocText = srcDocText.Substring(0, endIndex-1);
                startIndex = startIndex + endIndex;
            }
        }

        /// <summary>
        /// Handles each run of the paragraph separately and writes the edited text back into that
        /// run at text position 0.
        /// </summary>
        private void ReplaceKey(XWPFParagraph para)
        {
            string paraStr = para.ParagraphText;

            IList<XWPFRun> runs = para.Runs;
            string styl = para.StyleID;

            for (int i = 0; i < runs.Count; i++)
            {
                XWPFRun tr = runs[i];
                paraStr = tr.ToString();

                List<string> oldExpList = new List<string>();
                List<string> expList = new List<string>();
                GetExpList(paraStr, ref oldExpList, ref expList);

                foreach (var ex in expList)
                {
                    // Each expression found here is replaced by this fixed literal, not by a value
                    // from the callback.
                    string newV = "1111";

                    string oldStr = cExpBgn+ ex + ((char)cExpEnd).ToString();
                    paraStr = paraStr.Replace(oldStr,newV);
                }
                runs[i].SetText(paraStr, 0);
            }
        }

        /// <summary>
        /// Entry point for clients: it rewrites the file set by SetFilePath and returns false
        /// whenever it returns normally, so failures reach the caller only as exceptions.
        /// </summary>
        public bool ReplaceDocx()
        {
            WriteToPublicationOfResult(docFile);
            return false;
        }

        private XWPFDocument doc = null;

        /// <summary>
        /// For each table row, gathers field names from the row's cells, reports one progress step
        /// per row, and may request the fields' values from the callback.
        /// </summary>
        private void ReplaceTables(XWPFDocument doc)
        {
            List<string> fieldList = new List<string>();
            IList<XWPFTable> tables = doc.Tables;
            foreach(XWPFTable table in tables)
            {
                List<XWPFTableRow> rows = table.Rows;
                foreach(XWPFTableRow row in rows)
                {
                    fieldList.Clear();
                    if(CallBackIntf != null)
                    {
                        CallBackIntf.AddProgress();
                    }
                    foreach(XWPFTableCell cell in row.GetTableCells())
                    {
                        string rowTxt = cell.GetText();
                        rowTxt = rowTxt.ToUpper();
                        if(rowTxt.Contains(cExpBgn))
                        {
                            int expBgnIndex = rowTxt.IndexOf(cExpBgn);
                            int expEndIndex = rowTxt.IndexOf(cExpEnd);
                            while(expBgnIndex > 0 &&
                                expEndIndex > 0)
                            {
                                string field = rowTxt.Substring(expBgnIndex + 4, expEndIndex);
                                rowTxt = rowTxt.Substring(expEndIndex);
                                fieldList.Add(field);

                                expBgnIndex = rowTxt.IndexOf(cExpBgn);
                                expEndIndex = rowTxt.IndexOf(cExpEnd);
                            }
                        }
                    }

                    if(CallBackIntf == null)
                    {
                        continue;
                    }

                    // Values are requested only when the callback confirms that the row's fields
                    // lie in one region.
                    if(true == CallBackIntf.CheckInSameRegion(fieldList.ToArray()))
                    {
                        string[] valueList = CallBackIntf.GetFieldValue(fieldList.ToArray());

                        foreach(string value in valueList)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the file for reading and loads it fully into memory, then recreates the same path
        /// for writing; both streams are closed even when loading, a callback or writing throws.
        /// </summary>
        public void WriteToPublicationOfResult(string SavePath)
        {
            XWPFDocument document;
            using(FileStream stream = new FileStream(SavePath, FileMode.Open, FileAccess.Read))
            {
                document = new XWPFDocument(stream);
            }

            // Table cells are processed first, then body-level paragraphs; the document's
            // Paragraphs list holds only body paragraphs, so table text needs the separate pass.
            ReplaceTablesEx(document);
            ReplaceKeyWords(document.Paragraphs);

            //关闭流
            using(FileStream savaFileStream = new FileStream(SavePath, FileMode.Create))
            {
                // An exception thrown during either pass leaves the file untouched, because the
                // file is opened with FileMode.Create only after both passes finish.
                document.Write(savaFileStream);
            }
        }

        /// <summary>
        /// Sets the progress range once per table, then advances one step per cell and passes each
        /// cell's paragraphs through the same replacement as the body.
        /// </summary>
        public void ReplaceTablesEx(XWPFDocument document)
        {
            foreach(XWPFTable Table in document.Tables)
            {
                // The range is the row count times the first row's cell count plus one, so 3 rows
                // of 4 cells give 13, starting at 1. Rows[0] is indexed, so the table needs at
                // least one row.
                if(CallBackIntf != null)
                    CallBackIntf.UpdateProgress(Table.Rows.Count
                        * Table.Rows[0].GetTableCells().Count + 1, 1);

                foreach(XWPFTableRow Row in Table.Rows)
                {
                    foreach(XWPFTableCell Cell in Row.GetTableCells())
                    {
                        if(CallBackIntf != null)
                            CallBackIntf.AddProgress();
                        // ReplaceKeyWords calls UpdateProgress again for any cell paragraph with
                        // expressions, which changes the range the client sees to that paragraph's
                        // expression count.
                        ReplaceKeyWords(Cell.Paragraphs);
                    }
                }
            }
        }

        /// <summary>
        /// For each paragraph, first collects every expression with its exact source text, then
        /// replaces them in the order collected, each ReplaceText working on the text left by the
        /// previous one.
        /// </summary>
        public void ReplaceKeyWords(IList<XWPFParagraph> Paragraphs)
        {
            List<string> expList = new List<string>();
            List<string> tmpStrList = new List<string>();

            foreach(XWPFParagraph paragraph in Paragraphs)
            {
                expList.Clear();
                tmpStrList.Clear();

                // Positions are found in the lower-cased copy and applied to the original, which
                // relies on ToLower keeping every character at the same position.
                string srcString = paragraph.ParagraphText;
                string tmpString = srcString.ToLower();

                while (true)
                {
                    int findIndex = tmpString.IndexOf(cExpBgn);

                    if(findIndex < 0)
                    {
                        break;
                    }

                    // Taken from the original text so the prefix keeps the document's casing and
                    // ReplaceText can match it exactly.
                    string getExpBegin = srcString.Substring(findIndex, cExpBgn.Length);
                    // Both copies are cut past the prefix together, so the depth scan below starts
                    // at the first character inside the brackets.
                    tmpString = tmpString.Remove(0, findIndex + cExpBgn.Length );
                    srcString = srcString.Remove(0, findIndex + cExpBgn.Length );

                    int endIndex = 0;
                    int tempDocLen = tmpString.Length;
                    // Starts at 1 because the prefix's own '(' is already consumed. For
                    // 'EXP(sum(a)) end' the remainder is 'sum(a)) end'; depth goes to 2 at index
                    // 3, 1 at index 5 and 0 at index 6, so endIndex is 6 and the expression is
                    // 'sum(a)'.
                    int bracketCount = 1;

                    while(endIndex < tempDocLen)
                    {
                        if(tmpString[endIndex] == cExpMdl)
                        {
                            bracketCount++;
                        }
                        if(tmpString[endIndex] == cExpEnd)
                        {
                            bracketCount--;
                        }

                        if(bracketCount == 0)
                        {
                            //找到结束
                            break;
                        }
                        endIndex++;
                    }

                    // A missing closing bracket leaves the depth above zero after the whole
                    // remainder is scanned.
                    if(bracketCount != 0)
                    {
                        endIndex = 0;
                    }

                    // Both an unbalanced expression and an empty 'exp()' end here. The return
                    // leaves the whole method, so nothing more is replaced, not even expressions
                    // already collected from this paragraph.
                    if(endIndex == 0)
                    {
                        return;
                    }

                    string getExpStr = srcString.Substring(0, endIndex);

                    if(string.IsNullOrEmpty(getExpStr))
                    {
                        throw new Exception("公式Exp内容为空！");
                    }

                    expList.Add(getExpStr);
                    // The literal to replace is rebuilt from prefix, expression and ')', for
                    // example 'EXP(sum(a))'.
                    tmpStrList.Add(getExpBegin + getExpStr + cExpEnd);

                    // Skips the expression and its closing bracket, so in the example the next
                    // search runs on ' end'.
                    tmpString = tmpString.Substring(endIndex+1);
                    srcString = srcString.Substring(endIndex+1);
                }

                if(expList.Count > 0)
                {
                    // The range is the expression count plus one, starting at 1, and each
                    // replacement below adds one step.
                    if(CallBackIntf != null)
                        CallBackIntf.UpdateProgress(expList.Count + 1, 1);

                    int index = 0;
                    foreach(var oldStr in tmpStrList)
                    {
                        string newStr = String.Empty;
                        string exp = expList[index++];
                        //计算exp 字段的值
                        if(CallBackIntf != null)
                        {
                            // Without a callback, newStr stays empty and the expression is simply
                            // removed from the paragraph.
                            newStr = CallBackIntf.GetFieldValueByExp(exp);
                        }
                        if(CallBackIntf != null)
                            CallBackIntf.AddProgress();

                        // A failed replacement is passed on to the caller, so the file is not
                        // rewritten with the expression left in it.
                        paragraph.ReplaceText(oldStr, newStr);
                    }
                }
            }
        }

        private void ReplaceExpByValue(XWPFDocument doc)
        {
            List<string> expList = new List<string>();
            List<string> tmpStrList = new List<string>();

            string tmpString = String.Empty;

            foreach(XWPFParagraph paragraph in doc.Paragraphs)
            {
                string srcString = paragraph.ParagraphText;

                int startIndex = 0;
                while (true)
                {
                    int findIndex = tmpString.IndexOf(cExpBgn);
                    if(findIndex < 0)
                    {
                        break;
                    }

                    int realIndex = findIndex + startIndex;

                    string getExpBegin = srcString.Substring(findIndex, cExpBgn.Length);
                    tmpString = tmpString.Substring(0, findIndex + cExpBgn.Length - 2);
                    srcString = srcString.Substring(0, findIndex + cExpBgn.Length - 2);
                    startIndex = startIndex + findIndex + cExpBgn.Length - 2;

                    int endIndex = 0;
                    int tempDocLen = tmpString.Length;
                    int bracketCount = 0;

                    while(endIndex <= tempDocLen)
                    {
                        if(tmpString[endIndex] == cExpMdl)
                        {
                            bracketCount++;
                        }
                        if(tmpString[endIndex] == cExpEnd)
                        {
                            bracketCount--;
                        }

                        if(bracketCount == 0)
                        {
                            //找到结束
                            break;
                        }
                        endIndex++;
                    }

                    if(endIndex == 0)
                    {
                        return;
                    }

                    string getExpStr = srcString.Substring(0, endIndex - 2);

                    if(string.IsNullOrEmpty(getExpStr))
                    {
                        throw new Exception("公式Exp内容为空！");
                    }

                    expList.Add(getExpStr);
                    tmpStrList.Add(getExpBegin + getExpStr + ")");
                    tmpString = tmpString.Substring(0, endIndex - 1);
                    srcString = srcString.Substring(0, endIndex - 1);
                    startIndex = startIndex + endIndex;
                }

                // Uses one call for the whole list and pairs valueList[i] with tmpStrList[i], so
                // the client must return one value per field, in order. The callback is used here
                // without a null check.
                string[] valueList = CallBackIntf.GetFieldValue(expList.ToArray());
                CallBackIntf.UpdateProgress(expList.Count + 1, 1);

                int index = 0;
                foreach(var oldStr in tmpStrList)
                {
                    CallBackIntf.AddProgress();
                    string newValue = valueList[index++];
                    paragraph.ReplaceText(oldStr, newValue);
                }
            }
        }
    }
}
