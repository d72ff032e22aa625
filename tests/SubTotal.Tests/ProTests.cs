using System.Text.Json.Nodes;

namespace SubTotal.Tests;

[Collection("app")]
public sealed class ProScratchTests(AppFixture app)
{
    [Fact]
    public void Scratch()
    {
        app.Device.OnMain(Helper.ShowProFeaturePrompt);
        var iap = app.Device.Run("dialog positive");
        Android.BillingClient.Api.BillingClient.RecordPurchase("pro_version", "{}", "AAAA");
        iap += app.Device.Run("screen");
        iap += app.Device.Run("back");
        var pro = app.Device.OnMain(() => Settings.IsProVersion);
        Android.BillingClient.Api.BillingClient.ClearPurchases();
        Assert.Equal("", string.Join("|", app.Device.Errors.Select(e => e.ToString())) + pro + iap + string.Join("\n", app.Device.Events));
    }
}
