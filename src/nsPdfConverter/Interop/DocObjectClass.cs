/*
 * Describes a converter object that is opened on a file with read and write capability flags,
 * configured and queried through one Control entry point keyed by a ControlId, and closed or
 * disposed when done. Control, ControlIn, ControlOut and ControlInOut differ only in how the data
 * argument is passed: by reference, as input, as output, or both. The nested structs and enums are
 * the data shapes for those calls; they lay out their fields in declaration order, with strings
 * marshalled as pointers to null-terminated UTF-16 text.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using nsCYBEZO;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public interface DocObjectClass : IDisposable
    {
        DocObjectClass.Info GetInfo();

        int Open(string filePath, DocObjectClass.Capability fileCap);

        void Close();

        /// <summary>
        /// Control passes data by reference so the callee can read it and write results back into
        /// it.
        /// </summary>
        int Control<T>(DocObjectClass.ControlId cid, ref T data);

        /// <summary>
        /// The [In] marker asks the marshaller to copy data only toward the callee, never back.
        /// </summary>
        int ControlIn<T>(DocObjectClass.ControlId cid, [In] T data);

        int ControlOut<T>(DocObjectClass.ControlId cid, out T data);

        int ControlInOut<T>(DocObjectClass.ControlId cid, ref T data);

        /// <summary>
        /// ByValTStr with a Unicode charset embeds fixed UTF-16 buffers of 100, 255 and 20
        /// characters inside the struct; the count includes the terminator, so longer strings are
        /// cut to 99, 254 and 19 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Info
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public string Name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string FileType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string FileVersion;

            public DocObjectClass.Capability AccessCapability;
            /// <summary>
            /// Packs the major version in the high 16 bits and the minor version in the low 16
            /// bits.
            /// </summary>
            public int Version;

            public short MajorVersion
            {
                // Keeps the low half and shifts the new major into the high half: Version
                // 0x00000005 with major 3 becomes 0x00030005.
                set { Version = (Version & 65535) | (value << 16); }
            }

            public short MinorVersion
            {
                // Casting to short keeps only the low 16 bits, so 0x00030005 reads as 5.
                get { return (short) Version; }
                // Masking with -65536, which is 0xFFFF0000, keeps the major half before OR-ing in
                // the new minor: 0x00030005 with minor 7 becomes 0x00030007.
                set { Version = (Version & -65536) | (int) value; }
            }
        }

        /// <summary>
        /// Position and size are stored as four ints in the order x, y, width, height, ahead of the
        /// two string pointers; the Point, PointF, Size and SizeF properties are views over those
        /// same fields.
        /// </summary>
        public struct RegisterInformation
        {
            private int PosX;
            private int PosY;
            private int SizeX;
            private int SizeY;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string FontName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Content;

            public Point Point
            {
                get { return new Point(PosX, PosY); }
                set
                {
                    PosX = value.X;
                    PosY = value.Y;
                }
            }

            public PointF PointF
            {
                get { return new PointF(PosX, PosY); }
                set
                {
                    // Casting float to int truncates toward zero, so 10.7 stores 10 and -2.5
                    // stores -2.
                    PosX = (int) value.X;
                    PosY = (int) value.Y;
                }
            }

            public Size Size
            {
                get { return new Size(SizeX, SizeY); }
                set
                {
                    SizeX = value.Width;
                    SizeY = value.Height;
                }
            }

            public SizeF SizeF
            {
                get { return new SizeF(SizeX, SizeY); }
                set
                {
                    SizeX = (int) value.Width;
                    SizeY = (int) value.Height;
                }
            }
        }

        /// <summary>
        /// Fields other than ItemPtr and Index can only be read from managed code, so they hold
        /// whatever the callee wrote into the struct.
        /// </summary>
        public struct OutlineNode
        {
            private int mCount;
            private nint mItemPtr;
            private int mIndex;
            private int mStart;
            private int mEnd;
            private int mCross;
            private int mLevel;

            [MarshalAs(UnmanagedType.LPWStr)]
            private string mContent;

            public int Count => mCount;

            /// <summary>
            /// Write-only: a caller can set the item pointer but never read it back.
            /// </summary>
            public nint ItemPtr
            {
                set { mItemPtr = value; }
            }

            public int Index
            {
                set { mIndex = value; }
            }

            public int Start => mStart;

            public int End => mEnd;

            public int Cross => mCross;

            public int Level => mLevel;

            public string Content => mContent;
        }

        /// <summary>
        /// FilePath is followed in memory by the embedded PdfDocumentInfo, and the eight metadata
        /// properties read and write that embedded copy directly.
        /// </summary>
        public struct PdfFileInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            public string Title
            {
                get { return DocumentInfo.Title; }
                // Because DocumentInfo is a field, not a property, this assignment updates the
                // struct's own copy rather than a temporary.
                set { DocumentInfo.Title = value; }
            }

            public string Author
            {
                get { return DocumentInfo.Author; }
                set { DocumentInfo.Author = value; }
            }

            public string Subject
            {
                get { return DocumentInfo.Subject; }
                set { DocumentInfo.Subject = value; }
            }

            public string Keywords
            {
                get { return DocumentInfo.Keywords; }
                set { DocumentInfo.Keywords = value; }
            }

            public string Creator
            {
                get { return DocumentInfo.Creator; }
                set { DocumentInfo.Creator = value; }
            }

            public string Producer
            {
                get { return DocumentInfo.Producer; }
                set { DocumentInfo.Producer = value; }
            }

            public string CreationDate
            {
                get { return DocumentInfo.CreationDate; }
                set { DocumentInfo.CreationDate = value; }
            }

            public string ModDate
            {
                get { return DocumentInfo.ModDate; }
                set { DocumentInfo.ModDate = value; }
            }

            private DocObjectClass.PdfDocumentInfo DocumentInfo;
        }

        /// <summary>
        /// A class with sequential layout: the count, then a pointer to a native int array, then a
        /// flag saying whether this object must free that array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class OcrRecognizeLanguages : IDisposable
        {
            private int Count;
            private nint mLanguages;
            private bool mIsOwned;

            /// <summary>
            /// Frees the native array only when this object owns it; borrowed arrays are left to
            /// their owner.
            /// </summary>
            private unsafe void ReleaseLanguages()
            {
                if (mIsOwned)
                {
                    NativeMethods.delete(mLanguages.ToPointer());
                }
            }

            ~OcrRecognizeLanguages()
            {
                Dispose(false);
            }

            public unsafe int[] Languages
            {
                get
                {
                    // Returns null when the pointer is null or Count is zero or negative;
                    // otherwise copies Count ints, so Count 3 yields a new three-element array
                    // independent of the native memory.
                    if (mLanguages.ToPointer() != null)
                    {
                        if (Count > 0)
                        {
                            int[] array = new int[Count];
                            Marshal.Copy(mLanguages, array, 0, Count);
                            return array;
                        }
                    }

                    return null;
                }
            }

            /// <summary>
            /// Both paths free the array under the same ownership test; the public Dispose also
            /// suppresses finalization afterwards.
            /// </summary>
            protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    if (mIsOwned)
                    {
                        NativeMethods.delete(mLanguages.ToPointer());
                    }

                    return;
                }

                ReleaseLanguages();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Flag values combine by bitwise OR: ReadWrite is OnlyRead | OnlyWrite, 1 | 2 = 3, and
        /// NullCapability has neither bit set.
        /// </summary>
        [Flags]
        public enum Capability
        {
            ReadWrite = 3,
            OnlyWrite = 2,
            OnlyRead = 1,
            NullCapability = 0,
        }

        /// <summary>
        /// Identifiers fall into numeric bands that line up with their name prefixes: 101 to 113
        /// general, 1001 to 1007 Html, 2001 to 2009 Pdf, 3001 to 3004 Excel and watermark, 4001
        /// Docx, 5001 to 5020 Epub, image and cover, 6001 to 6008 Ocr and 7001 temporary directory.
        /// </summary>
        public enum ControlId
        {
            SetTempDirectory = 7001,
            OcrEnginePath = 6008,
            /// <summary>
            /// Marked Obsolete, so code that names it gets a build warning.
            /// </summary>
            [Obsolete]
            OcrFileConfine = 6007,
            OcrUninitialize = 6006,
            OcrInitialize = 6005,
            OcrSetRecognizeMode = 6004,
            OcrSetRecognizeLanguages = 6003,
            OcrSetPredefinedLanguage = 6002,
            OcrSetEnabled = 6001,
            SetDocumentCoverPath = 5010,
            ImageSetImageType = 5002,
            EpubSetDocumentInfo = 5001,
            DocxFileLastPage = 4001,
            SetWatermarkPath = 3004,
            ExcelConvertOnlyTable = 3003,
            ExcelConvertSinglePage = 3002,
            ExcelSetTactics = 3001,
            PdfToImage = 2009,
            PdfOutFormat = 2008,
            PdfGetDocumentPermissions = 2007,
            PdfSetDocumentPermissions = 2006,
            PdfGetDocumentInfo = 2005,
            PdfSetDocumentInfo = 2004,
            PdfBookmarkLevel = 2003,
            PdfBookmarks = 2002,
            PdfAdapterUsageType = 2001,
            HtmlCustomizeColor = 1007,
            HtmlTextColor = 1006,
            HtmlSetPreview = 1005,
            HtmlSetBackgroundColor = 1004,
            HtmlIgnoreImage = 1003,
            HtmlGenerateLink = 1002,
            HtmlJpegRatio = 1001,
            SetClipImageType = 5020,
            ScannedDocument = 113,
            FormsRecognition = 111,
            SetFileNamePageInfo = 110,
            SetPasswords = 109,
            RegisterType = 108,
            RegModify = 106,
            CancelClose = 105,
            RegisterInfo = 104,
            SetPassword = 103,
            QueryPassword = 102,
            Confine = 101,
        }

        public struct DocumentPage
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FileName;

            public int PageCount;
        }

        public struct DocumentPassword
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string OwnerPassword;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserPassword;
        }

        public struct DocxDocumentInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Title;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Subject;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Creator;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Keywords;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Description;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string LastModifier;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Revision;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string CreateDate;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ModifyDate;
        }

        public struct EncryptInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            /// <summary>
            /// Stored as a four-byte int rather than a bool.
            /// </summary>
            public int Encrypted;
        }

        public struct EpubDocumentInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Title;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Subject;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Author;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string CreateDate;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Language;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ISBN;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Cover;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Chapter;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Publisher;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Description;

            public int Top;
            public int Bottom;
            public int Left;
            public int Right;
            public int LineSpacing;
            public int ParagraphSpacing;
        }

        public struct FileNamePath
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FullPath;
        }

        public struct HtmlImagePreview
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            public nint NativeDC;
        }

        /// <summary>
        /// Mode is an int-sized enum and Result is marshalled as a single byte, nonzero meaning
        /// true.
        /// </summary>
        public struct OcrInitParam
        {
            public DocObjectClass.OcrInitParam.RecogniseMode Mode;

            [MarshalAs(UnmanagedType.I1)]
            public bool Result;
            
            public enum RecogniseMode
            {
                Speed = 1,
                /// <summary>
                /// Default is zero, so a zero-initialised OcrInitParam selects it.
                /// </summary>
                Default = 0,
                Accuracy = 2,
            }
        }

        public struct OcrUninitResult
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool Result;

            public nint Reserved;
        }

        public enum OutputImageType
        {
            Tiff = 4,
            Gif = 3,
            Png = 2,
            Bmp = 1,
            /// <summary>
            /// Jpeg is zero, so an unset field of this type means Jpeg.
            /// </summary>
            Jpeg = 0,
        }

        public struct PasswordInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string OwnerPassword;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserPassword;

            public int PageCount;
        }

        public enum PdfAdapterOperationType
        {
            Spliter = 3,
            Merger = 2,
            PasswordEncrypt = 1,
            /// <summary>
            /// PasswordRemover is zero, the value of an unset field of this type.
            /// </summary>
            PasswordRemover = 0,
        }

        public struct PdfDocumentInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Title;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Author;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Subject;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Keywords;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Creator;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Producer;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string CreationDate;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ModDate;
        }

        /// <summary>
        /// Eight one-byte booleans laid out back to back, eight bytes in all; without U1 each would
        /// default to a four-byte value in a struct.
        /// </summary>
        public struct PdfPermissionsInfo
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool Print;

            [MarshalAs(UnmanagedType.U1)]
            public bool Edit;

            [MarshalAs(UnmanagedType.U1)]
            public bool Copy;

            [MarshalAs(UnmanagedType.U1)]
            public bool EditNotes;

            [MarshalAs(UnmanagedType.U1)]
            public bool FillAndSign;

            [MarshalAs(UnmanagedType.U1)]
            public bool Accessible;

            [MarshalAs(UnmanagedType.U1)]
            public bool DocumentAssembly;

            [MarshalAs(UnmanagedType.U1)]
            public bool HighPrint;
        }

        public struct ScannedDocumentInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            /// <summary>
            /// Marshalled as one byte after the path pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool IsScannedDocument;
        }
    }
}
