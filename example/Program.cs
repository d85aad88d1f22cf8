// Example host: stands in for the COM client program that loads DocxServ and hands in its own
// IDocxCallBackIntf. There is no COM here, so this program creates the component directly.
// Usage: DocxServExample.exe FILE.docx [name=value ...]
using System;
using System.Collections.Generic;

namespace DocxServExample
{
    /// <summary>
    /// Answers DocxServ's lookups from the name=value pairs given on the command line and prints
    /// each progress step to the console.
    /// </summary>
    class CallBack : DocxServ.IDocxCallBackIntf
    {
        private readonly Dictionary<string, string> values;
        /// <summary>
        /// Last total from UpdateProgress, kept so AddProgress can print its running count against
        /// it.
        /// </summary>
        private int taskMax;
        private int progress;

        public CallBack(Dictionary<string, string> values)
        {
            this.values = values;
        }

        public string[] GetFieldValue(string[] FieldList)
        {
            return Array.ConvertAll(FieldList, GetFieldValueByExp);
        }

        public void UpdateProgress(int TaskMax, int Progress)
        {
            taskMax = TaskMax;
            progress = Progress;
            Console.WriteLine("progress {0}/{1}", progress, taskMax);
        }

        public void AddProgress()
        {
            // Counts on from the last UpdateProgress value; before any UpdateProgress both numbers
            // start at zero.
            progress++;
            Console.WriteLine("progress {0}/{1}", progress, taskMax);
        }

        public bool CheckInSameRegion(string[] fieldList)
        {
            return true;
        }

        public string GetFieldValueByExp(string Exp)
        {
            string value;
            // An expression with no matching argument, compared case-sensitively, becomes an empty
            // string.
            return values.TryGetValue(Exp, out value) ? value : String.Empty;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var values = new Dictionary<string, string>();
            // Starts at 1 since args[0] is the document path.
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                // Splits at the first '=', so x=a=b maps x to a=b; a repeated name keeps its last
                // value.
                values[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }

            var serv = new DocxServ.DocxServ();
            // The callback is attached before ReplaceDocx so lookups and progress reach it; the
            // file at args[0] is rewritten in place.
            serv.CallBackIntf = new CallBack(values);
            serv.SetFilePath(args[0]);
            serv.ReplaceDocx();
            serv.FreeObj();
            Console.WriteLine(System.IO.Path.GetFullPath(args[0]));
        }
    }
}
