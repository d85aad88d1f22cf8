/*
 * COM contract for clients: assign the callback, set the path, call ReplaceDocx, then FreeObj to
 * drop references.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace DocxServ
{
    [Guid("DA46307E-DFF0-4E4C-8E76-3C46DC0AE6A9")]
    public interface IDocxServ
    {
        IDocxCallBackIntf CallBackIntf
        {
            get; set;
        }

        void SetFilePath(string docFile);
        bool ReplaceDocx();
        void FreeObj();
    }
}
