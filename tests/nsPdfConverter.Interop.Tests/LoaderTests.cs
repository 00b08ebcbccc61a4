/*
 * Checks the dynamic library wrappers made by Factory against the system zlib, and
 * ClrDateTimeOffset against the system clock. The library tests follow loading, export lookup,
 * unloading and reloading through LibraryPath. They also check that a failed load leaves the
 * object invalid, and that a dependency list can be added to, replaced and cleared by Dispose. The
 * clock test allows five seconds of slack for live readings and converts fixed local, unspecified
 * and UTC times.
 */
using System;
using System.Linq;
using nsQUARAVIK.nsClrUtility;
using nsQUARAVIK.nsPdfConverter.Interop;
using Xunit;

public class LoaderTests
{
    // Every machine here has zlib.
    private const string Zlib = "libz.so.1";

    [Fact]
    public void LoadsLibraryAndLooksUpItsExports()
    {
        IDynamicLibrary library = Factory.CreateDynamicLibrary(Zlib);
        Assert.True(library.IsValid);
        Assert.NotEqual(IntPtr.Zero, library.Handle);
        Assert.Equal(Zlib, library.LibraryPath);
        Assert.NotEqual(IntPtr.Zero, library.GetAddress("zlibVersion"));
        // An unknown export yields IntPtr.Zero rather than an exception.
        Assert.Equal(IntPtr.Zero, library.GetAddress("noSuchExport"));

        // After Unload the path reads null and lookups return zero. Assigning LibraryPath loads
        // the library again.
        library.Unload();
        Assert.False(library.IsValid);
        Assert.Null(library.LibraryPath);
        Assert.Equal(IntPtr.Zero, library.GetAddress("zlibVersion"));
        library.LibraryPath = Zlib;
        Assert.True(library.IsValid);
        library.Dispose();
        Assert.False(library.IsValid);
    }

    [Fact]
    public void MissingLibraryIsNotValid()
    {
        using IDynamicLibrary library = Factory.CreateDynamicLibrary("/no/such/library.so");
        Assert.False(library.IsValid);
        Assert.Null(library.LibraryPath);
        Assert.False(library.Load("/no/such/library.so"));
        Assert.True(library.Load(Zlib));
        // A failed Load after a successful one leaves the object invalid, so the earlier library
        // is not kept.
        Assert.False(library.Load("/no/such/library.so"));
        Assert.False(library.IsValid);
    }

    [Fact]
    public void KeepsDependenciesBesideTheLibrary()
    {
        object first = new object(), second = new object(), third = new object(), replacement = new object();
        IDynamicLibraryWithDependencies library = Factory.CreateDynamicLibraryWithDependencies(Zlib, new[] { first });
        Assert.True(library.IsValid);
        library.AddDependency(second);
        library.AddDependencies(new[] { third });
        // Both sides are sorted by hash code, so the check ignores the order in which Dependencies
        // returns its items.
        Assert.Equal(new[] { first, second, third }.OrderBy(o => o.GetHashCode()), library.Dependencies.OrderBy(o => o.GetHashCode()));

        library.Dependencies = new[] { replacement };
        Assert.Equal(new[] { replacement }, library.Dependencies);

        // Dispose empties Dependencies as well as unloading the library.
        library.Dispose();
        Assert.Empty(library.Dependencies);
        Assert.False(library.IsValid);

        using IDynamicLibraryWithDependencies withoutDependencies = Factory.CreateDynamicLibraryWithDependencies(Zlib);
        Assert.True(withoutDependencies.IsValid);
        Assert.Empty(withoutDependencies.Dependencies);
        using IDynamicLibraryWithDependencies unloaded = Factory.CreateDynamicLibraryWithDependencies();
        Assert.False(unloaded.IsValid);
        unloaded.AddDependency(first);
        Assert.Equal(new[] { first }, unloaded.Dependencies);
    }

    [Fact]
    public void ClrDateTimeOffsetAgreesWithTheClock()
    {
        TimeSpan slack = TimeSpan.FromSeconds(5);
        // The two sides of each pair are read at slightly different moments, hence the five-second
        // window.
        Assert.InRange(ClrDateTimeOffset.Now.DateTime - DateTime.Now, -slack, slack);
        Assert.InRange(ClrDateTimeOffset.Now.UtcDateTime - DateTime.UtcNow, -slack, slack);
        Assert.InRange(ClrDateTimeOffset.UtcNow.UtcDateTime - DateTime.UtcNow, -slack, slack);
        Assert.InRange(ClrDateTimeOffset.UtcNow.LocalDateTime - DateTime.Now, -slack, slack);
        Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), ClrDateTimeOffset.Now.Offset);

        DateTime local = new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Local);
        ClrDateTimeOffset fromLocal = new ClrDateTimeOffset(local);
        Assert.Equal(local.ToUniversalTime(), fromLocal.UtcDateTime);
        Assert.Equal(DateTimeKind.Utc, fromLocal.UtcDateTime.Kind);
        Assert.Equal(local, fromLocal.LocalDateTime);
        Assert.Equal(12, fromLocal.Hour);
        // An Unspecified time is handled like a Local one, giving the same offset and an Hour of
        // 12.
        ClrDateTimeOffset fromUnspecified = new ClrDateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified));
        Assert.Equal(fromLocal.Offset, fromUnspecified.Offset);
        Assert.Equal(12, fromUnspecified.Hour);

        DateTime utc = new DateTime(2026, 7, 15, 4, 0, 0, DateTimeKind.Utc);
        ClrDateTimeOffset fromUtc = new ClrDateTimeOffset(utc);
        Assert.Equal(utc, fromUtc.UtcDateTime);
        // A UTC input keeps UtcDateTime exact, and LocalDateTime equals the system's own
        // conversion.
        Assert.Equal(utc.ToLocalTime(), fromUtc.LocalDateTime);
    }
}
