/*
 * Callback a COM client implements so the service can turn expressions into text and report
 * progress.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace DocxServ
{
    //定义交互接口
    [Guid("90483C7C-DAB9-4618-9ECF-974DB76CF6AB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDocxCallBackIntf
    {
        [DispId(1)]
        string[] GetFieldValue(string[] FieldList);

        [DispId(2)]
        void UpdateProgress(int TaskMax, int Progress);

        [DispId(3)]
        void AddProgress();

        [DispId(4)]
        bool CheckInSameRegion(string[] fieldList);

        /// <summary>
        /// The returned text replaces the whole exp(...) literal, prefix and closing bracket
        /// included.
        /// </summary>
        [DispId(5)]
        string GetFieldValueByExp(string Exp);
    }
}
