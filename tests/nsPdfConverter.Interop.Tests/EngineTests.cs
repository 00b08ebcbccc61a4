/*
 * Tests the interop end to end against the engine library placed in the test output folder. Each
 * test gets a new temporary folder holding a three-line input, a freshly loaded enumerator whose
 * documents are listed in the constructor, and a concurrent queue of notes; Dispose releases the
 * enumerator and deletes the folder. OpenAndConvert opens Text for reading and Html for writing,
 * creates an operation and subscribes Record, so tests compare the recorded type, context and info
 * triples. Results are polled with WaitFor instead of being asserted right after Start.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using nsQUARAVIK.nsPdfConverter.Interop;
using Xunit;
using Capability = nsQUARAVIK.nsPdfConverter.Interop.DocObjectClass.Capability;
using ControlId = nsQUARAVIK.nsPdfConverter.Interop.DocObjectClass.ControlId;
using NotifyContext = nsQUARAVIK.nsPdfConverter.Interop.OperationCtrlClass.NotifyContext;
using NotifyType = nsQUARAVIK.nsPdfConverter.Interop.OperationCtrlClass.NotifyType;
using Status = nsQUARAVIK.nsPdfConverter.Interop.OperationCtrlClass.Status;

// Runs the interop on the engine's stand-in, which the build copies beside the tests.
public class EngineTests : IDisposable
{
    private static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "libconverter.so");
    private readonly string mFolder = Directory.CreateTempSubdirectory("interop").FullName;
    private readonly string mInput;
    private readonly string mOutput;
    private readonly EnumCtrlClass mEnum = Utility.CreateEnumCtrl(Engine);
    /// <summary>
    /// Record casts Level to NotifyContext, so expected sequences can be written as plain tuples.
    /// </summary>
    private readonly ConcurrentQueue<(NotifyType Type, NotifyContext Context, int Info)> mNotes = new();

    public EngineTests()
    {
        mInput = Path.Combine(mFolder, "in.txt");
        mOutput = Path.Combine(mFolder, "out.html");
        File.WriteAllText(mInput, "one\ntwo\nthree\n");
        // Documents are listed once up front, and the Text and Html properties then index mEnum by
        // id 0 and 1.
        mEnum.EnumDocuments();
    }

    public void Dispose()
    {
        mEnum.Dispose();
        Directory.Delete(mFolder, true);
    }

    private DocObjectClass Text => mEnum[0];
    private DocObjectClass Html => mEnum[1];

    private OperationCtrlClass OpenAndConvert(string output)
    {
        Assert.Equal(0, Text.Open(mInput, Capability.OnlyRead));
        Assert.Equal(0, Html.Open(output, Capability.OnlyWrite));
        Assert.Equal(0, mEnum.Convert(Text, Html, out OperationCtrlClass op));
        op.Notify += Record;
        return op;
    }

    private void Record(NotifyType type, OperationCtrlClass.NotifyData data)
    {
        mNotes.Enqueue((type, (NotifyContext)data.Level, data.Info));
    }

    private static void WaitFor(Func<bool> condition)
    {
        // SpinUntil gives up after 10 seconds, so a condition that never holds fails the assert
        // instead of hanging the run.
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void ListsTheDocumentTypes()
    {
        Assert.Equal(new[] { 0, 1 }, mEnum.EnumDocuments());
        DocObjectClass.Info text = mEnum.Attrib(0);
        // Putting the fields in one tuple lets a single assert compare all of them, with 1 << 16
        // (65536) as the expected Version.
        Assert.Equal(("Text", "txt", "1.0", Capability.ReadWrite, 1 << 16), (text.Name, text.FileType, text.FileVersion, text.AccessCapability, text.Version));
        DocObjectClass.Info html = mEnum.Attrib(1);
        Assert.Equal(("Html", "html", Capability.OnlyWrite, 0), (html.Name, html.FileType, html.AccessCapability, (int)html.MinorVersion));
        Assert.Equal("Html", mEnum[1].GetInfo().Name);

        // Reset on an existing folder keeps both types. A path that does not exist returns -1 and
        // leaves the list empty.
        Assert.Equal(0, mEnum.Reset(mFolder));
        Assert.Equal(2, mEnum.EnumDocuments().Count);
        Assert.Equal(-1, mEnum.Reset(Path.Combine(mFolder, "missing")));
        Assert.Empty(mEnum.EnumDocuments());
        // Loading a text file as the engine surfaces as DllNotFoundException.
        Assert.Throws<DllNotFoundException>(() => Utility.CreateEnumCtrl(mInput));
    }

    [Fact]
    public void OpensDocumentsAndPassesSettings()
    {
        Assert.Equal("Text", Text.GetInfo().Name);
        Assert.Equal(0, Text.Open(mInput, Capability.OnlyRead));
        Assert.Equal(0, Html.Open(mOutput, Capability.OnlyWrite));
        // Opening the write-only Html type for reading returns -1.
        Assert.Equal(-1, Html.Open(mOutput, Capability.OnlyRead));
        Assert.Equal(-1, Text.Open(Path.Combine(mFolder, "missing.txt"), Capability.OnlyRead));

        var info = new DocObjectClass.PasswordInfo { UserPassword = "secret" };
        // With ref, the struct goes in and comes back: PageCount is 3 for the three-line input and
        // UserPassword is kept.
        Assert.Equal(0, Text.Control(ControlId.QueryPassword, ref info));
        Assert.Equal((3, "secret"), (info.PageCount, info.UserPassword));
        Assert.Equal(0, Text.ControlOut(ControlId.QueryPassword, out DocObjectClass.PasswordInfo outInfo));
        Assert.Equal(3, outInfo.PageCount);
        string twoPages = Path.Combine(mFolder, "two.txt");
        File.WriteAllText(twoPages, "a\nb");
        // ControlInOut with FilePath set counts that file, and "a\nb" gives 2 pages even without a
        // trailing newline.
        var inOut = new DocObjectClass.PasswordInfo { FilePath = twoPages };
        Assert.Equal(0, Text.ControlInOut(ControlId.QueryPassword, ref inOut));
        Assert.Equal((2, twoPages), (inOut.PageCount, inOut.FilePath));
        var copy = new DocObjectClass.PasswordInfo();
        // ControlIn only passes the struct in, so copy keeps its PageCount of 0.
        Assert.Equal(0, Text.ControlIn(ControlId.QueryPassword, copy));
        Assert.Equal(0, copy.PageCount);

        var unsupported = new DocObjectClass.PasswordInfo { PageCount = 7 };
        // An unsupported control id returns -1 and leaves the struct as it was, so 7 stays 7.
        Assert.Equal(-1, Text.Control(ControlId.SetPassword, ref unsupported));
        Assert.Equal(7, unsupported.PageCount);

        Text.Close();
        // PageCount is reset to 0 first, so the -1 read back after Close can only come from the
        // engine.
        info.PageCount = 0;
        Text.Control(ControlId.QueryPassword, ref info);
        Assert.Equal(-1, info.PageCount);
    }

    [Fact]
    public void ConvertsAPageRange()
    {
        using OperationCtrlClass op = OpenAndConvert(mOutput);
        OperationCtrlClass.RevNotifyHandler removed = (type, data) => throw new InvalidOperationException();
        op.Notify += removed;
        // The removed handler throws if it is invoked, so a clean run shows that -= detached it.
        op.Notify -= removed;
        Status duringPage = Status.Ready;
        // Reading Statu inside a note records the status while pages are being reported, and the
        // test expects Running.
        op.Notify += (type, data) => duringPage = op.Statu;

        Assert.Equal(0, op.Start(2, 3));
        // Pages 2..3 give two Process/InfoDonePage notes (2, then 3) and one Infos/InfoDoneTarget
        // note with 2, so the test waits for three notes.
        WaitFor(() => op.Statu == Status.Ready && mNotes.Count == 3);
        Assert.Equal(Status.Running, duringPage);
        Assert.Equal("<html><body>\n<p>two</p>\n<p>three</p>\n</body></html>\n", File.ReadAllText(mOutput));
        Assert.Equal(new[] { (NotifyType.Process, NotifyContext.InfoDonePage, 2), (NotifyType.Process, NotifyContext.InfoDonePage, 3), (NotifyType.Infos, NotifyContext.InfoDoneTarget, 2) }, mNotes);

        mNotes.Clear();
        // A range that runs past page 3 and a reversed range each return -1 and post one
        // Error/ErrorPageRange note carrying 3.
        Assert.Equal(-1, op.Start(3, 4));
        Assert.Equal(-1, op.Start(3, 2));
        Assert.Equal(new[] { (NotifyType.Error, NotifyContext.ErrorPageRange, 3), (NotifyType.Error, NotifyContext.ErrorPageRange, 3) }, mNotes);
    }

    [Fact]
    public void BindRebindsTheOperation()
    {
        Text.Open(mInput, Capability.OnlyRead);
        Html.Open(mOutput, Capability.OnlyWrite);
        // The operation is created with source and target swapped. Bind repoints it to Text→Html,
        // and the file checks after the block show one written page and an unchanged input.
        Assert.Equal(0, mEnum.Convert(Html, Text, out OperationCtrlClass op));
        using (op)
        {
            Assert.Equal(0, op.Bind(Text, Html));
            Assert.Equal(0, op.Start(1, 1));
            WaitFor(() => op.Statu == Status.Ready);
        }
        Assert.Equal("<html><body>\n<p>one</p>\n</body></html>\n", File.ReadAllText(mOutput));
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(mInput));
    }

    [Fact]
    public void PausesResumesAndCancels()
    {
        using OperationCtrlClass op = OpenAndConvert(mOutput);
        // Pause fails while the operation is not running.
        Assert.Equal(-1, op.Pause());
        // Pausing inside the note for page 1 puts the operation in a known paused state.
        op.Notify += (type, data) =>
        {
            if (data.Level == (int)NotifyContext.InfoDonePage && data.Info == 1)
            {
                op.Pause();
            }
        };

        Assert.Equal(0, op.Start(1, 3));
        WaitFor(() => op.Statu == Status.Paused);
        Assert.Equal(-1, op.Pause());
        // Resume runs to the end, and the last note reports InfoDoneTarget with 3.
        Assert.Equal(0, op.Resume());
        WaitFor(() => op.Statu == Status.Ready);
        Assert.Equal((NotifyType.Infos, NotifyContext.InfoDoneTarget, 3), mNotes.Last());

        Assert.Equal(0, op.Start(1, 3));
        WaitFor(() => op.Statu == Status.Paused);
        // Cancel from the paused state ends with InfoCancelTarget carrying 1. Afterwards the idle
        // operation rejects both Cancel and Resume.
        Assert.Equal(0, op.Cancel());
        WaitFor(() => op.Statu == Status.Ready);
        Assert.Equal((NotifyType.Infos, NotifyContext.InfoCancelTarget, 1), mNotes.Last());
        Assert.Equal(-1, op.Cancel());
        Assert.Equal(-1, op.Resume());
    }

    [Fact]
    public void ReportsTheEngineLogAndFailures()
    {
        var lines = new ConcurrentQueue<string>();
        int failures = 0;
        SaveLogMessage log = lines.Enqueue;
        ExceptionNotification failed = () => Interlocked.Increment(ref failures);
        Utility.LogGenerated += log;
        Utility.ExceptionThrown += failed;
        // The output sits in a folder that does not exist. The checks that follow expect one
        // Error/ErrorAdapterWriting note and one ExceptionThrown call, and Open on it must still
        // have returned 0 inside OpenAndConvert.
        try
        {
            using OperationCtrlClass op = OpenAndConvert(Path.Combine(mFolder, "missing", "out.html"));
            Assert.Contains("Text: opened for reading", lines);
            Assert.Equal(0, op.Start(1, 1));
            WaitFor(() => op.Statu == Status.Ready && !mNotes.IsEmpty);
            Assert.Equal(new[] { (NotifyType.Error, NotifyContext.ErrorAdapterWriting, 0) }, mNotes);
            Assert.Equal(1, failures);
        }
        finally
        {
            // The events are static, so the handlers are removed in finally and cannot leak into
            // other tests.
            Utility.LogGenerated -= log;
            Utility.ExceptionThrown -= failed;
        }
    }
}
