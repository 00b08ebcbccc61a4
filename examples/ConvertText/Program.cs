// Converts every page of a text file to html through the interop, on the engine's stand-in that
// the build copies beside this program. Usage: ConvertText <input.txt> <output.html>
using System;
using System.IO;
using System.Threading;
using nsQUARAVIK.nsPdfConverter.Interop;

// Any argument count other than exactly two prints the usage line and exits with 2, which keeps it
// apart from the 1 used for failures to open or convert.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: ConvertText <input.txt> <output.html>");
    return 2;
}

Utility.LogGenerated += line => Console.WriteLine("log: " + line);
Utility.ExceptionThrown += () => Console.WriteLine("the engine reports a failure");

using EnumCtrlClass documents = Utility.CreateEnumCtrl(Path.Combine(AppContext.BaseDirectory, "libconverter.so"));
// Prints each document type the engine enumerated, with its id, name, extension, access and
// version.
foreach (int id in documents.EnumDocuments())
{
    DocObjectClass.Info info = documents.Attrib(id);
    Console.WriteLine($"document {id}: {info.Name} (.{info.FileType}, {info.AccessCapability}, version {info.FileVersion})");
}

// The tests assert that id 0 is the Text type and id 1 is the Html type, so these are the reader
// and the writer.
DocObjectClass text = documents[0], html = documents[1];
if (text.Open(args[0], DocObjectClass.Capability.OnlyRead) != 0 || html.Open(args[1], DocObjectClass.Capability.OnlyWrite) != 0)
{
    Console.Error.WriteLine("the documents can't be opened");
    return 1;
}

var pages = new DocObjectClass.PasswordInfo();
// QueryPassword fills PageCount, and that count becomes the upper end of the page range
// 1..PageCount passed to Start.
text.Control(DocObjectClass.ControlId.QueryPassword, ref pages);
Console.WriteLine($"{pages.PageCount} pages");

int result = 0;
documents.Convert(text, html, out OperationCtrlClass operation);
using (operation)
{
    // The conversion reports through Notify while this thread blocks on the event. Process notes
    // only print, and the first note of any other type ends the wait. result becomes 1 for Error
    // and 0 otherwise.
    using var finished = new ManualResetEventSlim();
    operation.Notify += (type, note) =>
    {
        Console.WriteLine($"note: {type} {(OperationCtrlClass.NotifyContext)note.Level} {note.Info}");
        if (type != OperationCtrlClass.NotifyType.Process)
        {
            result = type == OperationCtrlClass.NotifyType.Error ? 1 : 0;
            finished.Set();
        }
    };
    // A nonzero return from Start exits with 1 without waiting on the event.
    if (operation.Start(1, pages.PageCount) != 0)
    {
        return 1;
    }
    finished.Wait();
}
// Both documents are closed only after the wait has ended.
text.Close();
html.Close();
return result;
