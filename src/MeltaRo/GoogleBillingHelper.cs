/*
 * Wraps one Play BillingClient for in-app products and subscriptions: connecting with retries,
 * loading product details, launching purchases, checking ownership and confirming licenses. Init
 * must run first, because purchase signatures are checked against the public key it decodes.
 * EnsureSuccessfulConnect is awaited by every query and turns the client's setup callbacks into a
 * task through connectTcs. Purchase results arrive in OnPurchasesUpdated, which verifies,
 * acknowledges, stores the purchase JSON in settings and raises AppBought. CheckVoidedIap later
 * uses that stored JSON and a license server to decide whether to revoke the upgrade. Errors are
 * logged, and HasUnrecoverableError turns them into user dialogs or sets ShowGumroadOption.
 */
using Android.App;
using Android.BillingClient.Api;
using Android.Content;
using Android.Provider;
using Java.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using static MeltaRo.Tools;

namespace MeltaRo
{
#pragma warning disable 1998 // Because "This async method lacks 'await'"?!
   /// <summary>
   /// Derives from Java.Lang.Object so that it can be handed to the Java billing client as its
   /// listener for several callback interfaces.
   /// </summary>
   internal sealed class GoogleBillingHelper : Java.Lang.Object, IPurchasesUpdatedListener, IBillingClientStateListener, IPurchaseHistoryResponseListener, IAcknowledgePurchaseResponseListener
   {
      public static event EventHandler AppBought;

      /// <summary>
      /// The single shared helper; CheckVoidedIap uses it, and it owns the one BillingClient.
      /// </summary>
      public static GoogleBillingHelper Instance = new GoogleBillingHelper();
      private static byte[] BASE64_PUBLIC_KEY;
      public static bool ShowGumroadOption = false;
      private ProductDetails lastProduct;
      private BillingClient billingClient;
      /// <summary>
      /// Completed by OnBillingSetupFinished or failed by OnBillingServiceDisconnected; concurrent
      /// callers of EnsureSuccessfulConnect share it while the client is still connecting.
      /// </summary>
      private TaskCompletionSource<BillingResult> connectTcs;


      /// <summary>
      /// Must be called before any purchase is verified, because VerifyPurchase builds its key from
      /// these bytes.
      /// </summary>
      public static void Init(string base64_public_key, EventHandler boughtHandler)
      {
         BASE64_PUBLIC_KEY = Convert.FromBase64String(base64_public_key);
         AppBought += boughtHandler;
      }

      public async Task EnsureSuccessfulConnect(int attempt = 0, string failReason = null)
      {
         // The client is created lazily on first use with this object as the purchases listener,
         // so every purchase result ends up in OnPurchasesUpdated.
         if (billingClient == null)
            billingClient = BillingClient.NewBuilder(Application.Context).EnablePendingPurchases().SetListener(this).Build();
         var connectionState = billingClient.ConnectionState;
         if (connectionState == ConnectionState.Connected)
            return;
         // A leftover task from a connection that has since dropped is cancelled and discarded, so
         // that a fresh StartConnection gets a fresh task.
         if (connectTcs != null && connectionState == ConnectionState.Disconnected)
         {
            connectTcs?.TrySetCanceled();
            connectTcs = null;
         }
         if (connectTcs == null)
            connectTcs = new TaskCompletionSource<BillingResult>();
         // While a connection is already in progress, the call only waits on the shared task
         // instead of starting a second one.
         if (connectionState != ConnectionState.Connecting)
            billingClient.StartConnection(this);
         var result = await connectTcs.Task.ConfigureAwait(false);
         if (result.ResponseCode != BillingResponseCode.Ok)
         {
            // Attempts 0, 1 and 2 give three tries in total, two seconds apart; after the third
            // non-Ok result the result is thrown as a BillingException. A disconnect callback
            // instead faults the task, so that BillingException with a null result comes out of
            // the await above.
            if (attempt < 2)
            {
               await Task.Delay(2000);
               await EnsureSuccessfulConnect(attempt + 1, result.ResponseCode + ", " + result.DebugMessage).ConfigureAwait(false);
            }
            else
            {
               throw new BillingException(result);
            }
         }
         else
         {
            // Logs only when an earlier attempt failed, passing along the failure text from the
            // previous attempt.
            if (attempt > 0)
            {
               Tools.LogEvent($"GBH connect: recovered from error on attempt {attempt}!", new Dictionary<string, object>
               {
                  ["failReason"] = failReason
               }, true);
            }
         }
      }

      public void OnBillingServiceDisconnected()
      {
         // A null result makes HasUnrecoverableError and LogEvent ignore this failure.
         connectTcs.TrySetException(new BillingException(null));
      }

      public void OnBillingSetupFinished(BillingResult result)
      {
         connectTcs.TrySetResult(result);
      }

      /// <summary>
      /// Called by the billing client after LaunchBillingFlow.
      /// </summary>
      public async void OnPurchasesUpdated(BillingResult result, IList<Purchase> purchases)
      {
         if (result.ResponseCode == BillingResponseCode.Ok)
         {
            // Only the first purchase that passes VerifyPurchase (purchased state and a valid
            // signature) counts; if none does, nothing is saved and AppBought is not raised.
            var purchase = purchases.FirstOrDefault(VerifyPurchase);
            if (purchase != null)
            {
               if (!purchase.IsAcknowledged)
               {
                  var ackPurchaseParams = AcknowledgePurchaseParams.NewBuilder()
                      .SetPurchaseToken(purchase.PurchaseToken)
                      .Build();
                  // Acknowledgement runs asynchronously; OnAcknowledgePurchaseResponse only logs a
                  // failure and does not undo the purchase.
                  billingClient.AcknowledgePurchase(ackPurchaseParams, this);
               }
               // The JSON is stored under the first product id, which is the key CheckVoidedIap
               // later reads.
               SavePurchaseData(purchase, purchase.Products[0]);
               AppBought.Invoke(this, EventArgs.Empty);
            }
         }
         else if (result.ResponseCode == BillingResponseCode.ItemAlreadyOwned)
         {
            // Relies on lastProduct set in PurchaseIap. Because of ConfigureAwait(false), the rest
            // may run off the UI thread, hence RunOnUiThread for the event.
            var hasPurchase = await HasPurchase(lastProduct.ProductId).ConfigureAwait(false);
            // HasPurchase returns bool?, so a null result from a failed query does not raise the
            // event.
            if (hasPurchase == true)
            {
               RunOnUiThread(() => AppBought.Invoke(this, EventArgs.Empty));
            }
            Tools.LogEvent("GBH OnPurchasesUpdated ItemAlreadyOwned, " + lastProduct.ProductId, new Dictionary<string, object>
            {
               ["hasPurchase"] = hasPurchase
            }, true);
         }
         else if (result.ResponseCode != BillingResponseCode.UserCanceled)
         {
            // The alternative purchase page opens only when a Gumroad product id exists and both
            // the code and the exact debug text report unavailable billing; a user cancellation
            // falls through silently.
            if ((GumroadHelper.Product_Id != null) && result.DebugMessage == "Billing Unavailable" && result.ResponseCode == BillingResponseCode.BillingUnavailable)
            {
               Tools.LogEvent("GBH Launching Gumroad", new Dictionary<string, object>
               {
                  ["region"] = CurrentCulture.Name
               }, true);
               GumroadHelper.OpenPage();
            }
            else
            {
               LogEvent(result, "OPC-" + CurrentCulture.Name);
            }
         }
      }

      /// <summary>
      /// Returns the details for this sku, or null when the query fails or the product is not
      /// found. A non-Ok response is retried once after two seconds (attempt 0 then 1); code
      /// carries the first error into the recovery log.
      /// </summary>
      public async Task<ProductDetails> LoadIaps(string sku, string productType = BillingClient.SkuType.Inapp, int attempt = 0, BillingResponseCode code = BillingResponseCode.Ok)
      {
         try
         {
            await EnsureSuccessfulConnect();

            var queryProductDetailsParams = QueryProductDetailsParams.NewBuilder()
                  .SetProductList(new[]
                  {
                     QueryProductDetailsParams.Product.NewBuilder()
                        .SetProductId(sku)
                        .SetProductType(productType)
                        .Build()
                  })
                  .Build();

            var returnValue = await billingClient.QueryProductDetailsAsync(queryProductDetailsParams);

            if (returnValue.Result.ResponseCode == BillingResponseCode.Ok)
            {
               if (attempt > 0)
               {
                  Tools.LogEvent($"GBH LoadIaps: recovered from error on attempt {attempt}", new Dictionary<string, object>
                  {
                     ["error"] = code
                  }, true);
               }
               return returnValue.ProductDetails.FirstOrDefault(x => x.ProductId == sku);
            }
            else
            {
               if (attempt < 1)
               {
                  await Task.Delay(2000);
                  return await LoadIaps(sku, productType, attempt + 1, returnValue.Result.ResponseCode);
               }
               // Shows the user-facing dialog for the final error; execution then falls through to
               // return null.
               HasUnrecoverableError(returnValue.Result);
            }
         }
         catch (BillingException ex)
         {
            // A failed connection while loading subscription details is swallowed without a dialog
            // or log; only in-app products report it.
            if (productType == BillingClient.SkuType.Inapp)
            {
               HasUnrecoverableError(ex.BillingResult);
               LogEvent(ex.BillingResult, "LoadIaps");
            }
         }
         return null;
      }

      /// <summary>
      /// Only starts the billing flow; the outcome arrives later in OnPurchasesUpdated.
      /// </summary>
      public async Task PurchaseIap(Activity activity, ProductDetails productDetails)
      {
         try
         {
            await EnsureSuccessfulConnect();

            lastProduct = productDetails; // Also used to determine if new subs should replace current ones
            var productDetailsParamsBuilder = BillingFlowParams.ProductDetailsParams.NewBuilder()
               .SetProductDetails(productDetails);

            if (productDetails.ProductType == BillingClient.SkuType.Subs)
            {
               // For subscriptions, the first offer's token is used; a product without offers is
               // launched without one.
               var offerToken = productDetails.GetSubscriptionOfferDetails().FirstOrDefault()?.OfferToken;
               if (offerToken != null)
                  productDetailsParamsBuilder.SetOfferToken(offerToken);
            }
            var flowParams = BillingFlowParams.NewBuilder()
                .SetProductDetailsParamsList(new List<BillingFlowParams.ProductDetailsParams> { productDetailsParamsBuilder.Build() })
                .Build();
            billingClient.LaunchBillingFlow(activity, flowParams);
         }
         catch (BillingException ex)
         {
            HasUnrecoverableError(ex.BillingResult);
            LogEvent(ex.BillingResult, "Purchase");
         }
      }

      /// <summary>
      /// Runs on a background task and calls voidCallback when the upgrade can no longer be
      /// confirmed. A stored Gumroad license key hands the whole check to GumroadHelper and stops
      /// here.
      /// </summary>
      public static void CheckVoidedIap(string sku, Action voidCallback)
      {
         Tools.Forget(Task.Run(async () =>
         {
            if (GumroadHelper.Product_Id != null && SettingsHelper.GetSetting<string>("licenseKey") != null)
            {
               await GumroadHelper.CheckLicense(null, () =>
               {
                  Tools.LogEvent("GBH void license gumroad", null, false);
                  voidCallback();
               }).ConfigureAwait(false);
               return;
            }
            // Nothing happens once perm_pro is set, or when HasPurchase returns true or null; null
            // means the query itself failed, so an error never revokes the upgrade.
            if (!SettingsHelper.GetSetting<bool>("perm_pro") && (await Instance.HasPurchase(sku).ConfigureAwait(false) == false))
            {
               var json = SettingsHelper.GetSetting<string>("purchaseJson_" + sku);
               // With no stored purchase JSON there is nothing to check against the server, so the
               // upgrade is revoked at once.
               if (json == null)
               {
                  Tools.LogEvent("GBH void license", null, false);
                  voidCallback();
                  return;
               }
               try
               {
                  var googleBillingJson = JsonSerializer.Deserialize(json, GoogleBillingJsonContext.Default.GoogleBillingJson);
                  var url = $"https://license-server.example/check_license?packageName={googleBillingJson.packageName}&productId={googleBillingJson.productId}&token={googleBillingJson.purchaseToken}";
                  var result = await Tools.HttpClient.GetFromJsonAsync(url, GoogleBillingJsonContext.Default.PlayProductPurchase).ConfigureAwait(false);
                  Tools.LogEvent("GBH void license json check", new Dictionary<string, object>
                  {
                     ["purchaseState"] = result.purchaseState
                  }, false);
                  if (result.purchaseState == 0) // PURCHASE_STATE_PURCHASED
                  {
                     // A server-confirmed purchase sets perm_pro permanently, so later calls skip
                     // every check above.
                     SettingsHelper.SetSetting("perm_pro", true);
                     return;
                  }
                  else
                  {
                     // Clearing the JSON means the next check revokes immediately without asking
                     // the server again.
                     SettingsHelper.SetSetting<string>("purchaseJson_" + sku, null);
                  }
               }
               catch (Exception ex)
               {
                  Tools.LogEvent("GBH void license after exception", new Dictionary<string, object>
                  {
                     ["ex"] = ex.Message
                  }, false);
               }
               // Reached after a non-purchased server state and after any exception, including
               // parse and network errors, so both revoke the upgrade.
               voidCallback();
            }
         }));
      }

      /// <summary>
      /// Returns true or false when the query succeeds and null when it fails for good. attempt
      /// starts at 1, so a non-Ok result is retried at most twice (attempts 2 and 3) with five
      /// seconds between tries, and only for Play Store installs.
      /// </summary>
      public async Task<bool?> HasPurchase(string sku, string productType = BillingClient.SkuType.Inapp, int attempt = 1)
      {
         try
         {
            await EnsureSuccessfulConnect().ConfigureAwait(false);

            var queryPurchasesParams = QueryPurchasesParams.NewBuilder().SetProductType(productType).Build();
            var purchasesResult = await billingClient.QueryPurchasesAsync(queryPurchasesParams).ConfigureAwait(false);
            if (purchasesResult.Result.ResponseCode == BillingResponseCode.Ok)
            {
               // A matching purchase must also pass signature verification; its JSON is saved
               // again so CheckVoidedIap has current data.
               var purchase = purchasesResult.Purchases.FirstOrDefault(x => x.Products.Contains(sku) && VerifyPurchase(x));
               if (purchase != null)
                  SavePurchaseData(purchase, sku);
               if (attempt > 1 && purchase != null)
               {
                  Tools.LogEvent($"GBH HasPurchase: found purchase on attempt {attempt}", null, false);
               }
               return purchase != null;
            }
            else if (attempt < 3 && IsGooglePlay == "PlayStore:yes")
            {
               // The history callback ignores the result; the retry that follows queries purchases
               // again.
               billingClient.QueryPurchaseHistory(QueryPurchaseHistoryParams.NewBuilder().SetProductType(productType).Build(), this);
               await Task.Delay(5000).ConfigureAwait(false);
               return await HasPurchase(sku, productType, attempt + 1).ConfigureAwait(false);
            }
         }
         catch (BillingException ex)
         {
            LogEvent(ex.BillingResult, "HasPurchase");
         }
         return null;
      }

      public void OnPurchaseHistoryResponse(BillingResult result, IList<PurchaseHistoryRecord> purchaseHistoryRecordList)
      {
      }

      private static void SavePurchaseData(Purchase purchase, string sku)
      {
         SettingsHelper.SetSetting("purchaseJson_" + sku, purchase.OriginalJson);
      }

      /// <summary>
      /// Reports only for Play Store installs and only with a non-null result. The message looks
      /// like "Purchase|NetworkError: text|Disconnected", and HasPurchase additionally gets the
      /// culture name appended.
      /// </summary>
      private void LogEvent(BillingResult result, string place)
      {
         if (result == null || IsGooglePlay != "PlayStore:yes")
            return;
         if (result.ResponseCode == BillingResponseCode.BillingUnavailable && result.DebugMessage == "Google Play In-app Billing API version is less than 3")
            return;

         var msg = place + "|" + result.ResponseCode.ToString() + ": " + result.DebugMessage + "|" + billingClient.ConnectionState.ToString();

         if (place == "HasPurchase")
         {
            msg += "|" + CurrentCulture.Name;
         }

         Tools.LogEvent("GBH problem:", new Dictionary<string, object>
         {
            ["info"] = msg
         }, true);
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("", "CA1854", Justification = "False positive: one time use")]
      public static void HasUnrecoverableError(BillingResult result)
      {
         if (result == null)
            return;

         var code = result.ResponseCode;
         var message = result.DebugMessage;
         if (InstallerPackage =="com.android.vending" || InstallerPackage == null)
         {
            // https://developer.android.com/reference/com/android/billingclient/api/BillingResponseCode.html
            if (code == BillingResponseCode.ServiceDisconnected || code == BillingResponseCode.ServiceUnavailable || code == BillingResponseCode.NetworkError)
            {
               Tools.LogEvent("GBH LoadIapInfo - " + code.ToString(), new Dictionary<string, object>
               {
                  ["info"] = IsGooglePlay + "|" + message + "|" + CurrentCulture.Name
               }, true);
               ShowInfoDialog("Unable to get price information. Please make sure you are connected to the internet.");
               return;
            }
            else if (code == BillingResponseCode.FeatureNotSupported)
            {
               Tools.LogEvent("GBH LoadIapInfo - FeatureNotSupported", new Dictionary<string, object>
               {
                  ["info"] = IsGooglePlay + "|" + message + "|" + CurrentCulture.Name
               }, true);
               string msg = "Please make sure the Play Store & the Google Play Services are up to date. If the problem continues, please also try to clear the cache & data of the Play Store & the Google Play Services.";
               ShowDialog("Update Play Store", null, msg, "Error", () => LaunchUri("https://support.google.com/googleplay/answer/113412"), "Clear Play Store cache", () => LaunchUri("https://support.google.com/googleplay/answer/9037938"));
               return;
            }
            else if (code == BillingResponseCode.BillingUnavailable)
            {
               Tools.LogEvent("GBH LoadIapInfo - BillingUnavailable", new Dictionary<string, object>
               {
                  ["info"] = IsGooglePlay + "|" + message + "|" + CurrentCulture.Name
               }, true);
               // The same BillingUnavailable code gets two dialogs, depending on the exact debug
               // text: one for a login problem and one for a disabled Play Store.
               if (message == "Google Play In-app Billing API version is less than 3")
               {
                  var text = "Please make sure you are logged in to the Play Store app.";
                  ShowDialog("Open Play Store", null, text, "Error", () => GoToAppUpdates());
               }
               else
               {
                  var text = "Please make sure the Play Store app is enabled.";
                  ShowDialog("Enable Play Store", null, text, "Error", () => AppInfo.ShowSettingsUI("com.android.vending"));
               }
               return;
            }
         }
         Tools.LogEvent("GBH LoadIapInfo", new Dictionary<string, object>
         {
            ["info"] = IsGooglePlay + "|" + code.ToString() + "|" + message + "|" + CurrentCulture.Name
         }, true);
         ShowGumroadOption = true;
      }

      /// <summary>
      /// For example, an installer of "com.android.vending" gives "PlayStore:yes", null gives
      /// "PlayStore:?", and any other package gives "PlayStore:no".
      /// </summary>
      static string IsGooglePlay => "PlayStore:" + (InstallerPackage switch
      {
         "com.android.vending" => "yes",
         null => "?",
         _ => "no",
      });

      private static string InstallerPackage
      {
         get
         {
            // Android 11 (API 30) and later use GetInstallSourceInfo; older versions use
            // GetInstallerPackageName.
            if (OperatingSystem.IsAndroidVersionAtLeast(30)) // R
               return Application.Context.PackageManager.GetInstallSourceInfo(Application.Context.PackageName).InstallingPackageName;
            else
               return Application.Context.PackageManager.GetInstallerPackageName(Application.Context.PackageName);
         }
      }

      /// <summary>
      /// Accepts a purchase only in the purchased state with JSON present, and checks its Base64
      /// signature over the UTF-8 bytes of that JSON against the X.509 RSA key from Init.
      /// </summary>
      private static bool VerifyPurchase(Purchase purchase)
      {
         if (purchase.PurchaseState != PurchaseState.Purchased || purchase.OriginalJson == null)
            return false;
         var signature = Signature.GetInstance("SHA1withRSA");
         signature.InitVerify(KeyFactory.GetInstance("RSA").GeneratePublic(new Java.Security.Spec.X509EncodedKeySpec(BASE64_PUBLIC_KEY)));
         signature.Update(Encoding.UTF8.GetBytes(purchase.OriginalJson));
         return signature.Verify(Convert.FromBase64String(purchase.Signature));
      }

      public void OnAcknowledgePurchaseResponse(BillingResult result)
      {
         if (result.ResponseCode != BillingResponseCode.Ok)
         {
            Tools.LogEvent("GBH ack failed", new Dictionary<string, object>
            {
               ["reason"] = result.ResponseCode + ": " + result.DebugMessage
            }, true);
         }
      }
   }
}
