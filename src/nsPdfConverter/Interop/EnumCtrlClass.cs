/*
 * Defines the managed contract for the engine's document enumeration: reset it to a path, list
 * document ids, look documents up and convert one document into another.
 */
using System;
using System.Collections.Generic;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public interface EnumCtrlClass : IDisposable
    {
        int Reset(string path);
        ICollection<int> EnumDocuments();
        DocObjectClass.Info Attrib(int docObjId);
        DocObjectClass this[int docObjId] { get; }
        int Convert(DocObjectClass inDocObj, DocObjectClass outDocObj, out OperationCtrlClass opCtrl);
    }
}
