using AndroidDevice;

namespace SubTotal.Tests;

/// <summary>
/// One app started in this process on an empty data folder, for the tests that call its code
/// directly; the what's-new dialog is closed.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public Device Device { get; }

    public AppFixture()
    {
        Device = new Device(DeviceProcess.NewDataDir(), typeof(App).Assembly, TextWriter.Null);
        Device.Start();
        Device.Run("dialog positive");
    }

    public void Dispose() => Device.Dispose();
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
