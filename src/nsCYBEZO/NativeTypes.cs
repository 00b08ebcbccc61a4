namespace nsCYBEZO
{
    /// <summary>
    /// Opaque module handle, as the loader hands it out.
    /// </summary>
    internal struct HINSTANCE__
    {
        public int unused;
    }

    /// <summary>
    /// Native narrow string: a pointer to its zero-terminated characters.
    /// </summary>
    internal unsafe struct AnsiString
    {
        public sbyte* Characters;
    }

    /// <summary>
    /// Native UTF-16 string: a pointer to its zero-terminated characters.
    /// </summary>
    internal unsafe struct WideString
    {
        public char* Characters;
    }

    /// <summary>
    /// Numerically equal to OperationCtrlClass.NotifyType.
    /// </summary>
    internal enum TNoteType
    {
    }

    // The structs below mirror the engine's interface (shared/engine.md) field for field.
    internal unsafe struct RevNotify
    {
        public delegate* unmanaged[Cdecl]<TNoteType, int, int, void> Notify;
    }

    internal unsafe struct TFileObject
    {
        public delegate* unmanaged[Cdecl]<TFileObject*, void*, int> GetInfo;
        public delegate* unmanaged[Cdecl]<TFileObject*, char*, int, int> Open;
        public delegate* unmanaged[Cdecl]<TFileObject*, void> Close;
        public delegate* unmanaged[Cdecl]<TFileObject*, int, void*, int> Control;
        public delegate* unmanaged[Cdecl]<TFileObject*, void> Release;
    }

    internal unsafe struct TOperationControl
    {
        public delegate* unmanaged[Cdecl]<TOperationControl*, int, int, int> Start;
        public delegate* unmanaged[Cdecl]<TOperationControl*, int> Pause;
        public delegate* unmanaged[Cdecl]<TOperationControl*, int> Resume;
        public delegate* unmanaged[Cdecl]<TOperationControl*, int> Cancel;
        public delegate* unmanaged[Cdecl]<TOperationControl*, int> Status;
        public delegate* unmanaged[Cdecl]<TOperationControl*, TFileObject*, TFileObject*, int> Bind;
        public delegate* unmanaged[Cdecl]<TOperationControl*, RevNotify*, int> AddRevNotify;
        public delegate* unmanaged[Cdecl]<TOperationControl*, int, void> RemoveRevNotify;
        public delegate* unmanaged[Cdecl]<TOperationControl*, void> Release;
    }

    internal unsafe struct TEnumObject
    {
        public delegate* unmanaged[Cdecl]<TEnumObject*, char*, int> Reset;
        public delegate* unmanaged[Cdecl]<TEnumObject*, int> Count;
        public delegate* unmanaged[Cdecl]<TEnumObject*, int, TFileObject*> Document;
        public delegate* unmanaged[Cdecl]<TEnumObject*, TFileObject*, TFileObject*, TOperationControl**, int> Convert;
        public delegate* unmanaged[Cdecl]<TEnumObject*, void> Release;
    }
}
